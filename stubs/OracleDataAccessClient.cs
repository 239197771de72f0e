// Stand-in for Oracle's Oracle.DataAccess.Client, which can't be had here: each command goes to
// PostgreSQL through Npgsql, with the SQL and its :name parameters as the caller wrote them.
using System.Collections.Generic;
using System.Data;
using Npgsql;

namespace Oracle.DataAccess.Client
{
    public class OracleConnection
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

    public class OracleCommand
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

        // The rows are read out whole, so callers may leave the reader open and run the next
        // command on the same connection.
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
    }

    public class OracleDataReader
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
    }
}
