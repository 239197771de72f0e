// Stand-in for Oracle's Oracle.DataAccess.Client, which can't be had here: each command goes to
// PostgreSQL through Npgsql, with the SQL and its :name parameters as the caller wrote them.
using System;
using System.Collections.Generic;
using System.Data;
using Npgsql;

namespace Oracle.DataAccess.Client
{
    public class OracleConnection : IDisposable
    {
        internal readonly NpgsqlConnection Connection;

        public OracleConnection(string connectionString)
        {
            Connection = new NpgsqlConnection(connectionString);
        }

        public ConnectionState State
        {
            get { return Connection.State; }
        }

        public void Open()
        {
            Connection.Open();
        }

        public void Close()
        {
            Connection.Close();
        }

        public void Dispose()
        {
            Connection.Dispose();
        }
    }

    public class OracleParameter
    {
        public OracleParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        public string ParameterName { get; }
        public object Value { get; }
    }

    public class OracleCommand : IDisposable
    {
        public OracleCommand()
        {
        }

        public OracleCommand(string commandText, OracleConnection connection)
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string CommandText { get; set; }
        public OracleConnection Connection { get; set; }
        public List<OracleParameter> Parameters { get; } = new List<OracleParameter>();

        // The rows are read out whole, so the Npgsql command and reader are already closed when
        // this returns, and the connection is free for the next command.
        public OracleDataReader ExecuteReader()
        {
            using (var command = new NpgsqlCommand(CommandText, Connection.Connection))
            {
                foreach (var parameter in Parameters)
                {
                    command.Parameters.AddWithValue(parameter.ParameterName, parameter.Value);
                }
                var table = new DataTable();
                using (var reader = command.ExecuteReader())
                {
                    table.Load(reader);
                }
                return new OracleDataReader(table);
            }
        }

        // Nothing stays open: ExecuteReader disposes its Npgsql command.
        public void Dispose()
        {
        }
    }

    public class OracleDataReader : IDisposable
    {
        private readonly DataTable table;
        private int row = -1;

        public OracleDataReader(DataTable table)
        {
            this.table = table;
        }

        public bool HasRows
        {
            get { return table.Rows.Count > 0; }
        }

        public object this[string name]
        {
            get { return table.Rows[row][name]; }
        }

        public bool Read()
        {
            return ++row < table.Rows.Count;
        }

        public void Dispose()
        {
            table.Dispose();
        }
    }
}
