/*
 * End-to-end tests for the built program. Before each test the constructor empties the configured
 * folders and reseeds the database. The test then writes tab-separated input files in Windows-1255
 * and starts the program as a separate dotnet process through Run. Afterwards it checks the .zrx
 * output, the day's log, the archive folder and the mail pickup folder. Paths, the password and
 * the connection string are read from the program's own config file, so the tests and the program
 * use the same values.
 */
using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Npgsql;
using Xunit;

namespace PelteVio.Tests
{
    /// <summary>
    /// Runs the built program as its own process against the hosts that stubs/start-hosts.sh starts,
    /// with the folders and database of its App.config. The tests of one class run one at a time.
    /// </summary>
    public class ProgramTests
    {
        /// <summary>
        /// The program's config is opened as PelteVio.dll.config next to the test assembly, and
        /// Setting reads every folder path from it.
        /// </summary>
        static readonly string ProgramPath = Path.Combine(AppContext.BaseDirectory, "PelteVio.dll");
        static readonly Configuration Config = ConfigurationManager.OpenExeConfiguration(ProgramPath);
        static readonly Encoding Hebrew;

        const string EnvHeader = "Mifal\tSampleNo\tChar\tCharDesc\ts1\ts2\ts3\tPlant\tEnvDesc\tQR\ts4\tKav\tSug\tTeur\tTeurNosaf\tDate";
        const string SampleHeader = "Mifal\tSampleNo\tChar\tCharDesc\tPag\tDate\tTime\tPlant\tMatDesc\tQR\tCat\ts1\ts2\ts3\ts4\ts5\tSibat\tKod\tMispar";

        static ProgramTests()
        {
            // On .NET Core, Windows-1255 is only available after the code-pages provider is
            // registered; without this, GetEncoding throws.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Hebrew = Encoding.GetEncoding("Windows-1255");
        }

        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every fact.
        /// Directory.GetFiles is not recursive, so only files are deleted and subfolders stay.
        /// </summary>
        public ProgramTests()
        {
            foreach (var key in new[] { "remoteFilePathFtp", "AlreadyInNautilusFilePathFtp", "InputFolderMaterial", "OutputFolderMaterial", "OutputFolderEnvironment", "LogPath", "MailPickupFolder" })
            {
                foreach (var file in Directory.GetFiles(Setting(key)))
                {
                    File.Delete(file);
                }
            }
            // The expected output depends on these rows. Mifal 1010 maps to client CL7. The CLIENT
            // address supplies the contact fields in ClientSdgLine. Template 55 links through user
            // row 9 to the "Micro Aliquot" workflow.
            Sql("TRUNCATE Phrase_Entry, address, sdg, U_Test_Template_Ex, U_Test_Template_Ex_User, WORKFLOW");
            Sql("INSERT INTO Phrase_Entry VALUES ('1010', 'CL7'), ('200', '55')");
            Sql("INSERT INTO address VALUES ('CLIENT', 'Food', 'CL7', '03-5550000', 'client@example.com', 'Dana Levi', '1 Main St, Haifa', '050-5550000')");
            Sql("INSERT INTO U_Test_Template_Ex VALUES ('55')");
            Sql("INSERT INTO U_Test_Template_Ex_User VALUES ('55', 9)");
            Sql("INSERT INTO WORKFLOW VALUES (9, 'Micro Aliquot')");
        }

        [Fact]
        public void EnvironmentFileBecomesZrxCheckedAgainstDatabase()
        {
            string input = WriteInput("InputFolderEnvironment", "client_env_1.txt", EnvHeader, EnvRow("1010", "E-1", "200", "נקודה א"));

            Run();

            // The expected .zrx has three Begin/End blocks (SDG, Sample, Aliquot). The aliquot's
            // external_ref is the plant value 200.
            Assert.Equal(new[]
            {
                "Begin SDG",
                "\"external_ref\",\"Workflow_Name\",\"DESCRIPTION\",\"U_SDG_CLIENT\",\"U_SAMPLED_BY\",\"DELIVERY_DATE\",\"U_CONTECT_NAME\",\"U_ADDRESS\",\"U_EMAIL\",\"U_CONTACT_PHONE\",\"U_PHONE\"",
                ClientSdgLine("E-1"),
                "End SDG",
                "Begin Sample",
                "\"external_ref\",\"Workflow_Name\",\"Study_ref\",\"sdg_ref\",\"PRODUCT_ID\",\"DESCRIPTION\",\"SAMPLE_TYPE\"",
                "\"E-1\",\"Food Sample\",,\"E-1\",\"Food\",\"נקודה א\",\"ENV_RESLT\"",
                "End Sample",
                "Begin Aliquot",
                "\"external_ref\",\"Workflow_Name\",\"Sample_ref\",\"Description\",\"U_TEST_TEMPLATE_EXTENDED\"",
                "\"200\",\"Micro Aliquot\",\"E-1\",\"E-1\",\"55\"",
                "End Aliquot",
            }, ReadZrx("OutputFolderEnvironment", "client_env_1.zrx"));
            // The program removes an input file once it has processed it.
            Assert.False(File.Exists(input));
        }

        [Fact]
        public void SampleFileBecomesZrxWithProductionDate()
        {
            string input = WriteInput("InputFolderMaterial", "client_sample_1.txt", SampleHeader, SampleRow("5001", "03/14/24", "0930"));

            Run();

            string[] zrx = ReadZrx("OutputFolderMaterial", "client_sample_1.zrx");
            Assert.Equal(ClientSdgLine("5001"), zrx[2]);
            // The date "03/14/24" and the time "0930" combine into 2024-03-14 09:30. The expected
            // text uses the current culture's default DateTime format.
            Assert.Equal("\"5001\",\"Food Sample\",,\"5001\",\"Food\",\"חלב\",\"" + Convert.ToString(new DateTime(2024, 3, 14, 9, 30, 0)) + "\",\"MICR_SMPL\"", zrx[6]);
            // Unlike the environment aliquot line, the material aliquot's Description is expected
            // without quotes.
            Assert.Equal("\"200\",\"Micro Aliquot\",\"5001\",5001,\"55\"", zrx[10]);
            Assert.False(File.Exists(input));
        }

        [Fact]
        public void RowsWithALiveSdgAnUnmappedMifalOrNoSampleNumberAreLeftOut()
        {
            // E-2 already has an sdg row with status X and is still converted. E-3 and 5003 have
            // status V and are left out.
            Sql("INSERT INTO sdg VALUES ('E-2', 'X'), ('E-3', 'V'), ('5003', 'V')");
            WriteInput("InputFolderEnvironment", "client_env_1.txt", EnvHeader,
                EnvRow("9999", "E-1", "200", "א"), EnvRow("1010", "E-2", "200", "ב"), EnvRow("1010", "E-3", "200", "ג"), EnvRow("1010", "", "200", "ד"));
            WriteInput("InputFolderMaterial", "client_sample_1.txt", SampleHeader,
                SampleRow("5001", "03/14/24", "0930", "9999"), SampleRow("5002", "03/14/24", "0930"), SampleRow("5003", "03/14/24", "0930"), SampleRow("", "03/14/24", "0930"));

            Run();

            string[] env = ReadZrx("OutputFolderEnvironment", "client_env_1.zrx");
            // ExternalRefs yields one value per data line: SDG "E-2", sample "E-2", aliquot "200".
            // The rows for mifal 9999, E-3 and the empty SampleNo add nothing.
            Assert.Equal(new[] { "\"E-2\"", "\"E-2\"", "\"200\"" }, ExternalRefs(env));
            Assert.Contains("\"200\",\"Micro Aliquot\",\"E-2\",\"E-2\",\"55\"", env);
            string[] material = ReadZrx("OutputFolderMaterial", "client_sample_1.zrx");
            Assert.Equal(new[] { "\"5002\"", "\"5002\"", "\"200\"" }, ExternalRefs(material));
            Assert.Contains("Env File - alrady exists SampleNo: E-3 line: 4", ReadLog());
            Assert.Contains("Env File Error SampleNo: 5001. No U_SDG_CLIENT to Mifal : 9999 line: 2", ReadLog());
            Assert.Contains("Sample no is empty!!", ReadLog());
        }

        [Fact]
        public void BadProductionDateWritesNoZrx()
        {
            // A year-first date does not fit the expected format. No .zrx is written, yet the
            // input is still removed and the error is logged.
            string sample = WriteInput("InputFolderMaterial", "client_sample_1.txt", SampleHeader, SampleRow("5001", "2024-03-14", "0930"));

            Run();

            Assert.Empty(Directory.GetFiles(Setting("OutputFolderMaterial")));
            Assert.False(File.Exists(sample));
            Assert.Contains("Material FileRead Error", ReadLog());
        }

        [Fact]
        public void EachStepIsAppendedToTheDaysLog()
        {
            // The log is named after today's date in dd-MM-yyyy. Text already in it must survive,
            // so the program appends: Begin comes right after it and End is last.
            string log = TodaysLog();
            File.WriteAllText(log, "earlier run\n");
            WriteInput("InputFolderEnvironment", "client_env_1.txt", EnvHeader, EnvRow("1010", "E-1", "200", "א"));

            Run();

            string[] lines = File.ReadAllLines(log);
            Assert.Equal("earlier run", lines[0]);
            Assert.StartsWith("***********************************PelteVio Begin", lines[1]);
            Assert.Contains(lines, line => line.StartsWith("File Saved in " + Setting("OutputFolderEnvironment") + "client_env_1.zrx"));
            Assert.StartsWith("***********************************PelteVio End", lines.Last());
        }

        [Fact]
        public void RemoteFilesAreDownloadedConvertedAndArchived()
        {
            string remote = Setting("remoteFilePathFtp");
            Directory.CreateDirectory(remote + "sub");
            WriteInput("remoteFilePathFtp", "client_env_1.txt", EnvHeader, EnvRow("1010", "E-1", "200", "א"));
            WriteInput("remoteFilePathFtp", "client_sample_1.txt", SampleHeader, SampleRow("5001", "03/14/24", "0930"));

            Run();

            // The remote files show up converted in the local output folders. They end up only in
            // AlreadyInNautilusFilePathFtp.
            Assert.Equal(ClientSdgLine("E-1"), ReadZrx("OutputFolderEnvironment", "client_env_1.zrx")[2]);
            Assert.Equal(ClientSdgLine("5001"), ReadZrx("OutputFolderMaterial", "client_sample_1.zrx")[2]);
            Assert.Empty(Directory.GetFiles(remote));
            Assert.Equal(new[] { "client_env_1.txt", "client_sample_1.txt" }, Directory.GetFiles(Setting("AlreadyInNautilusFilePathFtp")).Select(Path.GetFileName).OrderBy(name => name));
        }

        [Fact]
        public void WrongSftpPasswordOnlyLogsAndStillConvertsLocalFiles()
        {
            WriteInput("InputFolderEnvironment", "client_env_1.txt", EnvHeader, EnvRow("1010", "E-1", "200", "א"));
            string configPath = ProgramPath + ".config";
            string original = File.ReadAllText(configPath);
            // The password is swapped by replacing its quoted attribute value in the program's
            // config file. The finally block restores the file even when Run's asserts throw, so
            // later tests read the right password.
            File.WriteAllText(configPath, original.Replace("\"" + Setting("passwordFtp") + "\"", "\"wrong password\""));
            try
            {
                Run();
            }
            finally
            {
                File.WriteAllText(configPath, original);
            }

            // A failed SFTP login must still give exit code 0 (checked in Run) and local files
            // must still be converted.
            Assert.Contains("FTP Error : ", ReadLog());
            Assert.True(File.Exists(Setting("OutputFolderEnvironment") + "client_env_1.zrx"));
        }

        [Fact]
        public void LabManagerGetsOneMailPerFileWithItsNumbers()
        {
            WriteInput("InputFolderEnvironment", "client_env_1.txt", EnvHeader,
                EnvRow("1010", "E-1", "200", "א"), EnvRow("1010", "E-1", "200", "א"), EnvRow("1010", "E-2", "200", "ב"));
            WriteInput("InputFolderMaterial", "client_sample_1.txt", SampleHeader, SampleRow("5001", "03/14/24", "0930"));

            Run();

            // Each pickup .eml is split at its first blank line into headers and a base64 body.
            string[][] mails = Directory.GetFiles(Setting("MailPickupFolder")).Select(path => File.ReadAllText(path).Split("\r\n\r\n", 2)).ToArray();
            Assert.Equal(2, mails.Length);
            foreach (var mail in mails)
            {
                Assert.Contains("\r\nTo: " + Setting("Laborator_manager_mail") + "\r\n", mail[0]);
                Assert.Contains("\r\nSubject: =?utf-8?B?" + Convert.ToBase64String(Encoding.UTF8.GetBytes("הזמנות מממשק לקוח")) + "?=\r\n", mail[0]);
            }
            string header = "מצ\"ב מספרי דרישות שנשלחו למערכת:";
            // Ordinal ordering puts the "5001" body first, because '5' sorts before 'E'. The
            // environment body lists E-1 once although the file has it twice.
            Assert.Equal(new[] { header + "\n5001", header + "\nE-1\nE-2" }, mails.Select(mail => Encoding.UTF8.GetString(Convert.FromBase64String(mail[1]))).OrderBy(body => body, StringComparer.Ordinal));
        }

        static string Setting(string key)
        {
            // A key missing from appSettings makes this throw a NullReferenceException instead of
            // returning null.
            return Config.AppSettings.Settings[key].Value;
        }

        static void Sql(string sql)
        {
            // A new connection is opened for each statement, using the "connectionString" entry
            // that the program also reads.
            using (var connection = new NpgsqlConnection(Config.ConnectionStrings.ConnectionStrings["connectionString"].ConnectionString))
            using (var command = new NpgsqlCommand(sql, connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
        }

        static string EnvRow(string mifal, string sampleNo, string plant, string teurNikudatDgima)
        {
            return string.Join("\t", mifal, sampleNo, "C1", "מיקרו", "", "", "", plant, "משטח", "", "", "קו 1", "משטח", teurNikudatDgima, "", "01/02/24");
        }

        static string SampleRow(string sampleNo, string date, string time, string mifal = "1010")
        {
            return string.Join("\t", mifal, sampleNo, "C1", "חלב", "03/20/24", date, time, "200", "חלב 3%", "", "123", "", "", "", "", "", "שגרה", "K1", "77");
        }

        static string WriteInput(string folderKey, string name, params string[] rows)
        {
            string path = Setting(folderKey) + name;
            // Rows are joined with CRLF plus a trailing CRLF and encoded as Windows-1255, the same
            // encoding ReadZrx uses to read the output.
            File.WriteAllText(path, string.Join("\r\n", rows) + "\r\n", Hebrew);
            return path;
        }

        static string[] ReadZrx(string folderKey, string name)
        {
            return File.ReadAllLines(Setting(folderKey) + name, Hebrew);
        }

        static string[] ExternalRefs(string[] zrx)
        {
            // Only quoted data lines are kept, not column-title lines or Begin/End markers. The
            // first comma-separated field of each is returned with its quotes.
            return zrx.Where(line => line.StartsWith("\"") && !line.StartsWith("\"external_ref\"")).Select(line => line.Split(',')[0]).ToArray();
        }

        static string ClientSdgLine(string sampleNo)
        {
            // DELIVERY_DATE is expected to be today's date in dd/MM/yyyy.
            return "\"" + sampleNo + "\",\"Food SDG\",\"Client interface\",\"CL7\",\"Client\",\"" + DateTime.Now.ToString("dd/MM/yyyy") + "\",\"Dana Levi\",\"1 Main St, Haifa\",\"client@example.com\",\"050-5550000\",\"03-5550000\"";
        }

        static string TodaysLog()
        {
            return Setting("LogPath") + DateTime.Now.ToString("dd-MM-yyyy") + ".log";
        }

        static string ReadLog()
        {
            return File.ReadAllText(TodaysLog());
        }

        static void Run()
        {
            // Standard output is redirected and read to the end before waiting, so the child
            // cannot stall on a full pipe. The process then gets 120 seconds and must exit with
            // code 0.
            using (var process = Process.Start(new ProcessStartInfo("dotnet", ProgramPath) { RedirectStandardOutput = true }))
            {
                process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000));
                Assert.Equal(0, process.ExitCode);
            }
        }
    }
}
