/*
 * Moves cached DropBox scan results and error records from local folders into a central SQL Server
 * database on a background loop. The constructor reads connection settings from dbinfo.dat beside
 * the assembly, opens a first connection, creates the cache folders and starts a BackgroundWorker.
 * When that first connection works, it also creates the destination tables. On each pass the
 * worker queues *.DBxtmp files from the Success folder, turns each file into batched T-SQL upsert
 * statements and deletes the file once those statements ran without error. Text files in the
 * Failed folder are parsed into a shared error DataTable and bulk-copied to tblDropBoxErrorInfo,
 * and rows that cannot be copied are written back to that folder as XML fragments. Locker_Failed
 * guards the error table across these paths, and StopSQLInsertion clears the running flag, which
 * ends the loop and keeps the worker from being restarted.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Threading;
using System.IO;
using System.Reflection;
using Microsoft.Win32;
using System.Collections;
using System.Xml.Serialization;
using System.Linq;
using System.ComponentModel;
using DDEngine;
using DataAccessLayer;
using System.Security.Cryptography;
using System.Globalization;

namespace DDCDropBox
{
    /// <summary>
    /// Owns a single BackgroundWorker. Apart from the setup done in the constructor, all SQL and
    /// file work runs on that worker's thread.
    /// </summary>
    public class DropBoxSQLInsertion
    {
        /// <summary>
        /// Loop flag read by the worker loop, by the per-file loop in InsertSuccessDBxDataToSQL and
        /// by RunWorkerCompleted. Only StopSQLInsertion sets it to false.
        /// </summary>
        private bool m_bIsThreadRunning = true;
        /// <summary>
        /// Started in the constructor. RunWorkerCompleted starts it again whenever DoWork returns
        /// while the flag is still true.
        /// </summary>
        private BackgroundWorker _bgWorkerInsertToSql;
        Logs objErrorLogDropBox = new Logs();
        DataTable m_ODSuccessDataTable = new DataTable();
        /// <summary>
        /// In-memory buffer of error rows with the schema built by
        /// CreateColumnInDBxFailedDataTable. It is filled from the Failed folder, then either
        /// bulk-copied to the server or dumped back to disk, and cleared after each. Access goes
        /// through Locker_Failed.
        /// </summary>
        DataTable m_ODFailedDataTable = new DataTable();
        /// <summary>
        /// Folder of the executing assembly. The dbinfo.dat file, the Logs folder and both
        /// DDCModule cache folders are resolved from this path.
        /// </summary>
        private string m_DllFolderPath = "";
        /// <summary>
        /// Connection opened by the constructor and used only for the startup table probes; later
        /// passes open their own connections. StopSQLInsertion closes it.
        /// </summary>
        SqlConnection m_ObjSqlConnection = new SqlConnection();
        string m_ComponentName = "";
        /// <summary>
        /// Lock shared by the bulk copy, the dump to file and the Failed folder reader, so the
        /// error table cannot change while it is being copied or serialized. Monitor locks are
        /// reentrant, so when DumpFailedData locks again from inside BulkErrorInfoInsertInMainDB's
        /// lock on the same thread, it does not block.
        /// </summary>
        object Locker_Failed = new object();
        private string m_LogFolderpath = "";
        string m_ODSuccessFilePath = "";
        string m_ODFailedFilePath = "";
        /// <summary>
        /// Result of the constructor's connection attempt. Nothing sets it afterwards, so if the
        /// server was unreachable at startup, the worker only moves error rows to disk for the life
        /// of this object.
        /// </summary>
        private bool m_bIsCentralSQLRunning = false;
        /// <summary>
        /// Each of these two flags gates its half of the worker loop. They are set by a SELECT
        /// COUNT(*) probe at startup and refreshed by every CreateDestinationDB call.
        /// </summary>
        private bool m_bIsODFailedTableExist = false;
        private bool m_bIsODSuccessTableExist = false;
        /// <summary>
        /// Counts Success folder scans and is reset once it passes 30; no other code reads it.
        /// </summary>
        int iEnumerateResidueDumpsCount = 0;
        /// <summary>
        /// Search pattern handed to GetFiles when the Success folder is scanned.
        /// </summary>
        string m_Extension = "";
        /// <summary>
        /// Connection settings from the last successful ReadDBInfo. That method replaces the object
        /// whenever the file has at least six lines.
        /// </summary>
        DatabaseInfo m_DBInfo = new DatabaseInfo();
        /// <summary>
        /// Database name seen on the previous pass. When it differs from the current one,
        /// CreateDestinationDB builds the tables in the newly named database.
        /// </summary>
        string m_OldDBName = "";
        /// <summary>
        /// Paths of cache files waiting for upload; the queue is created on first access to Value.
        /// Enqueue and dequeue both lock on Value, and Contains is checked before each enqueue so
        /// that a path already waiting is not queued twice.
        /// </summary>
        private readonly Lazy<WaitingQueue<string>> _insertQueryWaitingList;
        /// <summary>
        /// Write time of dbinfo.dat recorded by ReadDBInfo. bIsFileUpdate compares against it so
        /// that a long upload run stops once the settings file changes.
        /// </summary>
        DateTime m_FileLastUpdateTime = new DateTime();
        /// <summary>
        /// Every setup step sits in one try, so a throw in any step skips all later steps.
        /// ReadDBInfo catches its own errors, though: if dbinfo.dat is unreadable, the settings
        /// stay empty, MakeSQLConnection logs a failure and returns false, and the worker then runs
        /// in its disk-only mode.
        /// </summary>
        public DropBoxSQLInsertion()
        {
            try
            {
                System.Threading.Thread.Sleep(1000);

                objErrorLogDropBox.LogFile("DropBoxDB_SQLInsertion", "DropboxDB");

                m_DllFolderPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                // The field starts empty, so the Logs path is always built here under the assembly
                // folder.
                if (string.IsNullOrEmpty(m_LogFolderpath))
                {
                    m_LogFolderpath = m_DllFolderPath.TrimEnd('\\') + "\\Logs";
                }

                if (!Directory.Exists(m_LogFolderpath))
                {
                    Directory.CreateDirectory(m_LogFolderpath);
                }

                // Settings must be loaded before MakeSQLConnection, because it builds the
                // connection string from m_DBInfo.
                ReadDBInfo();
                // Saved so that InsertSuccessDBxDataToSQL can spot a later change of database name
                // in dbinfo.dat.
                m_OldDBName = m_DBInfo.DatabaseName;

                // On success, the ref argument replaces the field with a newly opened connection.
                // On failure, the error is logged and false is returned.
                m_bIsCentralSQLRunning = MakeSQLConnection(ref m_ObjSqlConnection);
                objErrorLogDropBox.LogFile("Central SQL Running : " + m_bIsCentralSQLRunning.ToString(), "DropboxDB");
                _bgWorkerInsertToSql = new BackgroundWorker();
                _bgWorkerInsertToSql.WorkerReportsProgress = true;
                _bgWorkerInsertToSql.WorkerSupportsCancellation = true;
                _bgWorkerInsertToSql.DoWork +=
                      new DoWorkEventHandler(bgWorkerSqlHelper_DoWork);
                _bgWorkerInsertToSql.RunWorkerCompleted += new RunWorkerCompletedEventHandler(_bgWorkerInsertToSql_RunWorkerCompleted);
                // DoWork runs on a thread-pool thread and loops until m_bIsThreadRunning becomes
                // false.
                _bgWorkerInsertToSql.RunWorkerAsync();

                m_Extension = "*.DBxtmp";
                // The Lazy wrapper builds the WaitingQueue with its parameterless constructor the
                // first time Value is read.
                _insertQueryWaitingList = new Lazy<WaitingQueue<string>>();
                // The columns are added in the order of the first 16 columns of
                // tblDropBoxErrorInfo as created by CreateDestinationDB. That order matters
                // because SqlBulkCopy without column mappings matches columns by position, and
                // without KeepIdentity the server assigns the identity Id.
                CreateColumnInDBxFailedDataTable();

                // Both cache folders live under DDCModule\DropBoxCache beside the assembly:
                // Success holds *.DBxtmp scan results and Failed holds text files of error
                // records.
                m_ODSuccessFilePath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\DropBoxCache\\Success";
                if (!Directory.Exists(m_ODSuccessFilePath))
                {
                    Directory.CreateDirectory(m_ODSuccessFilePath);
                }
                m_ODFailedFilePath = m_DllFolderPath.TrimEnd('\\') + "\\DDCModule\\DropBoxCache\\Failed";
                if (!Directory.Exists(m_ODFailedFilePath))
                {
                    Directory.CreateDirectory(m_ODFailedFilePath);
                }

                // Table creation and the existence probes need a live server. When the first
                // connection failed, both table flags stay false and the worker only dumps error
                // rows to disk.
                if (m_bIsCentralSQLRunning)
                {
                    // CreateDestinationDB also sets both table flags, using its own connection;
                    // the two probes after it check again on the startup connection.
                    CreateDestinationDB();
                    m_bIsODSuccessTableExist = CheckTableExistance(m_ObjSqlConnection, "tblDropBoxSensitiveData");
                    m_bIsODFailedTableExist = CheckTableExistance(m_ObjSqlConnection, "tblDropBoxErrorInfo");
                }

                objErrorLogDropBox.LogFile("DropBox Component Intialize : ", "DropboxDB");
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : SQLInsertion , Error :" + ex.Message, "DropboxDB");
            }
        }

        #region "Column and DataTable Operation"

        /// <summary>
        /// Gives the success table an int Id column and an object-typed _When column. It returns
        /// true in every case, because the flag starts true and the catch leaves it unchanged. A
        /// second call throws on the duplicate Id name, and that is only logged.
        /// </summary>
        private bool CreateColumnInSPSuccessDataTable()
        {
            bool bIsCreated = true;
            try
            {
                m_ODSuccessDataTable.TableName = "tblDropBoxSensitiveData";
                DataColumn dataColumn = new DataColumn("Id");
                dataColumn.DataType = typeof(int);
                m_ODSuccessDataTable.Columns.Add(dataColumn);

                dataColumn = new DataColumn("_When");
                dataColumn.DataType = typeof(object);
                m_ODSuccessDataTable.Columns.Add(dataColumn);

                bIsCreated = true;

            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : CreateColumnInODDataTable , Error :" + ex.Message, "DropboxDB");
            }
            return bIsCreated;
        }

        /// <summary>
        /// Builds the 16-column error table schema. Every column is typed object, so a row accepts
        /// any value without a type check, for example the "NA" strings placed in the URL and list
        /// columns. A second call throws on the duplicate Id name; the error is logged and true is
        /// still returned.
        /// </summary>
        private bool CreateColumnInDBxFailedDataTable()
        {
            bool bIsCreated = true;
            try
            {
                m_ODFailedDataTable.TableName = "tblDropBoxErrorInfo";

                DataColumn dataColumn = new DataColumn("Id");
                dataColumn.DataType = typeof(object);
                m_ODFailedDataTable.Columns.Add(dataColumn);

                dataColumn = new DataColumn("ProfileId");
                dataColumn.DataType = typeof(object);
                m_ODFailedDataTable.Columns.Add(dataColumn);

                dataColumn = new DataColumn("ServerName");
                dataColumn.DataType = typeof(object);
                m_ODFailedDataTable.Columns.Add(dataColumn);

                dataColumn = new DataColumn("ClassifierType");
                dataColumn.DataType = typeof(object);
                m_ODFailedDataTable.Columns.Add(dataColumn);

                dataColumn = new DataColumn("AgentServer");
                dataColumn.DataType = typeof(object);
                m_ODFailedDataTable.Columns.Add(dataColumn);

                dataColumn = new DataColumn("FileName");
                dataColumn.DataType = typeof(object);
                m_ODFailedDataTable.Columns.Add(dataColumn);

                dataColumn = new DataColumn("FolderPath");
                dataColumn.DataType = typeof(object);
                m_ODFailedDataTable.Columns.Add(dataColumn);

                dataColumn = new DataColumn("FilePath");
                dataColumn.DataType = typeof(object);
                m_ODFailedDataTable.Columns.Add(dataColumn);

                dataColumn = new DataColumn("FileNameId");
                dataColumn.DataType = typeof(object);
                m_ODFailedDataTable.Columns.Add(dataColumn);

                dataColumn = new DataColumn("SiteCollectionURL");
                dataColumn.DataType = typeof(object);
                m_ODFailedDataTable.Columns.Add(dataColumn);

                dataColumn = new DataColumn("WebURL");
                dataColumn.DataType = typeof(object);
                m_ODFailedDataTable.Columns.Add(dataColumn);

                dataColumn = new DataColumn("ListName");
                dataColumn.DataType = typeof(object);
                m_ODFailedDataTable.Columns.Add(dataColumn);

                dataColumn = new DataColumn("ObjectType");
                dataColumn.DataType = typeof(object);
                m_ODFailedDataTable.Columns.Add(dataColumn);

                dataColumn = new DataColumn("ErrorMessage");
                dataColumn.DataType = typeof(object);
                m_ODFailedDataTable.Columns.Add(dataColumn);

                dataColumn = new DataColumn("ErrorTime");
                dataColumn.DataType = typeof(object);
                m_ODFailedDataTable.Columns.Add(dataColumn);

                dataColumn = new DataColumn("Criticality");
                dataColumn.DataType = typeof(object);
                m_ODFailedDataTable.Columns.Add(dataColumn);

                bIsCreated = true;
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : CreateColumnInSPFailedDataTable , Error :" + ex.Message, "DropboxDB");
            }
            return bIsCreated;
        }

        private void InsertDBxFailedDataInTable(DateTime _When, string MailPath, string ClassificationType, string AgentServer, string AbsolutePath
            , DateTime ListItemName, string ListItemId, string SiteCollectionURL, string WebURL, string ListName, int ObjectType, string ObjectName, DateTime ErrorTime, string ReservedStr1
                , string ErrorMessage, int ReservedInt1, int ReservedInt2, DateTime ReservedDateTime)
        {
            try
            {
                DataRow dataRow = m_ODFailedDataTable.NewRow();

                dataRow["ProfileId"] = _When;
                dataRow["CentralAdminURL"] = MailPath;
                dataRow["ClassifierType"] = ClassificationType;
                dataRow["AgentServer"] = AgentServer;
                dataRow["AbsolutePath"] = AbsolutePath;
                dataRow["ListItemName"] = ListItemName;
                dataRow["ListItemId"] = ListItemId;
                dataRow["SiteCollectionURL"] = SiteCollectionURL;
                dataRow["WebURL"] = WebURL;
                dataRow["ListName"] = ListName;
                dataRow["ObjectType"] = ObjectType;
                dataRow["ObjectName"] = ObjectName;
                dataRow["ErrorMessage"] = ErrorMessage;
                dataRow["ErrorTime"] = ErrorTime;

                m_ODSuccessDataTable.Rows.Add(dataRow);
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : InsertSPErrorDataInTable , Error :" + ex.Message, "DropboxDB");
            }
        }
        #endregion

        #region DataBase Function

        /// <summary>
        /// Reads connection settings from a Unicode text file, by default dbinfo.dat beside the
        /// assembly. The lines are used by index: 1 server, 2 authentication flag, 3 user, 4
        /// encrypted password, 5 database name; index 0 is not read. A file with fewer than six
        /// lines keeps the previous settings and returns false, and so does any read or parse
        /// error, which is also logged.
        /// </summary>
        bool ReadDBInfo(string DataBaseInfoPath="")
        {
            bool bIsDBInfo = false;
            try
            {
                // An empty argument selects the default file beside the assembly.
                if(DataBaseInfoPath=="")
                {
                    DataBaseInfoPath = m_DllFolderPath + "\\dbinfo.dat";
                }
                // The write time is stored before the lines are read, so bIsFileUpdate compares
                // against this read even when its content turns out too short to use.
                m_FileLastUpdateTime = System.IO.File.GetLastWriteTime(DataBaseInfoPath);
                string[] Details = System.IO.File.ReadAllLines(DataBaseInfoPath, System.Text.Encoding.Unicode);
                if (Details.Length > 5)
                {
                    // A new object is built on every read, so a field this read does not set, such
                    // as UserName under Windows authentication, does not carry over from the
                    // previous settings.
                    m_DBInfo = new DatabaseInfo();
                    m_DBInfo.ServerName = Details[1];
                    m_DBInfo.WindowsAuthentication = true;
                    // A value of 0 selects SQL authentication with the user and password lines;
                    // any other integer, such as 1, keeps Windows authentication and ignores those
                    // lines. Text that is not an integer makes int.Parse throw, which the catch
                    // below logs.
                    if (int.Parse(Details[2]) == 0)
                    {
                        m_DBInfo.WindowsAuthentication = false;
                        m_DBInfo.UserName = Details[3];

                        //4th Number Parameter is a EncPassword 
                        m_DBInfo.Password = SysazoEncryption.DecryptString(Details[4]);
                    }
                    m_DBInfo.DatabaseName = Details[5];
                    bIsDBInfo = true;
                }
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : ReadDBInfo , Error :" + ex.Message, "DropboxDB");
            }
            return bIsDBInfo;
        }

        /// <summary>
        /// Builds a connection string from m_DBInfo with a 120 second connect timeout and opens it.
        /// On success the caller's variable holds the open connection and true is returned; on
        /// failure the error is logged and false is returned.
        /// </summary>
        bool MakeSQLConnection(ref SqlConnection ObjSqlConnection)
        {
            bool bIsSQLConnected = false;
            try
            {
                SqlConnectionStringBuilder sqlConnectionStringBuilder = new SqlConnectionStringBuilder();
                sqlConnectionStringBuilder.InitialCatalog = m_DBInfo.DatabaseName;
                sqlConnectionStringBuilder.DataSource = m_DBInfo.ServerName;
                sqlConnectionStringBuilder.ConnectTimeout = 120;
                // ORs the listed protocols into the process-wide ServicePointManager setting, so
                // any protocols already enabled elsewhere in the process stay enabled.
                System.Net.ServicePointManager.SecurityProtocol |= System.Net.SecurityProtocolType.Ssl3 | System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
                if (m_DBInfo.WindowsAuthentication)
                {
                    sqlConnectionStringBuilder.IntegratedSecurity = true;
                }
                else
                {
                    sqlConnectionStringBuilder.UserID = m_DBInfo.UserName;
                    sqlConnectionStringBuilder.Password = m_DBInfo.Password;
                }
                // For integrated security, SqlConnectionStringBuilder writes "Integrated
                // Security=True". In the Windows authentication case, that text is swapped below
                // for the equivalent SSPI form.
                string builtConnectionString = sqlConnectionStringBuilder.ConnectionString;
                //For Making Changes in Connection String
                string Replacestr = "Integrated Security=True";
                if (m_DBInfo.WindowsAuthentication)
                {
                    builtConnectionString = builtConnectionString.Replace(Replacestr, "Integrated Security=SSPI");
                }
                ObjSqlConnection = new SqlConnection(builtConnectionString);
                ObjSqlConnection.Open();
                bIsSQLConnected = true;
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : MakeSQLConnection , Error :" + ex.Message, "DropboxDB");
            }
            return bIsSQLConnected;
        }
        /// <summary>
        /// Treats a table as present when SELECT COUNT(*) on it runs without error. Any failure,
        /// such as a missing table, a closed connection or a timeout, is logged and reported as
        /// false. The name is placed into the SQL text exactly as given, and every caller passes a
        /// fixed table name.
        /// </summary>
        bool CheckTableExistance(SqlConnection ObjSqlConnection, string TableName)
        {
            bool bIsTableExist = false;
            string str = "SELECT COUNT(*) FROM " + TableName;
            try
            {
                using (SqlCommand command = new SqlCommand(str, ObjSqlConnection))
                {
                    command.ExecuteScalar();
                    bIsTableExist = true;
                }
            }
            catch (Exception)
            {
                bIsTableExist = false;
                objErrorLogDropBox.LogFile(TableName + "SQL Table ont exist.", "DropboxDB");
            }
            return bIsTableExist;
        }

        /// <summary>
        /// Copies every buffered error row to tblDropBoxErrorInfo over a new connection with a 300
        /// second timeout. ReadDBInfo runs first, so a server changed in dbinfo.dat is used. After
        /// a successful copy the table is cleared. If the connection or the copy fails,
        /// DumpFailedData writes the rows to the Failed folder and the table is cleared. Returns
        /// true only when WriteToServer completed.
        /// </summary>
        bool BulkErrorInfoInsertInMainDB()
        {
            bool bSuccessInsert = false;

            try
            {
                ReadDBInfo();
                SqlConnectionStringBuilder sqlConnectionStringBuilder = new SqlConnectionStringBuilder();
                sqlConnectionStringBuilder.DataSource = m_DBInfo.ServerName;
                sqlConnectionStringBuilder.InitialCatalog = m_DBInfo.DatabaseName;
                sqlConnectionStringBuilder.IntegratedSecurity = m_DBInfo.WindowsAuthentication;
                sqlConnectionStringBuilder.UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName;
                sqlConnectionStringBuilder.Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password;
                string builtConnectionString = sqlConnectionStringBuilder.ConnectionString;
                //For Making Changes in Connection String
                string Replacestr = "Integrated Security=True";
                if (m_DBInfo.WindowsAuthentication)
                {
                    builtConnectionString = builtConnectionString.Replace(Replacestr, "Integrated Security=SSPI");
                }
                // The timeout is appended as text. TrimEnd removes any trailing semicolon first,
                // so exactly one separator precedes the new pair.
                builtConnectionString = builtConnectionString.TrimEnd(';') + ";Connection TimeOut=300";
                using (SqlConnection dbConnection = new SqlConnection(builtConnectionString))
                {
                    // A newly constructed SqlConnection starts out Closed, so this check always
                    // leads to Open.
                    if (dbConnection.State.ToString() == "Closed")
                        dbConnection.Open();

                    using (SqlBulkCopy bulkCopy = new SqlBulkCopy(dbConnection))
                    {
                        bulkCopy.DestinationTableName = m_ODFailedDataTable.TableName;
                        try
                        {
                            // Holding the lock from the copy through the Clear means no row can be
                            // added in between, so no row is cleared without having been copied.
                            lock (Locker_Failed)
                            {
                                bulkCopy.WriteToServer(m_ODFailedDataTable);
                                bSuccessInsert = true;

                                m_ODFailedDataTable.Clear();
                            }
                        }
                        catch (Exception ex)
                        {
                            lock (Locker_Failed)
                            {
                                // DumpFailedData clears the table itself after writing the files,
                                // so this Clear usually finds it empty already.
                                DumpFailedData();
                                m_ODFailedDataTable.Clear();
                            }
                            objErrorLogDropBox.LogFile("Function Name : BulkErrorInfoInsertInMainDB  , Error 1 :" + ex.Message, "DropboxDB");
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                lock (Locker_Failed)
                {
                    DumpFailedData();
                    m_ODFailedDataTable.Clear();
                }
                objErrorLogDropBox.LogFile("Function Name : BulkErrorInfoInsertInMainDB , Error 2 :" + ex.Message, "DropboxDB");
            }
            return bSuccessInsert;
        }

        /// <summary>
        /// Works through the upload queue on one connection. For each cache file, GetQuery converts
        /// it to T-SQL, which is then run, and the server name found in the file is added to
        /// DropBoxServerDetails. The file is deleted only when neither step raised an error; a file
        /// that failed stays in the Success folder and is queued again on a later scan. The loop
        /// ends when the queue is empty, when the stop flag is cleared, or when the check made on
        /// every 21st file finds dbinfo.dat changed.
        /// </summary>
        void InsertSuccessDBxDataToSQL()
        {
            try
            {
                objErrorLogDropBox.LogFile("InsertSuccessSPDataToSQL", "DropboxDB");

                ReadDBInfo();

                // A database name change in dbinfo.dat makes the tables be created in the new
                // database before any rows are written there.
                if (m_OldDBName != m_DBInfo.DatabaseName)
                {
                    CreateDestinationDB();
                    m_OldDBName = m_DBInfo.DatabaseName;
                    objErrorLogDropBox.LogFile("Central Database IP : " + m_DBInfo.ServerName, "DropboxDB");
                    objErrorLogDropBox.LogFile("Central Database Name  : " + m_DBInfo.DatabaseName, "DropboxDB");
                }

                int iCount = 0;
                SqlConnectionStringBuilder sqlConnectionStringBuilder = new SqlConnectionStringBuilder();
                sqlConnectionStringBuilder.DataSource = m_DBInfo.ServerName;
                sqlConnectionStringBuilder.InitialCatalog = m_DBInfo.DatabaseName;
                sqlConnectionStringBuilder.IntegratedSecurity = m_DBInfo.WindowsAuthentication;
                sqlConnectionStringBuilder.UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName;
                sqlConnectionStringBuilder.Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password;
                // Tracks the result for one file at a time; it is reset to true after each file is
                // handled.
                bool IsSuccess = true;
                string builtConnectionString = sqlConnectionStringBuilder.ConnectionString;
                //For Making Changes in Connection String
                string Replacestr = "Integrated Security=True";
                if (m_DBInfo.WindowsAuthentication)
                {
                    builtConnectionString = builtConnectionString.Replace(Replacestr, "Integrated Security=SSPI");
                }
                builtConnectionString = builtConnectionString.TrimEnd(';') + ";Connection TimeOut=300";
                using (SqlConnection myConnection = new SqlConnection(builtConnectionString))
                {
                    // Count is read without taking the lock. This loop is the only place that
                    // dequeues, and enqueueing runs earlier on the same worker thread, so a
                    // non-zero count still has an item when Dequeue is reached.
                    while (_insertQueryWaitingList.Value.Count > 0)
                    {
                        iCount++;
                        objErrorLogDropBox.LogFile(iCount.ToString(), "DropboxDB");
                        using (SqlCommand mySqlCommand = new SqlCommand())
                        {
                            mySqlCommand.Connection = myConnection;
                            mySqlCommand.CommandTimeout = 180;
                            if (m_bIsThreadRunning == false)
                            {
                                break;
                            }
                            // On every 21st iteration the counter resets and the settings file is
                            // checked. A change ends this run, and the next pass calls ReadDBInfo
                            // at its start and uses the new settings.
                            if (iCount > 20)
                            {
                                iCount = 0;
                                if (bIsFileUpdate())
                                {
                                    break;
                                }
                            }
                            // The connection is opened inside the loop, so a pass with an empty
                            // queue opens no connection at all.
                            if (myConnection.State != ConnectionState.Open)
                            {
                                myConnection.Open();
                            }
                            string cacheFilePath = string.Empty;
                            lock (_insertQueryWaitingList.Value)
                            {
                                cacheFilePath = _insertQueryWaitingList.Value.Dequeue();
                            }

                            string strDropBoxServer = string.Empty;
                            int rowCount = 0;
                            try
                            {
                                // GetQuery runs every full batch of 100 statements itself and
                                // returns only the rest. A file that yields 250 statements runs
                                // batches at 100 and 200 inside GetQuery, and the last 50 run
                                // here. Through strDropBoxServer it reports the last server name
                                // found; a missing file returns null, and the remainder runs only
                                // when a server name was found.
                                mySqlCommand.CommandText = GetQuery(cacheFilePath, mySqlCommand, ref strDropBoxServer);
                                if (!string.IsNullOrEmpty(strDropBoxServer) && !string.IsNullOrEmpty(mySqlCommand.CommandText))
                                {
                                    rowCount = mySqlCommand.ExecuteNonQuery();
                                }
                            }
                            catch (Exception ex)
                            {
                                objErrorLogDropBox.LogFile("ExecuteNonQuery 1 Catch : Error : " + ex.Message, "DropboxDB");
                                IsSuccess = false;
                            }

                            // Reuses the same command with a parameter for the server name. The
                            // insert runs only when no row with that name exists, so each server
                            // is recorded once.
                            mySqlCommand.CommandText = @"if not Exists(select DropBoxServer from DropBoxServerDetails where DropBoxServer = @DropBoxServer)
                                                                begin
                                                                insert into DropBoxServerDetails([DropBoxServer]) Values(@DropBoxServer)
                                                                end";
                            // The parameter is added after the query text is set. A new command is
                            // created for each file, so this parameter is never added twice to one
                            // command.
                            mySqlCommand.Parameters.AddWithValue("@DropBoxServer", strDropBoxServer);

                            try
                            {
                                if (!string.IsNullOrEmpty(strDropBoxServer))
                                {
                                    rowCount = mySqlCommand.ExecuteNonQuery();
                                }

                            }
                            catch (Exception ex)
                            {
                                objErrorLogDropBox.LogFile("ExecuteNonQuery 2 Catch : Error : " + ex.Message, "DropboxDB");
                                IsSuccess = false;
                            }

                            mySqlCommand.Dispose();

                            // A file that GetQuery found missing is skipped. A file that failed
                            // stays in the Success folder and the next folder scan queues it
                            // again.
                            if (System.IO.File.Exists(cacheFilePath))
                            {
                                if (IsSuccess)
                                {
                                    System.IO.File.Delete(cacheFilePath);
                                    objErrorLogDropBox.LogFile("Processed File Name : " + cacheFilePath, "DropboxDB");
                                }
                            }
                            IsSuccess = true;

                            GC.Collect();
                        }
                    }
                    myConnection.Close();
                }
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : InsertSuccessSPDataToSQL , Error :" + ex.Message, "DropboxDB");
            }
        }

        /// <summary>
        /// Queues every *.DBxtmp file in the Success folder, oldest first, skipping paths already
        /// waiting. Files are ordered by creation day of year and then time of day, so files from
        /// different years are compared within the year only: day 2 of one year sorts before day
        /// 364 of the year before.
        /// </summary>
        void ReadSuccessDumpDBxData()
        {
            try
            {
                iEnumerateResidueDumpsCount++;
                objErrorLogDropBox.LogFile("ReadSuccessDumpSPData", "DropboxDB");
                if (System.IO.Directory.Exists(m_ODSuccessFilePath))
                {
                    DirectoryInfo directory = new DirectoryInfo(m_ODSuccessFilePath);
                    FileInfo[] files = directory.GetFiles(m_Extension);

                    List<FileInfo> fileList = files.ToList()
                        .OrderBy(file => file.CreationTime.DayOfYear)
                        .ThenBy(file => file.CreationTime.TimeOfDay).ToList();

                    foreach (FileInfo fl in fileList)
                    {
                        lock (_insertQueryWaitingList.Value)
                        {
                            if (!_insertQueryWaitingList.Value.Contains(fl.FullName))
                                _insertQueryWaitingList.Value.Enqueue(fl.FullName);
                        }
                    }
                    if (iEnumerateResidueDumpsCount > 30)
                    {
                        iEnumerateResidueDumpsCount = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : ReadSuccessDumpSPData , Error :" + ex.Message, "DropboxDB");
            }
        }

        /// <summary>
        /// Loads every file in the Failed folder into the error table and deletes each one after
        /// its rows are added. Text without a &lt;TV&gt; root is wrapped in one, so the bare
        /// &lt;pfs&gt; fragments written by DumpFailedData deserialize as one collection. Empty
        /// files are skipped and stay on disk. A file that fails to parse ends the whole scan
        /// through the outer catch; that file and any after it are tried again on the next pass.
        /// </summary>
        void ReadFailedDumpDBxData()
        {
            try
            {
                string[] FileArr = System.IO.Directory.EnumerateFiles(m_ODFailedFilePath).ToArray();
                objErrorLogDropBox.LogFile("ReadFailedDumpDBxData", "DropboxDB");

                // The lock is held for the whole scan so no dump or copy can change the table in
                // the middle of a file. BulkErrorInfoInsertInMainDB takes the same lock again on
                // this thread, which Monitor allows.
                lock (Locker_Failed)
                {
                    foreach (string item in FileArr)
                    {
                        string strFile = System.IO.File.ReadAllText(item);
                        if (string.IsNullOrEmpty(strFile))
                        {
                            continue;
                        }
                        if (strFile.IndexOf("<TV>") == -1)
                        {
                            strFile = "<TV>" + strFile + "</TV>";
                        }
                        PatternDRxTotalValue totalValues = null;
                        XmlRootAttribute xRoot = new XmlRootAttribute();
                        strFile = strFile.Replace("\n", "");
                        strFile = strFile.Replace("\r", "");
                        xRoot.ElementName = "TV";
                        xRoot.IsNullable = true;
                        XmlSerializer Serializer = new XmlSerializer(typeof(PatternDRxTotalValue), xRoot);
                        using (StringReader sr = new StringReader(strFile))
                        {
                            totalValues = (PatternDRxTotalValue)Serializer.Deserialize(sr);
                            foreach (var patterns in totalValues.PatternCollection)
                            {
                                DataRow dataRow = m_ODFailedDataTable.NewRow();
                                DateTime currDateTime = System.DateTime.Now;
                                // ErrorTime is the load time in yyyy-MM-dd HH:mm:ss form. Each
                                // part is zero-padded, so 9:05:07 in the morning is written as
                                // 09:05:07.
                                string currTime = currDateTime.ToString("yyyy") + "-" + currDateTime.ToString("MM") + "-" + currDateTime.ToString("dd") + " " + currDateTime.ToString("HH") + ":" + currDateTime.ToString("mm") + ":" + currDateTime.ToString("ss");
                                m_ODFailedDataTable.TableName = "tblDropBoxErrorInfo";
                                dataRow["ProfileId"] = patterns.ProfileId;
                                dataRow["ServerName"] = patterns.ServerName;
                                dataRow["ClassifierType"] = "NA";
                                dataRow["AgentServer"] = patterns.AgentServer;
                                // Calling ToString on these fields throws when the parsed value is
                                // null, and that ends the scan through the outer catch.
                                dataRow["FileName"] = patterns.FileName.ToString();
                                dataRow["FolderPath"] = patterns.FolderPath.ToString();
                                dataRow["FilePath"] = patterns.FilePath.ToString();
                                dataRow["FileNameId"] = patterns.FileNameId;
                                dataRow["SiteCollectionURL"] = "NA";
                                dataRow["WebURL"] = "NA";
                                dataRow["ListName"] = "NA";
                                dataRow["ObjectType"] = patterns.ObjectType.ToString();
                                dataRow["ErrorMessage"] = patterns.ErrorMessage;
                                dataRow["ErrorTime"] = currTime;
                                dataRow["Criticality"] = patterns.Criticality;
                                m_ODFailedDataTable.Rows.Add(dataRow);
                                // Once the table passes 50 rows it is bulk-copied mid-file, so a
                                // large file does not build one very large batch.
                                if (m_ODFailedDataTable.Rows.Count > 50)
                                {
                                    BulkErrorInfoInsertInMainDB();
                                }
                            }

                        }
                        // The file is deleted only after all its rows were added, so from here on
                        // the buffered or already copied rows are its only copy.
                        System.IO.File.Delete(item);
                    }
                }
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : ReadFailedDumpSPData , Error :" + ex.Message, "DropboxDB");
            }
        }

        /// <summary>
        /// Writes every buffered error row to the Failed folder as &lt;pfs&gt; XML fragments and
        /// clears the table. Rows are gathered into chunks of 100, and each chunk goes to a file
        /// named after the current tick count. For example, 250 rows give files of 100, 100 and 50
        /// records, while exactly 200 rows give two files, because the final check finds nothing
        /// left to write. Returns false only when an exception was caught.
        /// </summary>
        bool DumpFailedData()
        {
            bool bIsDumpFailedData = true;
            try
            {
                lock (Locker_Failed)
                {
                    int dtrowcount = 0;
                    string strRecord = "";

                    if (m_ODFailedDataTable.Rows.Count > 0)
                    {
                        string strRecords = "";
                        foreach (DataRow row in m_ODFailedDataTable.Rows)
                        {
                            dtrowcount++;
                            string ProfileId = row["ProfileId"].ToString();
                            string ServerName = row["ServerName"].ToString();
                            string ClassificationType = row["ClassifierType"].ToString();
                            string AgentServer = row["AgentServer"].ToString();
                            string FilePath = row["FilePath"].ToString();
                            string FileName = row["FileName"].ToString();
                            string FileNameId = row["FileNameId"].ToString();
                            string SiteCollectionURL = row["SiteCollectionURL"].ToString();
                            string WebURL = row["WebURL"].ToString();
                            string ListName = row["ListName"].ToString();
                            string ObjectType = row["ObjectType"].ToString();
                            string FolderPath = row["FolderPath"].ToString();
                            string ErrorMessage = row["ErrorMessage"].ToString();
                            string ErrorTime = row["ErrorTime"].ToString();
                            string Criticality = row["Criticality"].ToString();

                            //For Dumping Data to File
                            strRecord = string.Format(@"<pfs><pi>{0}</pi><ct>{1}</ct><as>{2}</as><fp>{3}</fp><fn>{4}</fn><fni>{5}</fni><scu>{6}</scu><wu>{7}</wu><ln>{8}</ln><obt>{9}</obt><fop>{10}</fop><em>{11}</em><et>{12}</et><cri>{13}</cri><sn>{14}</sn></pfs>", ProfileId, ClassificationType, AgentServer, FilePath, FileName, FileNameId, SiteCollectionURL, WebURL, ListName, ObjectType, FolderPath, ErrorMessage, ErrorTime, Criticality, ServerName);
                            strRecords = strRecords + strRecord;
                            if (dtrowcount % 100 == 0)
                            {
                                // AppendAllText creates the file when needed. Two chunks written
                                // within the same tick would land in the same file as one longer
                                // body.
                                System.IO.File.AppendAllText(m_ODFailedFilePath + "\\" + System.DateTime.Now.Ticks + ".txt", strRecords);
                                strRecords = "";
                            }

                            if (!string.IsNullOrEmpty(strRecords) && dtrowcount == m_ODFailedDataTable.Rows.Count)
                            {
                                System.IO.File.AppendAllText(m_ODFailedFilePath + "\\" + System.DateTime.Now.Ticks + ".txt", strRecords);
                            }
                        }
                        m_ODFailedDataTable.Clear();
                    }
                }
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : DumpFailedData , Error :" + ex.Message, "DropboxDB");
                bIsDumpFailedData = false;
            }

            return bIsDumpFailedData;
        }

        #endregion

        #region Thread Fun

        /// <summary>
        /// Runs one pass per second until the flag clears. With a server, it uploads the Success
        /// folder and then imports and copies the Failed folder, each half only when its table was
        /// found. Without a server, it moves any buffered error rows to disk. An exception that
        /// escapes a pass ends DoWork, and RunWorkerCompleted then starts it again while the flag
        /// is still set.
        /// </summary>
        private void bgWorkerSqlHelper_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                objErrorLogDropBox.LogFile("Eneter in  : bgWorkerSqlHelper_DoWork ", "DropboxDB");

                while (m_bIsThreadRunning)
                {
                    if (m_bIsCentralSQLRunning)
                    {
                        if (m_bIsODSuccessTableExist)
                        {
                            ReadSuccessDumpDBxData();
                            InsertSuccessDBxDataToSQL();
                        }

                        if (m_bIsODFailedTableExist)
                        {
                            ReadFailedDumpDBxData();
                            // Copies rows still buffered after the folder scan, such as those read
                            // after the last mid-file copy.
                            if (m_ODFailedDataTable.Rows.Count > 0)
                            {
                                BulkErrorInfoInsertInMainDB();
                            }
                        }
                    }
                    else
                    {
                        // Without a server, the only work is keeping buffered rows on disk. The
                        // connection is not retried here, because m_bIsCentralSQLRunning is set
                        // only in the constructor.
                        if (m_ODFailedDataTable.Rows.Count > 0)
                        {
                            DumpFailedData();
                        }
                    }

                    System.Threading.Thread.Sleep(1000);
                }
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : bgWorkerSqlHelper_DoWork , Error :" + ex.Message, "DropboxDB");
            }
        }

        /// <summary>
        /// Turns one cache file into T-SQL text. A missing file returns null and an empty file
        /// returns an empty string; in either case the caller runs nothing. The XML, read under a
        /// TV root, is deserialized, and each record adds the statements from GetQuery(patterns)
        /// and sets strDropBoxServer, so the last record's server name wins. Errors are logged and
        /// rethrown so that the caller keeps the file.
        /// </summary>
        private string GetQuery(string cacheFilePath, SqlCommand sqlComm, ref string strDropBoxServer)
        {
            if (!System.IO.File.Exists(cacheFilePath))
            {
                return null;
            }
            string strqry = string.Empty;
            int iQueryCount = 1;
            try
            {
                string xmlString = System.IO.File.ReadAllText(cacheFilePath);

                if (string.IsNullOrEmpty(xmlString))
                {
                    return string.Empty;
                }

                PatternDRxTotalValue totalValues = null;
                XmlRootAttribute xRoot = new XmlRootAttribute();
                xmlString = xmlString.Replace("\n", "");
                xmlString = xmlString.Replace("\r", "");
                // Every ampersand is escaped before parsing, so a raw & in a name parses. Text
                // that already contains &amp; becomes &amp;amp; and reads back as the literal text
                // &amp;.
                xmlString = xmlString.Replace("&", "&amp;");
                xRoot.ElementName = "TV";
                xRoot.IsNullable = true;
                XmlSerializer Serializer = new XmlSerializer(typeof(PatternDRxTotalValue), xRoot);
                using (StringReader sr = new StringReader(xmlString))
                {
                    totalValues = (PatternDRxTotalValue)Serializer.Deserialize(sr);
                    foreach (var patterns in totalValues.PatternCollection)
                    {
                        strDropBoxServer = patterns.ServerName;
                        foreach (string strQuery in GetQuery(patterns))
                        {
                            strqry = strqry + strQuery + Environment.NewLine;
                            iQueryCount++;
                            // The counter starts at 1 and rises once per statement, so a batch
                            // runs after every 100 statements, on the caller's open connection
                            // while the file is still being read.
                            if (iQueryCount > 100)
                            {
                                sqlComm.CommandText = strqry;
                                objErrorLogDropBox.LogFile(sqlComm.CommandText, "DropboxDB");
                                sqlComm.ExecuteNonQuery();
                                sqlComm.CommandText = string.Empty;
                                strqry = string.Empty;
                                iQueryCount = 1;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : GetQuery , Error :" + ex.Message, "DropboxDB");
                throw;
            }
            return strqry;

        }

        /// <summary>
        /// Builds an upsert for one scan record. If a row matches on folder, server, file id, path
        /// and name, that row is updated, unless an identical row with the same _when and
        /// Confidence already exists. Otherwise a new row is inserted. Both branches wrap their
        /// statement in an empty TRY/CATCH, so a failing record is skipped without failing the rest
        /// of the batch.
        /// </summary>
        private IEnumerable<string> GetQuery(PatternDRxCollection patterns)
        {
            // Placeholders: {0} last classify time, {1} server, {2} pattern list into
            // ClassificationType, {3} RLT into PropertyValue, {4} data owner, {5} insertion time,
            // {6} Confidence, {7} ProfileId, {8} last modification time into LastAccessTime, {9}
            // path, {10} name, {11} FileNameId, {12} folder, {13} ObjectType, {14}–{16} the
            // reserved columns.
            string str = " \r\n" +
            "if exists \r\n(\r\n" +
            " select ID from tblDropBoxSensitiveData \r\n where  (FolderName = N'{12}' \r\n" +
            "and ServerName = N'{1}'\r\n" +
            "and FileNameId = {11}  \r\n" +
            "and FilePath = N'{9}' \r\n" +
            "and FileName = N'{10}' \r\n " +
            ") \r\n" +
            ")\r\n" +
            "begin\r\n" +
            "\tif not exists \r\n" +
            "\t(\r\n" +
            "\t\tselect ID from tblDropBoxSensitiveData \r\n" +
            "\t\twhere  (FolderName = N'{12}' \r\n" +
            "\t\tand ServerName = N'{1}' and FileNameId = N'{11}' \r\n" +
            "\t\tand FilePath = N'{9}'\r\n" +
            "\t\tand FileName = N'{10}' and _when = '{0}' and Confidence = N'{6}') \r\n" +
            "\t) \r\n" +
            "\t\tbegin try\r\n" +
            "\t\t\tupdate tblDropBoxSensitiveData set  \r\n" +
            "\t\t\t\t\tClassificationType = N'{2}',FolderName = N'{12}',\r\n" +
            "\t\t\t\t\tServerName = N'{1}', FileNameId = {11}, \r\n" +
            "\t\t\t\t\tFilePath = N'{9}' , \r\n" +
            "\t\t\t\t\tFileName  =  N'{10}',PropertyValue = N'{3}',_when = '{0}',Confidence = N'{6}', ProfileId = {7} , \r\n" +
            "\t\t\t\t\tReservedInt1 = {14}, ReservedInt2 = {15}, ReservedStr1 = N'{16}'\r\n" +
            "\t\t\t\t\twhere  (FolderName = N'{12}' \r\n" +
            "\t\t\t\t\tand ServerName = N'{1}' and FileNameId = {11}\r\n" +
            "\t\t\t\t\tand FilePath = N'{9}' \r\n" +
            "\t\t\t\t\tand FileName  =  N'{10}')\r\n" +
            "\t\tend try\r\n" +
            "\tbegin catch\r\n" +
            "\tend catch\r\n" +
            "end\r\n" +
            "else\r\n" +
            "begin \r\n" +
            " begin try\r\n" +
            "\tInsert Into [tblDropBoxSensitiveData] \r\n" +
            "\t(_When,ServerName,ClassificationType,PropertyValue,DataOwner,InsertionTime,\r\n" +
            "\tConfidence,ProfileId,LastAccessTime,FilePath,FileName,FileNameId,\r\n" +
            "\tFolderName,ObjectType, ReservedInt1, ReservedInt2, ReservedStr1)\r\n" +
            "    Values ('{0}',N'{1}', N'{2}', N'{3}', N'{4}', \r\n" +
            "    '{5}', N'{6}',{7},'{8}',N'{9}',N'{10}',{11},N'{12}',\r\n" +
            "    N'{13}',{14},{15},N'{16}');\t\r\n" +
            " end try\r\n" +
            " begin catch\r\n" +
            " end catch\r\n" +
            "end\r\n";

            string strQuery = string.Empty;
            string patternNameList = string.Empty;
            DateTime dt = DateTime.Now;
            // Insertion time in yyyy-MM-dd HH:mm:ss form with zero-padded parts, so a minute value
            // of 7 is written as 07.
            string strParseDate = dt.Year.ToString() + '-' + dt.Month.ToString("00") + '-' + dt.Day.ToString("00") + ' '
                     + dt.Hour.ToString("00") + ':' + dt.Minute.ToString("00") + ':' + dt.Second.ToString("00");

            // Text values are embedded as N'...' literals with each single quote doubled, so it's
            // becomes it''s. Numeric placeholders go through SqlNumber and are written without
            // quotes. Confidence is always passed as an empty string and ObjectType always as
            // "file".
            strQuery = string.Format(str, Convert.ToString(patterns.LastClassifyTime).Replace("'", "''"), patterns.ServerName.Replace("'", "''"),
                                                            patterns.PatternNameList.Replace("'", "''"),
                                                            patterns.RLT.ToString().Replace("'", "''"), (patterns.DataOwner).ToString().Replace("'", "''"),
                                                            strParseDate.Replace("'", "''"), "", SqlNumber(patterns.ProfileId), patterns.LastModificationTime.ToString().Replace("'", "''"),
                                                            patterns.FilePath.ToString().Replace("'", "''"), patterns.FileName.ToString().Replace("'", "''"), SqlNumber(patterns.FileNameId), patterns.FolderName.Replace("'", "''"),
                                                            "file", SqlNumber(patterns.COUNT), SqlNumber(patterns.MVT), Convert.ToString(patterns.TemplateList).Replace("'", "''"));
            yield return strQuery;

            if (patternNameList.Length > 0)
            {
                if (patternNameList.EndsWith(","))
                {
                    patternNameList = patternNameList.Substring(0, patternNameList.Length - 1);
                }
                string FilePath = patterns.FilePath.ToString().Replace("'", "''");
                string sqlqry = "delete from tblDropBoxSensitiveData where FilePath = '" + FilePath + "' and ClassificationType not in (" + patternNameList + ")";
                yield return sqlqry;
            }
        }

        /// <summary>
        /// Renders a value as an invariant-culture numeric literal, or as NULL when it does not
        /// parse. NumberStyles.Number accepts a sign, thousands separators and a decimal point, so
        /// "1,234.50" becomes 1234.50, since decimal keeps its scale. Null, empty text or "abc"
        /// become NULL, because Convert.ToString turns null into an empty string, which fails to
        /// parse.
        /// </summary>
        private static string SqlNumber(object value)
        {
            decimal number;
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            if (decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out number))
            {
                return number.ToString(CultureInfo.InvariantCulture);
            }
            return "NULL";
        }
        #endregion

        #region STOP INSERTION OPERTION

        /// <summary>
        /// Restarts the worker whenever DoWork returns while the flag is still set and the run was
        /// not cancelled. After StopSQLInsertion the flag is false, so the worker stays stopped.
        /// </summary>
        private void _bgWorkerInsertToSql_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                if (!e.Cancelled && m_bIsThreadRunning)
                {
                    _bgWorkerInsertToSql.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("RunWorkerCompleted Catch : Error : " + ex.Message, "DropboxDB");
            }
        }

        /// <summary>
        /// Clears the flag, which the loop reads at its next check, and closes the startup
        /// connection. It returns without waiting, so a pass already in progress finishes its
        /// current file or copy first.
        /// </summary>
        public void StopSQLInsertion()
        {
            try
            {
                m_bIsThreadRunning = false;
                CloseSQLConnection(m_ObjSqlConnection);
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : StopSQLInsertion , Error :" + ex.Message, "DropboxDB");
            }
        }

        /// <summary>
        /// Closes and disposes the given connection. It returns true even when an error was caught
        /// and logged.
        /// </summary>
        private bool CloseSQLConnection(SqlConnection ObjSqlConnection)
        {
            bool bIsClosed = true;
            try
            {
                ObjSqlConnection.Close();
                ObjSqlConnection.Dispose();
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : CloseSQLConnection , Error :" + ex.Message, "DropboxDB");
            }
            return bIsClosed;
        }

        #endregion

        /// <summary>
        /// Reports a change whenever dbinfo.dat's last write time differs from the one stored by
        /// the last ReadDBInfo, whether newer or older. An exception is logged and counts as no
        /// change.
        /// </summary>
        private bool bIsFileUpdate()
        {
            bool bIsUpdated = false;
            try
            {
                FileInfo fInfo = new FileInfo(m_DllFolderPath + "\\dbinfo.dat");
                if (m_FileLastUpdateTime != fInfo.LastWriteTime)
                {
                    bIsUpdated = true;
                }
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : bIsFileUpdate , Error :" + ex.Message, "DropboxDB");
            }

            return bIsUpdated;
        }

        /// <summary>
        /// Makes sure tblDropBoxSensitiveData, tblDropBoxErrorInfo and DropBoxServerDetails exist
        /// in the configured database, then refreshes both table flags. Each CREATE runs in its own
        /// try with an empty catch, so one failed statement does not stop the next. The IF NOT
        /// EXISTS guards leave existing tables untouched on repeat calls, such as after a database
        /// rename. The connection names the database, so that database must already exist.
        /// </summary>
        void CreateDestinationDB()
        {

            try
            {
                // Settings are read here only when none have been loaded yet.
                if (m_DBInfo == null || m_DBInfo.ServerName == null)
                {
                    ReadDBInfo();
                }
                if (m_DBInfo != null)
                {
                    //Create Database
                    SqlConnectionStringBuilder sqlConnectionStringBuilder = new SqlConnectionStringBuilder();
                    sqlConnectionStringBuilder.DataSource = m_DBInfo.ServerName;
                    sqlConnectionStringBuilder.InitialCatalog = m_DBInfo.DatabaseName;
                    sqlConnectionStringBuilder.IntegratedSecurity = m_DBInfo.WindowsAuthentication;
                    sqlConnectionStringBuilder.UserID = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.UserName;
                    sqlConnectionStringBuilder.Password = m_DBInfo.WindowsAuthentication ? string.Empty : m_DBInfo.Password;
                    string builtConnectionString = sqlConnectionStringBuilder.ConnectionString;
                    //For Making Changes in Connection String
                    string Replacestr = "Integrated Security=True";
                    if (m_DBInfo.WindowsAuthentication)
                    {
                        builtConnectionString = builtConnectionString.Replace(Replacestr, "Integrated Security=SSPI");
                    }
                    builtConnectionString = builtConnectionString.TrimEnd(';') + ";Connection TimeOut=300";
                    using (SqlConnection myConnection = new SqlConnection(builtConnectionString))
                    {
                        SqlCommand mySqlCommand = new SqlCommand();
                        mySqlCommand.Connection = myConnection;
                        mySqlCommand.CommandTimeout = 180;
                        // A newly constructed connection is always closed, so the table creation
                        // block runs on every call.
                        if (myConnection.State != ConnectionState.Open)
                        {
                            myConnection.Open();
                            #region For Creation Of Table

                            string TableName = "tblDropBoxSensitiveData";
                            try
                            {
                                // A sysobjects row with uid = 1 is an object owned by dbo. The
                                // table gets an identity Id primary key with IGNORE_DUP_KEY on,
                                // plus non-clustered indexes on FileNameId, ClassificationType and
                                // the site, web and list columns.
                                string sqlCreateTableQry = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + TableName + "' AND uid = 1 ) \r\n" +
                                "BEGIN \r\n" +
                                "CREATE TABLE [dbo].[" + TableName + "] ([Id] [int] IDENTITY(1,1) NOT NULL, \r\n" +
                                " [_When][datetime] NULL,     [ServerName]  [nvarchar](256) NULL,      [ClassificationType]  [nvarchar](256) NULL,    [PropertyValue]  [nvarchar](2048) NULL,    [DataOwner] [nvarchar](256) NULL,    [InsertionTime]  [datetime] NULL,     [Confidence]  [nvarchar](50) NULL,    [ProfileId] [int] NULL, \r\n" +
                                " [LastAccessTime]  [datetime] NULL,     [FilePath]  [nvarchar](2048) NULL,    [FileName]  [nvarchar](256) NULL,    [FileNameId] [int] NULL,    [FolderName] [nvarchar](256) NULL, \r\n" +
                                " [SiteCollectionURL]  [nvarchar](256) NULL,    [WebURL] nvarchar(1024) NULL ,   [ListName] nvarchar(256) NULL ,   [ObjectType] nvarchar(256) NULL ,   [ObjectName] nvarchar(256) NULL ,   [ReservedStr1] nvarchar(2048) NULL ,   [ReservedStr2] nvarchar(max) NULL ,   [ReservedInt1] int NULL ,   [ReservedInt2] int NULL ,   [ReservedDateTime] datetime NULL , CONSTRAINT [PK_" + TableName + "] PRIMARY KEY CLUSTERED \r\n" +
                                "( \r\n" +
                                "[Id] ASC \r\n" +
                                ") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = ON, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) \r\n" +
                                ") \r\n" +
                                "CREATE NONCLUSTERED INDEX IX_tblDropBoxSensitiveData_FileNameId ON tblDropBoxSensitiveData ([FileNameId]) \r\n" +
                                "CREATE NONCLUSTERED INDEX IX_tblDropBoxSensitiveData_ClassificationType ON tblDropBoxSensitiveData ([ClassificationType]) \r\n" +
                                "CREATE NONCLUSTERED INDEX IX_tblDropBoxSensitiveData_SiteCollection ON tblDropBoxSensitiveData ([SiteCollectionURL]) \r\n" +
                                "CREATE NONCLUSTERED INDEX IX_tblDropBoxSensitiveData_WebURL ON tblDropBoxSensitiveData ([WebURL]) \r\n" +
                                "CREATE NONCLUSTERED INDEX IX_tblDropBoxSensitiveData_ListName ON tblDropBoxSensitiveData ([ListName]) \r\n" +
                                "END \r\n\r\n";
                                mySqlCommand.CommandText = sqlCreateTableQry;
                                mySqlCommand.ExecuteNonQuery();
                            }
                            catch (Exception)
                            {
                            }

                            TableName = "tblDropBoxErrorInfo";

                            try
                            {
                                // The first 16 columns line up by position with
                                // m_ODFailedDataTable for the bulk copy; the trailing FolderName
                                // and reserved columns receive NULL.
                                string sqlCreateTableQryforErrorInfoTable = "IF NOT EXISTS( SELECT [id] FROM dbo.sysobjects WHERE name = N'" + TableName + "' AND uid = 1 ) \r\n" +
                                "BEGIN \r\n" +
                                "CREATE TABLE [" + TableName + "] ([Id] [int] IDENTITY(1,1) NOT NULL, \r\n" +
                                "[ProfileId] [int] NULL, \r\n" +
                                "[ServerName]  [nvarchar](256) NULL, " +
                                "    [ClassifierType] [nvarchar](50) NULL, \r\n" +
                                "[AgentServer] [nvarchar](256) NULL, \r\n" +
                                "[FileName] [nvarchar](256) NULL, \r\n" +
                                "[FolderPath] [nvarchar](2048) NULL, \r\n" +
                                "[FilePath] [nvarchar](2048) NULL, \r\n" +
                                "[FileNameId] [int] NULL, \r\n" +
                                "[SiteCollectionURL]  [nvarchar](256) NULL, " +
                                "  [WebURL]  [nvarchar](1024) NULL, " +
                                "  [ListName]  [nvarchar](256) NULL, " +
                                "  [ObjectType]  [nvarchar](256) NULL, " +
                                "  [ErrorMessage] [nvarchar](4000) NULL, \r\n" +
                                "[ErrorTime] [datetime] NULL, \r\n" +
                                "[Criticality] [nvarchar](50) NULL, \r\n" +
                                "[FolderName] [nvarchar](256) NULL, \r\n" +
                                "[ReservedInt1] [int] NULL, \r\n" +
                                "[ReservedInt2] [int] NULL, \r\n" +
                                "[ReservedStr1] [nvarchar](2048) NULL, \r\n" +
                                "[ReservedStr2] [nvarchar](max) NULL, \r\n" +
                                "[ReservedDateTime] datetime NULL , CONSTRAINT [PK_" + TableName + "] PRIMARY KEY CLUSTERED \r\n" +
                                "( \r\n" +
                                "[Id] ASC \r\n" +
                                ") WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = ON, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) \r\n" +
                                ") \r\n" +
                                "CREATE NONCLUSTERED INDEX IX_tblDropBoxErrorInfo_FileNameId ON tblDropBoxErrorInfo ([FileNameId])" +
                                "CREATE NONCLUSTERED INDEX IX_tblDropBoxErrorInfo_SiteCollection ON tblDropBoxErrorInfo ([SiteCollectionURL]) \r\n" +
                                "CREATE NONCLUSTERED INDEX IX_tblDropBoxErrorInfo_WebURL ON tblDropBoxErrorInfo ([WebURL]) \r\n" +
                                "CREATE NONCLUSTERED INDEX IX_tblDropBoxErrorInfo_ListName ON tblDropBoxErrorInfo ([ListName])" +
                                "END \r\n\r\n";
                                mySqlCommand.CommandText = sqlCreateTableQryforErrorInfoTable;
                                mySqlCommand.ExecuteNonQuery();
                            }
                            catch (Exception)
                            {
                            }

                            try
                            {
                                TableName = "DropBoxServerDetails";

                                // DropBoxServer is the primary key, which keeps server names
                                // unique in addition to the IF NOT EXISTS check in
                                // InsertSuccessDBxDataToSQL.
                                string sqlCreateTableQryforExcludedList = " IF  NOT EXISTS (SELECT * FROM sys.tables WHERE name = N'" + TableName + "') " +
                                                                     "  begin CREATE TABLE [dbo].[" + TableName + "](" +
                                                                     "   [DropBoxServer] [nvarchar](1024) NOT NULL," +
                                                                     "  CONSTRAINT [PK_" + TableName + "] PRIMARY KEY CLUSTERED ( " +
                                                                     "[DropBoxServer] ASC " +
                                                                     ") WITH   " +
                                                                     "(PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) " +
                                                                     "  ON [PRIMARY]" +
                                                                     ") ON [PRIMARY] End";
                                mySqlCommand.CommandText = sqlCreateTableQryforExcludedList;
                                mySqlCommand.ExecuteNonQuery();
                            }
                            catch (Exception)
                            {
                            }
                            #endregion

                        }

                        //Check Source Table and Create if does not exit.
                        m_bIsODSuccessTableExist = CheckTableExistance(myConnection, "tblDropBoxSensitiveData");
                        m_bIsODFailedTableExist = CheckTableExistance(myConnection, "tblDropBoxErrorInfo");
                    }
                }
            }
            catch (Exception ex)
            {
                objErrorLogDropBox.LogFile("Function Name : CreateDestinationDB , Error :" + ex.Message, "DropboxDB");
            }
        }

    }
}
