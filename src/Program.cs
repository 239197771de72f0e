/*
 * Downloads every file from an SFTP folder into the local material input folder, then reads each
 * environment and material text file from the local input folders, turns its rows into a ZRX
 * import file and deletes the input. Each file goes through a read method that parses
 * tab-separated lines into row objects, then a write method that makes three passes over the rows
 * against the Oracle database to build SDG, Sample and Aliquot blocks. After that come a move of
 * the remote files into a done folder and a mail listing the request numbers written. The static
 * list sdg_External_reference carries those numbers from the write step to the mail and is cleared
 * at the start of each file. Log sends every message to the console and to a dated log file.
 */
using System;
using System.IO;
using Renci.SshNet;
using Renci.SshNet.Sftp;
using NesherGmail;
using System.Text;
using System.Configuration;
using Oracle.DataAccess.Client;
using System.Data;
using System.Collections.Generic;

namespace PelteVio
{
    class Program
    {
        /// <summary>
        /// Windows-1255 code page, set in Main before any file is touched; input reading and ZRX
        /// output both use it.
        /// </summary>
        static Encoding hebrewEncoding;
        /// <summary>
        /// Read once when the class is first used; every per-file mail goes to this address.
        /// </summary>
        static string laboratory_manager_mail = ConfigurationManager.AppSettings["Laborator_manager_mail"];
        /// <summary>
        /// Opening text of every mail; each SDG number then follows on its own line.
        /// </summary>
        static readonly string email_body_header = "מצ\"ב מספרי דרישות שנשלחו למערכת:";
        /// <summary>
        /// Rebuilt from the header for each processed file, so a mail never carries numbers from an
        /// earlier file.
        /// </summary>
        static string email_Body;
        /// <summary>
        /// Shared between the read and write steps: cleared by EnvFileRead or MatFileRead, filled
        /// by the write method's SDG pass with each SampleNo that got an SDG line, then listed in
        /// the mail.
        /// </summary>
        static List<string> sdg_External_reference = new List<string>();

        /// <summary>
        /// Runs once per start: download first, then environment files, then material files; each
        /// file is read, written, moved and mailed before the next one is read.
        /// </summary>
        static void Main(string[] args)
        {
            Log("***********************************PelteVio Begin*********************************** ");
            var host = ConfigurationManager.AppSettings["hostFtp"];
            var username = ConfigurationManager.AppSettings["userNameFtp"];
            var password = ConfigurationManager.AppSettings["passwordFtp"];
            var remoteDirectory = ConfigurationManager.AppSettings["remoteFilePathFtp"];
            // Downloaded files land in the material input folder; the environment pass below reads
            // InputFolderEnvironment instead.
            var localDirectory = ConfigurationManager.AppSettings["InputFolderMaterial"];

            // Registering the code-pages provider makes Windows-1255 available to GetEncoding on
            // runtimes that do not ship it built in, so this must precede the call below.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            hebrewEncoding = Encoding.GetEncoding("Windows-1255");

            try
            {
                // Connect, listing and download failures all end in the catch below, after which
                // local processing still runs on whatever files are already on disk.
                using (SftpClient sftp = new SftpClient(host, username, password))
                {
                    Log("Before sftp Connect ");
                    sftp.Connect();
                    Log("after sftp Connect  ");
                    var files = sftp.ListDirectory(remoteDirectory);
                    Log("after read files sftp ");

                    foreach (var file in files)
                    {
                        // The listing holds "." and ".." and any sub-folders beside the files.
                        if (file.IsDirectory)
                        {
                            continue;
                        }
                        string remoteFileName = file.Name;

                        // Local and remote paths are built by plain concatenation, so the
                        // configured folders need a trailing separator; File.Create overwrites a
                        // local file of the same name.
                        using (Stream fileStream = File.Create(localDirectory + remoteFileName))
                        {
                            sftp.DownloadFile(remoteDirectory + remoteFileName, fileStream);
                        }

                    }
                }


            }
            catch (Exception er)
            {
                Log("FTP Error : " + er.Message);
            }
            // Printed after the try/catch, so it appears even when the transfer failed.
            Console.WriteLine("File downloaded successfully.");

            #region Environment
            string pathEnvironment = ConfigurationManager.AppSettings["InputFolderEnvironment"];
            var diInputEnvironment = new DirectoryInfo(pathEnvironment);

            Console.WriteLine("--- Files Environment: ---");
            // Each matching file is deleted right after EnvFileRead returns; since EnvFileRead
            // catches its own errors, a file is removed even when reading or writing it failed.
            foreach (var fi in diInputEnvironment.GetFiles("*env*.txt"))
            {
                Console.WriteLine(fi.FullName);
                EnvFileRead(fi.FullName);
                fi.Delete();
            }

            #endregion
            #region Material
            string pathMaterial = ConfigurationManager.AppSettings["InputFolderMaterial"];
            var diInputMaterial = new DirectoryInfo(pathMaterial);
            Console.WriteLine("------------------- Files Material: ----------------------------");

            // Only names containing "sampl" with a .txt extension are material files; as above,
            // each is deleted after its read attempt whatever the outcome.
            foreach (var fi in diInputMaterial.GetFiles("*sampl*.txt"))
            {
                Console.WriteLine(fi.FullName);
                MatFileRead(fi.FullName);
                fi.Delete();

            }
            #endregion

            Log("***********************************PelteVio End*********************************** ");
        }

        /// <summary>
        /// Reads one environment file into EnvironmentCls objects, writes them to a ZRX file, moves
        /// the remote files and mails the SDG numbers. Any exception is caught and logged at the
        /// end, so every step after the failing one is skipped for this file.
        /// </summary>
        private static void EnvFileRead(string FileName)
        {
            Console.WriteLine("Start EnvFileRead");
            try
            {
                // Cleared before parsing so the mail for this file lists only numbers added by
                // this file's write step.
                sdg_External_reference.Clear();
                var Environment = new List<EnvironmentCls>();
                using (StreamReader sr = new StreamReader(FileName, hebrewEncoding))
                {
                    while (!sr.EndOfStream)
                    {
                        // The first line, the header row, is parsed like any other; WriteToFileEnv
                        // recognises it by its row count.
                        string line = sr.ReadLine();
                        // Fields are taken by position 0 to 15; extra fields are ignored, and a
                        // line with fewer than 16 throws IndexOutOfRangeException into the catch
                        // below, so no ZRX file or mail is produced.
                        string[] values = line.Split('\t');

                        EnvironmentCls envCls = new EnvironmentCls();
                        envCls.Mifal = values[0];
                        envCls.SampleNo = values[1];
                        envCls.Charecteristic = values[2];
                        envCls.CharecteristicDesc = values[3];
                        envCls.stam1 = values[4];
                        envCls.stam2 = values[5];
                        envCls.stam3 = values[6];
                        envCls.Plant = values[7];
                        envCls.EnvDesc = values[8];
                        envCls.QuantitativeResult = values[9];
                        envCls.stam4 = values[10];
                        envCls.KavName = values[11];
                        envCls.SugDgima = values[12];
                        envCls.TeurNikudatDgima = values[13];
                        envCls.TeurNosafNikudatDgima = values[14];
                        envCls.DateDgima = values[15];
                        envCls.Sample_type = "ENV_RESLT";

                        // Rows without a sample number are logged and dropped before the write
                        // step.
                        if (envCls.SampleNo != "")
                        {
                            Environment.Add(envCls);
                        }
                        else
                        {
                            Log("Sample no is empty!!");
                        }

                    }
                }
                // With no usable rows no ZRX file is written and the remote files are not moved,
                // but the mail below still goes out with the header text only.
                if (Environment.Count > 0)
                {
                    //write ZRX
                    WriteToFileEnv(Environment, FileName);
                    // Moves every plain file in the remote folder, not only the one behind this
                    // local file.
                    MoveFtpToAlreadyDone();
                }

                //email Body
                // Each file's mail lists only the request numbers of its own SDG lines, as the
                // list is cleared when the file is read.
                email_Body = email_body_header;
                foreach (var item in sdg_External_reference)
                {
                    email_Body += "\n" + item;
                }
                // One mail per processed file; a failure here is caught below after the ZRX file
                // has already been saved.
                NesherGmailCls.Send(laboratory_manager_mail, "הזמנות מממשק לקוח", email_Body, null);
            }
            catch (Exception er)
            {
                Log("Environment FileRead Error : " + er.Message);
            }
        }

        /// <summary>
        /// Same flow as EnvFileRead for material files with 19 tab fields per line: parse,
        /// WriteToFileMat, remote move, mail. The first line keeps its production date as raw text;
        /// every later line has fields 5 and 6 parsed as a date and time.
        /// </summary>
        private static void MatFileRead(string FileName)
        {
            Console.WriteLine("Start Material FileRead");
            try
            {
                sdg_External_reference.Clear();
                var Material = new List<MaterialCls>();
                using (StreamReader sr = new StreamReader(FileName, hebrewEncoding))
                {
                    // False until the first line is read; it marks that line, the header, so its
                    // date column is kept as text instead of parsed.
                    bool isSetDateProduction = false;
                    while (!sr.EndOfStream)
                    {
                        string line = sr.ReadLine();
                        string[] values = line.Split('\t');
                        MaterialCls materialCls = new MaterialCls();
                        materialCls.Mifal = values[0];
                        materialCls.SampleNo = values[1];
                        materialCls.Charecteristic = values[2];
                        materialCls.CharecteristicDesc = values[3];
                        materialCls.PagTokef = values[4];

                        if (!isSetDateProduction)
                        {
                            materialCls.Production_date = values[5];
                            isSetDateProduction = true;
                        }
                        else
                        {
                            // A date field in MM/dd/yy form joined with a four-digit time field,
                            // so a time of 1430 reads as 14:30; any other shape makes ParseExact
                            // throw, which ends the whole file in the catch below.
                            string s = values[5] + values[6];
                            DateTime date = DateTime.ParseExact(s, "MM/dd/yyHHmm", System.Globalization.CultureInfo.InvariantCulture);

                            // Turned back into text with the current culture's format; this is
                            // what the Sample block's U_DATE_PRODUCTION column receives.
                            materialCls.Production_date = Convert.ToString(date);
                        }

                        materialCls.Sample_type = "MICR_SMPL";
                        materialCls.Plant = values[7];
                        materialCls.MaterialDesc = values[8];
                        materialCls.QuantitativeResult = values[9];
                        materialCls.Catalog = values[10];
                        materialCls.stam1 = values[11];
                        materialCls.stam2 = values[12];
                        materialCls.stam3 = values[13];
                        materialCls.stam4 = values[14];
                        materialCls.stam5 = values[15];
                        materialCls.SibatDigum = values[16];
                        materialCls.KodEzur = values[17];
                        materialCls.MisparMshtach = values[18];

                        // Rows with an empty sample number are dropped without a log entry, unlike
                        // the environment path.
                        if (materialCls.SampleNo != "")
                        {
                            Material.Add(materialCls);
                        }
                    }
                }
                // As in EnvFileRead, an empty list skips the write and the move but not the mail.
                if (Material.Count > 0)
                {
                    //write ZRX
                    WriteToFileMat(Material, FileName);
                    MoveFtpToAlreadyDone();
                }

                //email Body
                email_Body = email_body_header;
                foreach (var item in sdg_External_reference)
                {
                    email_Body += "\n" + item;
                }
                NesherGmailCls.Send(laboratory_manager_mail, "הזמנות מממשק לקוח", email_Body, null);
            }
            catch (Exception er)
            {
                Log("Material FileRead Error : " + er.Message);
            }
        }

        /// <summary>
        /// Builds the environment ZRX text in three passes over the same rows: pass 0 writes the
        /// SDG block, pass 1 the Sample block and pass 2 the Aliquot block. Every pass repeats the
        /// per-row checks (numeric plant, sample not yet in the sdg table, a client name for
        /// Mifal), so a row in error is left out of all three blocks. The file is saved only if
        /// some block was written.
        /// </summary>
        private static void WriteToFileEnv(List<EnvironmentCls> env, string FileName)
        {
            int len = ConfigurationManager.AppSettings["InputFolderEnvironment"].Length;
            string folderName = ConfigurationManager.AppSettings["OutputFolderEnvironment"];
            // Strips the configured input folder prefix and the last four characters from
            // FileName. Example: folder "in\" (3 chars) and FileName "in\x_env.txt" (12 chars)
            // give Substring(3, 5) = "x_env", so the output is the output folder plus "x_env.zrx".
            // The folder string must be an exact prefix of FileName.
            string outputFileName = folderName + FileName.Substring(len, FileName.Length - len - 4) + ".zrx";
            string U_SAMPLED_BY = ConfigurationManager.AppSettings["U_SAMPLED_BY"];
            string Workflow_NameSdg = ConfigurationManager.AppSettings["Workflow_NameSdg"];
            string DESCRIPTIONSdg = ConfigurationManager.AppSettings["DESCRIPTIONSdg"];
            string Workflow_NameSample = ConfigurationManager.AppSettings["Workflow_NameSample"];
            string PRODUCT_IDSample = ConfigurationManager.AppSettings["PRODUCT_IDSample"];

            StringBuilder sb = new StringBuilder();

            // Sample number of the previous row in the current pass; SDG and Sample lines are
            // written only when it changes, so consecutive rows with one number share one SDG and
            // one sample, while a number that returns after another gets a second SDG line.
            string SampleNo = "";
            string Name = "";
            string U_TEST_TEMPLATE_EX_ID = "";
            string DB_Workflow_Name = "";

            // Today's date, written as DELIVERY_DATE on every SDG line of this file.
            string DATE_TIME = DateTime.Now.ToString("dd/MM/yyyy");
            int countRow = 0;
            int number;
            // Each flag is cleared when its block's Begin line and column line are written, so
            // these appear at most once per file and End is added only for blocks that got rows.
            bool isBeginSDG = true;
            bool isBeginSample = true;
            bool isBeginAliquot = true;
            string conStr = ConfigurationManager.ConnectionStrings["connectionString"].ConnectionString;

            for (int level = 0; level < 3; level++)
            {
                using OracleConnection oraCon = new OracleConnection(conStr);
                if (oraCon.State != ConnectionState.Open)
                    oraCon.Open();
                // Row numbers restart each pass so countRow == 1 identifies the header row in
                // every pass.
                countRow = 0;
                foreach (var line in env)
                {
                    bool isLineToErr = false;
                    countRow++;
                    //check line valid
                    bool success = int.TryParse(line.Plant, out number);
                    // A non-numeric plant marks the row as in error in every pass; the log line is
                    // skipped for row 1 so the header makes no entry.
                    if (!success)
                    {
                        isLineToErr = true;
                        if (countRow > 1)
                            Log("Env File Error Plant not numeric- SampleNo: " + line.SampleNo + " line: " + countRow);
                    }

                    var clientDetails = new ClientDetails();
                    // Header row 1 skips the database checks. Its non-numeric plant has already
                    // marked it as an error, so it is written in none of the three passes.
                    if (countRow > 1)
                    {
                        //TestIfExistSampleNo
                        if (IfExistSampleNo(line.SampleNo, oraCon))
                        {
                            // A number already in the sdg table, in any status other than X, marks
                            // the row as in error, but the client lookups below still run for it.
                            isLineToErr = true;
                            Log("Env File - alrady exists SampleNo: " + line.SampleNo + " line: " + countRow);
                        }
                        // Mifal is looked up as a phrase name; its description is the client id
                        // used both as U_SDG_CLIENT and for the address lookup.
                        Name = GetDB_phrase_description(line.Mifal, oraCon);
                        if (Name == "")
                        {
                            isLineToErr = true;
                            Log("Env File Error SampleNo: " + line.SampleNo + ". No U_SDG_CLIENT to Mifal : " + line.Mifal + " line: " + countRow);
                            // Only this row is left out; the file's other rows are still written.
                            continue;
                        }
                        // When no address row matches, the contact properties stay null and
                        // string.Format writes them as empty fields.
                        clientDetails = GetClientsDetails(Name, oraCon);
                    }

                    // Because the continue above skips the update at the end of the loop, a row
                    // dropped for a missing client never becomes the previous row.
                    if (line.SampleNo != SampleNo)
                    {
                        // If a run's first row is in error for a reason other than a missing
                        // client, SampleNo is still updated at the end, so the run's later rows
                        // add no SDG line either.
                        if (level == 0 && isLineToErr == false)
                        {
                            if (isBeginSDG)
                            {
                                isBeginSDG = false;
                                sb.AppendLine("Begin SDG");
                                sb.AppendLine("\"external_ref\",\"Workflow_Name\",\"DESCRIPTION\",\"U_SDG_CLIENT\",\"U_SAMPLED_BY\",\"DELIVERY_DATE\",\"U_CONTECT_NAME\",\"U_ADDRESS\",\"U_EMAIL\",\"U_CONTACT_PHONE\",\"U_PHONE\"");
                            }
                            string line_0 = string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\",\"{5}\",\"{6}\",\"{7}\",\"{8}\",\"{9}\",\"{10}\""
                                                                   ,line.SampleNo, Workflow_NameSdg, DESCRIPTIONSdg, Name, U_SAMPLED_BY, DATE_TIME
                                                                   , clientDetails.ContactManName, clientDetails.FullAddress, clientDetails.Email, clientDetails.ContactMobile, clientDetails.Phone);

                            sb.AppendLine(line_0);
                            // Only this pass records numbers for the mail, one entry per SDG line
                            // written.
                            sdg_External_reference.Add(line.SampleNo);
                        }
                        if (level == 1 && isLineToErr == false)
                        {
                            if (isBeginSample)
                            {
                                isBeginSample = false;
                                sb.AppendLine("Begin Sample");
                                sb.AppendLine("\"external_ref\",\"Workflow_Name\",\"Study_ref\",\"sdg_ref\",\"PRODUCT_ID\",\"DESCRIPTION\",\"SAMPLE_TYPE\"");
                            }
                            // The empty third field is Study_ref; sdg_ref repeats the sample
                            // number so the sample links to the SDG with that external_ref, and
                            // the description comes from field 13 of the input line.
                            string line_1 = string.Format("\"{0}\",\"{1}\",,\"{2}\",\"{3}\",\"{4}\",\"{5}\""
                                                                   , line.SampleNo, Workflow_NameSample, line.SampleNo, PRODUCT_IDSample, line.TeurNikudatDgima, line.Sample_type);

                            sb.AppendLine(line_1);

                        }
                    }
                    // Aliquots are not grouped: every valid row adds one line in this pass.
                    if (level == 2 && isLineToErr == false)
                    {
                        if (isBeginAliquot)
                        {
                            isBeginAliquot = false;
                            sb.AppendLine("Begin Aliquot");
                            sb.AppendLine("\"external_ref\",\"Workflow_Name\",\"Sample_ref\",\"Description\",\"U_TEST_TEMPLATE_EXTENDED\"");
                        }
                        DB_Workflow_Name = "";
                        // The plant value is looked up as a phrase name; its description is taken
                        // as one or more comma-separated test template ids.
                        U_TEST_TEMPLATE_EX_ID = GetDB_phrase_description(line.Plant, oraCon);
                        if (U_TEST_TEMPLATE_EX_ID != "")
                        {
                            // An id list with no workflow leaves DB_Workflow_Name empty, and the
                            // row is logged below instead of written.
                            DB_Workflow_Name = GetDB_Workflow_name(U_TEST_TEMPLATE_EX_ID, oraCon);
                        }
                        else
                        {
                            isLineToErr = true;
                            Log("Env File Error SampleNo: " + line.SampleNo + ". No phrase_description to Plant : " + line.Plant + " line: " + countRow);
                        }
                        if (DB_Workflow_Name != "")
                        {
                            // external_ref is the plant, Sample_ref and Description both carry the
                            // sample number, and U_TEST_TEMPLATE_EXTENDED keeps the whole id list
                            // as looked up.
                            string line_2 = string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\""
                                                               , line.Plant, DB_Workflow_Name, line.SampleNo, line.SampleNo, U_TEST_TEMPLATE_EX_ID);

                            sb.AppendLine(line_2);
                        }
                        else
                        {
                            isLineToErr = true;
                            Log("Env File Error SampleNo: " + line.SampleNo + ". No description to Plant : " + line.Plant + " line: " + countRow);
                        }

                    }
                    SampleNo = line.SampleNo;

                }
                // Reset so the first row of the next pass always counts as a new sample number.
                SampleNo = "";
                // Each End line closes only the block its own pass opened; a pass with no valid
                // rows adds nothing.
                if (level == 0 && isBeginSDG == false)
                {
                    sb.AppendLine("End SDG");
                }
                if (level == 1 && isBeginSample == false)
                {
                    sb.AppendLine("End Sample");
                }
                if (level == 2 && isBeginAliquot == false)
                {
                    sb.AppendLine("End Aliquot");
                }
                oraCon.Close();
            }


            // If all three passes produced nothing, no output file is created; otherwise
            // File.WriteAllText overwrites any file of the same name.
            if (sb.Length > 0)
            {
                Log("Before File.WriteAllText: " + outputFileName);
                File.WriteAllText(outputFileName, sb.ToString(), hebrewEncoding);
                Log("File Saved in " + outputFileName);
            }



        }

        /// <summary>
        /// Same three-pass SDG, Sample and Aliquot build as WriteToFileEnv, for material rows. Here
        /// the row check is a numeric SampleNo, the header row is kept out of all output by the
        /// countRow &gt; 1 guard, and the Sample block gets an extra U_DATE_PRODUCTION column and
        /// uses CharecteristicDesc as its description.
        /// </summary>
        private static void WriteToFileMat(List<MaterialCls> material, string FileName)
        {
            int len = ConfigurationManager.AppSettings["InputFolderMaterial"].Length;
            string folderName = ConfigurationManager.AppSettings["OutputFolderMaterial"];
            string outputFileName = folderName + FileName.Substring(len, FileName.Length - len - 4) + ".zrx";
            string U_SAMPLED_BY = ConfigurationManager.AppSettings["U_SAMPLED_BY"];
            string Workflow_NameSdg = ConfigurationManager.AppSettings["Workflow_NameSdg"];
            string DESCRIPTIONSdg = ConfigurationManager.AppSettings["DESCRIPTIONSdg"];
            string Workflow_NameSample = ConfigurationManager.AppSettings["Workflow_NameSample"];
            string PRODUCT_IDSample = ConfigurationManager.AppSettings["PRODUCT_IDSample"];

            StringBuilder sb = new StringBuilder();

            string SampleNo = "";
            string Name = "";
            string U_TEST_TEMPLATE_EX_ID = "";
            string DB_Workflow_Name = "";
            int number;
            int countRow = 0;
            string DATE_TIME = DateTime.Now.ToString("dd/MM/yyyy");
            string conStr = ConfigurationManager.ConnectionStrings["connectionString"].ConnectionString;
            bool isBeginSDG = true;
            bool isBeginSample = true;
            bool isBeginAliquot = true;
            // Declared once for the whole call; every row past the header reassigns it before any
            // line uses it.
            var clientDetails = new ClientDetails();

            for (int level = 0; level < 3; level++)
            {
                using OracleConnection oraCon = new OracleConnection(conStr);
                if (oraCon.State != ConnectionState.Open)
                    oraCon.Open();
                countRow = 0;
                foreach (var line in material)
                {
                    bool isLineToErr = false;
                    countRow++;
                    //check line valid
                    // Here the header row is excluded by the countRow check on SampleNo itself.
                    // Non-numeric plant values are not checked in this method.
                    bool success = int.TryParse(line.SampleNo, out number);
                    if (!success)
                    {
                        if (countRow > 1)
                        {
                            isLineToErr = true;
                            Log("Material File Error SampleNo not numeric- SampleNo: '" + line.SampleNo + "' line: " + countRow);
                        }
                    }
                    // Row 1 skips the database lookups, and all output below sits under the same
                    // guard, so the header row never reaches the blocks.
                    if (countRow > 1)
                    {
                        //TestIfExistSampleNo
                        if (IfExistSampleNo(line.SampleNo, oraCon))
                        {
                            isLineToErr = true;
                            Log("Material File - alrady exists SampleNo: " + line.SampleNo + " line: " + countRow);
                        }

                        Name = GetDB_phrase_description(line.Mifal, oraCon);
                        if (Name == "")
                        {
                            isLineToErr = true;
                            Log("Env File Error SampleNo: " + line.SampleNo + ". No U_SDG_CLIENT to Mifal : " + line.Mifal + " line: " + countRow);
                            // As in the environment path, only this row is dropped and SampleNo is
                            // not updated for it.
                            continue;
                        }
                        clientDetails = GetClientsDetails(Name, oraCon);
                    }

                    if (countRow > 1)
                    {
                        if (line.SampleNo != SampleNo)
                        {
                            if (level == 0 && isLineToErr == false)
                            {
                                if (isBeginSDG)
                                {
                                    isBeginSDG = false;
                                    sb.AppendLine("Begin SDG");
                                    sb.AppendLine("\"external_ref\",\"Workflow_Name\",\"DESCRIPTION\",\"U_SDG_CLIENT\",\"U_SAMPLED_BY\",\"DELIVERY_DATE\",\"U_CONTECT_NAME\",\"U_ADDRESS\",\"U_EMAIL\",\"U_CONTACT_PHONE\",\"U_PHONE\"");
                                }
                                string line_0 = string.Format("\"{0}\",\"{1}\",\"{2}\",\"{3}\",\"{4}\",\"{5}\",\"{6}\",\"{7}\",\"{8}\",\"{9}\",\"{10}\""
                                                                     , line.SampleNo, Workflow_NameSdg, DESCRIPTIONSdg, Name, U_SAMPLED_BY, DATE_TIME
                                                                     , clientDetails.ContactManName, clientDetails.FullAddress, clientDetails.Email, clientDetails.ContactMobile, clientDetails.Phone);

                                sb.AppendLine(line_0);
                                sdg_External_reference.Add(line.SampleNo);
                            }
                            if (level == 1 && isLineToErr == false)
                            {
                                if (isBeginSample)
                                {
                                    isBeginSample = false;
                                    sb.AppendLine("Begin Sample");
                                    sb.AppendLine("\"external_ref\",\"Workflow_Name\",\"Study_ref\",\"sdg_ref\",\"PRODUCT_ID\",\"DESCRIPTION\",\"U_DATE_PRODUCTION\",\"SAMPLE_TYPE\"");
                                }
                                // Study_ref stays empty; U_DATE_PRODUCTION takes the text built in
                                // MatFileRead from fields 5 and 6.
                                string line_1 = string.Format("\"{0}\",\"{1}\",,\"{2}\",\"{3}\",\"{4}\",\"{5}\",\"{6}\""
                                                             , line.SampleNo, Workflow_NameSample, line.SampleNo, PRODUCT_IDSample, line.CharecteristicDesc, line.Production_date, line.Sample_type);
                                sb.AppendLine(line_1);

                            }
                        }

                        if (level == 2 && isLineToErr == false)
                        {
                            if (isBeginAliquot)
                            {
                                isBeginAliquot = false;
                                sb.AppendLine("Begin Aliquot");
                                sb.AppendLine("\"external_ref\",\"Workflow_Name\",\"Sample_ref\",\"Description\",\"U_TEST_TEMPLATE_EXTENDED\"");
                            }
                            DB_Workflow_Name = "";
                            // Plant is looked up as a phrase name, as in WriteToFileEnv, to get
                            // the template id list for the aliquot.
                            U_TEST_TEMPLATE_EX_ID = GetDB_phrase_description(line.Plant, oraCon);
                            if (U_TEST_TEMPLATE_EX_ID != "")
                            {
                                DB_Workflow_Name = GetDB_Workflow_name(U_TEST_TEMPLATE_EX_ID, oraCon);
                            }
                            else
                            {
                                isLineToErr = true;
                                Log("Material File Error SampleNo: " + line.SampleNo + ". No phrase_description to Plant : " + line.Plant + " line: " + countRow);
                            }
                            if (DB_Workflow_Name != "")
                            {
                                string line_2 = string.Format("\"{0}\",\"{1}\",\"{2}\",{3},\"{4}\""
                                                             , line.Plant, DB_Workflow_Name, line.SampleNo, line.SampleNo, U_TEST_TEMPLATE_EX_ID);

                                sb.AppendLine(line_2);
                            }
                            else
                            {
                                isLineToErr = true;
                                Log("Material File Error SampleNo: " + line.SampleNo + ". No description to Plant : " + line.Plant + " line: " + countRow);
                            }

                        }
                        // Updated only for rows past the header that were not dropped by the
                        // continue above.
                        SampleNo = line.SampleNo;
                    }
                }
                SampleNo = "";
                if (level == 0 && isBeginSDG == false)
                {
                    sb.AppendLine("End SDG");
                }
                if (level == 1 && isBeginSample == false)
                {
                    sb.AppendLine("End Sample");
                }
                if (level == 2 && isBeginAliquot == false)
                {
                    sb.AppendLine("End Aliquot");
                }
                oraCon.Close();
            }

            // Saved only when a block was written; the name is derived as in WriteToFileEnv, from
            // the material input folder.
            if (sb.Length > 0)
            {
                Log("Before File.WriteAllText: " + outputFileName);
                File.WriteAllText(outputFileName, sb.ToString(), hebrewEncoding);
                Log("File Saved in " + outputFileName);
            }
        }

        /// <summary>
        /// Writes the message to the console and appends it, with a timestamp, to a log file named
        /// by today's date under LogPath, one file per day. The path is joined by concatenation, so
        /// LogPath needs a trailing separator. A failure to write the log goes to the console only
        /// and is never thrown, so logging cannot stop processing.
        /// </summary>
        public static void Log(string s)
        {
            try
            {
                Console.WriteLine(s);

                string path = ConfigurationManager.AppSettings["LogPath"];

                // FileMode.Append creates the day's file if it is missing and adds to its end
                // otherwise.
                using (FileStream fs = new FileStream(path + DateTime.Now.ToString("dd-MM-yyyy") + ".log", FileMode.Append, FileAccess.Write))
                using (var writer = new StreamWriter(fs))
                {
                    writer.WriteLine(s + " - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Log File Error :" + ex.Message + " - " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            }
        }

        /// <summary>
        /// Reads a client's Food address from the address table by item id. If several rows match,
        /// each overwrites the previous, so the last one read wins; with no match every property
        /// stays null. The caller's connection must already be open.
        /// </summary>
        private static ClientDetails GetClientsDetails(string client_id, OracleConnection oraCon)
        {
            var clientDetails = new ClientDetails();

            // ADDRESS_LINE_1, 2 and 4 come back under the aliases CONTACT_NAME, FULL_ADDRESS and
            // MOBILE_PHONE that the reader uses below.
            string sql = "SELECT PHONE, EMAIL,ADDRESS_LINE_2 as FULL_ADDRESS ,ADDRESS_LINE_1 as CONTACT_NAME, ADDRESS_LINE_4 as MOBILE_PHONE FROM  address where ADDRESS_TABLE_NAME='CLIENT' and ADDRESS_TYPE = 'Food' and ADDRESS_ITEM_ID = :client_id";
            using OracleCommand dbCommand = new OracleCommand(sql, oraCon);
            // The client name is bound as a parameter, not pasted into the SQL text.
            dbCommand.Parameters.Add(new OracleParameter("client_id", client_id));

            using OracleDataReader reader = dbCommand.ExecuteReader();

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    clientDetails.Phone = reader["PHONE"].ToString().Trim();
                    clientDetails.Email = reader["EMAIL"].ToString().Trim();
                    clientDetails.FullAddress = reader["FULL_ADDRESS"].ToString().Trim();
                    clientDetails.ContactManName = reader["CONTACT_NAME"].ToString().Trim();
                    clientDetails.ContactMobile = reader["MOBILE_PHONE"].ToString().Trim();
                }
            }
            return clientDetails;

        }

        /// <summary>
        /// Returns the trimmed phrase_description for a phrase name, or an empty string when none
        /// matches; with several matches the last row read wins. Callers treat the empty string as
        /// not found.
        /// </summary>
        private static string GetDB_phrase_description(string Phrase_Name, OracleConnection oraCon)
        {
            string sql = "SELECT phrase_description FROM Phrase_Entry WHERE Phrase_Name = :Phrase_Name";
            using OracleCommand dbCommand = new OracleCommand(sql, oraCon);
            dbCommand.Parameters.Add(new OracleParameter("Phrase_Name", Phrase_Name));

            using OracleDataReader reader = dbCommand.ExecuteReader();
            string phrase_description = "";

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    phrase_description = reader["phrase_description"].ToString().Trim();
                }
            }
            return phrase_description;

        }

        /// <summary>
        /// Finds an aliquot workflow name for a comma-separated list of test template ids. Each
        /// trimmed id gets its own bind parameter, so "12, 15" becomes IN(:ex_id0,:ex_id1) with
        /// values 12 and 15. With several matching rows the last name read is returned; with none,
        /// an empty string, which callers treat as an error. The result is logged on every call.
        /// </summary>
        private static string GetDB_Workflow_name(string U_TEST_TEMPLATE_EX_ID, OracleConnection oraCon)
        {
            // Split always yields at least one item, so the IN list always has at least one
            // parameter.
            string[] ids = U_TEST_TEMPLATE_EX_ID.Split(',');
            var paramNames = new List<string>();
            using OracleCommand dbCommand = new OracleCommand();
            dbCommand.Connection = oraCon;
            for (int i = 0; i < ids.Length; i++)
            {
                string paramName = "ex_id" + i;
                paramNames.Add(":" + paramName);
                dbCommand.Parameters.Add(new OracleParameter(paramName, ids[i].Trim()));
            }
            // Only parameter names are joined into the SQL text; the id values themselves stay
            // bound.
            string sql = "SELECT w.name,T.U_Test_Template_Ex_Id FROM U_Test_Template_Ex_User t INNER JOIN lims_sys.U_Test_Template_Ex tt on T.U_Test_Template_Ex_Id = Tt.U_Test_Template_Ex_Id INNER JOIN lims_sys.WORKFLOW W on W.Workflow_Id = T.U_Aliq_Workflow WHERE t.U_TEST_TEMPLATE_EX_ID IN( " + string.Join(",", paramNames.ToArray()) + ")";
            dbCommand.CommandText = sql;

            using OracleDataReader reader = dbCommand.ExecuteReader();
            string name = "";

            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    name = reader["name"].ToString().Trim();
                }
            }
            Log("GetDB_Workflow_name name:" + name);
            return name;
        }

        /// <summary>
        /// True when any sdg row has this external reference and a status other than X; a number
        /// found only in rows with status X counts as new.
        /// </summary>
        private static bool IfExistSampleNo(string SampleNo, OracleConnection oraCon)
        {
            string sql = "Select External_Reference From sdg where status<>'X' and  External_Reference = :SampleNo";
            using OracleCommand dbCommand = new OracleCommand(sql, oraCon);
            dbCommand.Parameters.Add(new OracleParameter("SampleNo", SampleNo));

            using OracleDataReader reader = dbCommand.ExecuteReader();
            bool existsNo = false;
            if (reader.HasRows)
            {
                while (reader.Read())
                {
                    existsNo = true;
                }
            }
            return existsNo;

        }

        /// <summary>
        /// Opens its own SFTP session and moves every plain file from the remote input folder into
        /// the configured done folder, not only the file just processed, so the first file with
        /// rows empties the remote folder. A failure outside the per-file delete is logged and
        /// stops the moves still to come.
        /// </summary>
        private static void MoveFtpToAlreadyDone()
        {
            var host = ConfigurationManager.AppSettings["hostFtp"];
            var username = ConfigurationManager.AppSettings["userNameFtp"];
            var password = ConfigurationManager.AppSettings["passwordFtp"];
            var remoteDirectory = ConfigurationManager.AppSettings["remoteFilePathFtp"];
            var AlreadyInNautilusDirectory = ConfigurationManager.AppSettings["AlreadyInNautilusFilePathFtp"];
            try
            {
                using (SftpClient sftp = new SftpClient(host, username, password))
                {
                    Log("Before sftp Connect ");
                    sftp.Connect();
                    Log("after sftp Connect  ");
                    var files = sftp.ListDirectory(remoteDirectory);
                    Log("after read files sftp ");

                    foreach (var file in files)
                    {
                        if (file.IsDirectory)
                        {
                            continue;
                        }
                        string remoteFileName = file.Name;
                        // Get returns a handle to the remote file; its MoveTo renames the file
                        // into the done folder on the server.
                        SftpFile sftpIN = sftp.Get(remoteDirectory + remoteFileName);
                        try
                        {
                            // Any same-named file in the done folder is deleted before the move;
                            // the empty catch lets the move go on when this delete fails, for
                            // example when no such file exists.
                            sftp.Delete(AlreadyInNautilusDirectory + remoteFileName);
                        }
                        catch { }
                        sftpIN.MoveTo(AlreadyInNautilusDirectory + remoteFileName);
                    }
                }


            }
            catch (Exception er)
            {
                Log("FTP Move Ftp To Alredy Done Error : " + er.Message);
            }
        }
    }

    /// <summary>
    /// Contact details of one client as read by GetClientsDetails; properties left null when no
    /// address row matches are written as empty fields in the SDG line.
    /// </summary>
    public class ClientDetails
    {
        public string ContactManName { get; set; }
        public string FullAddress { get; set; }
        public string Email { get; set; }
        public string ContactMobile { get; set; }
        public string Phone { get; set; }
    }
}
