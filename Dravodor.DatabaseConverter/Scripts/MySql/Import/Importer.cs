/*
 * Loads the text files written by the exporter into a MySQL database. CreateDataBase checks that
 * the server is reachable and creates the database when the server reports it unknown.
 * CreateTables and DropTables build or empty the schema before any upload. Most tables are loaded
 * with LOAD DATA LOCAL INFILE while foreign key checks are off, which is why the constructor makes
 * sure local infile is allowed in the connection string. The BLOB, STREAM and OBJECTS2 files are
 * read line by line into batches of parameterized INSERT statements, and blob rows read their
 * bytes from the .bin files named in each line. Each Upload method returns early when the wizard
 * is cancelled, and the line-by-line loads report progress every 1000 rows.
 */
#region Using Directives

using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.MySQL.Schema;
using Dravodor.FUIS.ActionProgress;
using MySql.Data.MySqlClient;
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Dravodor.TemplateLibrary;

#endregion

namespace Dravodor.DatabaseConverter.Scripts.MySql.Import
{
   /// <summary>
   /// Implementation of import abstraction for MySQL
   /// </summary>
   internal class Importer : Disposable, IImporter
   {
      /// <summary>
      /// Блок, по достижении которого происходит оповещение о запущенном импорте
      /// </summary>
      private const int BLOCK_SIZE_FOR_LOGGING = 1000;
      /// <summary>
      /// After the constructor this always contains AllowLoadLocalInfile. UploadACL adds Allow User
      /// Variables only for its own connection.
      /// </summary>
      private string _ConnectionString;

      /// <summary>
      /// Forward-slash form, e.g. C:\tmp becomes C:/tmp; used inside LOAD DATA statements and for
      /// the OBJECTS2 file.
      /// </summary>
      private string _TempPath; // Path for temp files
      /// <summary>
      /// Unchanged form, used to open the BLOB and STREAM files and the .bin files they name.
      /// </summary>
      private string _TempPathSharp; // Path for temp files (Sharp style)

      /// <summary>
      /// Log
      /// </summary>
      private ILogger _Log;
      /// <summary>
      /// Progress
      /// </summary>
      private INotificatable _Progress;

      private MainForm _WizardForm;

      /// <summary>
      /// Only the OBJECTS2 load uses this. A batch is executed once its SQL text reaches 32768
      /// characters.
      /// </summary>
      private int _MaxQueryLength = 32768;
      private string _Separator = ",";

      public Importer(string connectionString, string tempPath, ILogger log, INotificatable progress, MainForm wizardForm)
      {
         // This only checks that the option name appears, not its value. When it is absent the
         // option is appended after a semicolon, which also makes the string non-empty for the
         // last-character check in UploadACL.
         if (!connectionString.Contains("AllowLoadLocalInfile"))
         {
            connectionString += ";AllowLoadLocalInfile=true";
         }


         _ConnectionString = connectionString;

         _TempPathSharp = tempPath;
         _TempPath = tempPath.Replace("\\", "/");

         _Log = log ?? throw new ArgumentNullException("log");
         _Progress = progress ?? throw new ArgumentNullException("progress");
         _WizardForm = wizardForm ?? throw new ArgumentNullException("wizardForm");
      }

      protected override void Dispose(bool disposing)
      {
         base.Dispose(disposing);
      }

      public void CreateDataBase()
      {
         // This connection is never opened; it only supplies the database name read from the
         // connection string.
         var simplified = new MySqlConnection(_ConnectionString);
         var db = new MySqlConnection(_ConnectionString);
         try
         {
            // Пытаемся докричаться до сервера
            int attempt = 3;
            // The server gets three tries. For example, with attempt at 3 the first failure sleeps
            // and leaves 2, the second leaves 1, and the third reaches 0 and rethrows.
            while (true)
               try
               {
                  db.Open(); // для логин пароль
                  break;
               }
               catch (MySqlException mySqlExc)
               {
                  // An unknown database is not a network problem, so it skips the retries and goes
                  // straight to the outer catch, which creates the database.
                  if (mySqlExc.Number == (int)MySqlErrorCode.UnknownDatabase) throw;

                  // The logging block constant doubles as a 1000 ms pause between attempts.
                  System.Threading.Thread.Sleep(BLOCK_SIZE_FOR_LOGGING);
                     
                  attempt--;
                  if (attempt <= 0)
                     throw;
               }
               catch (Exception)
               {
                  System.Threading.Thread.Sleep(BLOCK_SIZE_FOR_LOGGING);

                  attempt--;
                  if (attempt <= 0)
                     throw;
               }
         }
         catch (MySqlException mySqlException)
         {
            // Any other MySQL error that outlasts the retries is wrapped in ApplicationException.
            // Non-MySQL exceptions leave unwrapped after their three tries.
            if (mySqlException.Number != (int)MySqlErrorCode.UnknownDatabase)
               throw new ApplicationException(Resource.FailedConnectToMySQL, mySqlException);

            // симплифицированное подключение
            var dataBaseName = simplified.Database;
            // The database is cleared so this connection reaches the server without selecting the
            // database that does not exist yet.
            var builder = new MySqlConnectionStringBuilder(_ConnectionString) { Database = string.Empty };
            using (var connection = new MySqlConnection(builder.ConnectionString))
            {
               connection.Open();

               using (var cmd = connection.CreateCommand())
               {
                  // Backticks in the name are doubled so it stays one quoted identifier, e.g. a`b
                  // becomes `a``b`.
                  cmd.CommandText = string.Format("CREATE DATABASE `{0}` DEFAULT CHARACTER SET utf8 DEFAULT COLLATE utf8_unicode_ci;", dataBaseName.Replace("`", "``"));
                  cmd.ExecuteNonQuery();
               }
            }
            // подключение с указанием базы
            db.Open();
         }
         finally
         {
            // The check only needs the connection to open; both are closed here.
            db.Dispose();
            simplified.Dispose();
         }
      }

      public void CreateTables()
      {
         _Log.Log(Resource.CreatingTablesText);

         using (var m = new Management(_ConnectionString))
         {
            m.Create.All();
            m.CreateOrUpdateIndexes();
         }

         _Log.Log(Resource.CreatingTablesDone);
      }

      private string LoadResource(string file)
      {
         if (string.IsNullOrEmpty(file)) return null;

         using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(file))
         {
            if (stream == null) return null;

            using (TextReader sr = new StreamReader(stream))
            {
               return sr.ReadToEnd();
            }
         }
      }

      public void DropTables()
      {
         // The script is an embedded resource; an empty script means there is nothing to clear,
         // and the method then returns without logging.
         string scriptText = LoadResource("Dravodor.DatabaseConverter.Scripts.MySql.Import.TruncateTables.sql");

         if (scriptText.Length == 0)
         {
            return;
         }

         _Log.Log(Resource.ClearingTablesText);

         using (System.Data.Common.DbConnection connection = new MySqlConnection(_ConnectionString))
         {
            connection.Open();
            System.Data.Common.DbTransaction transaction = null;
            try
            {
               // The whole truncate script runs in one transaction. If execution throws, Commit is
               // skipped and the transaction is disposed uncommitted.
               transaction = connection.BeginTransaction();

               using (var sql = new MySqlCommand(scriptText, ((MySqlConnection)connection), (MySqlTransaction)transaction))
               {
                  sql.ExecuteNonQuery();
               }
               transaction.Commit();
            }
            finally
            {
               if (transaction != null)
               {
                  transaction.Dispose();
                  transaction = null;
               }
            }
         }

         _Log.Log(Resource.ClearingTablesDone);
      }

      /// <summary>
      /// Loads ACL.txt, whose lines hold an object id and a hex value. The hex is read into a user
      /// variable and decoded with unhex into the VALUE column.
      /// </summary>
      public void UploadACL()
      {
         if (_WizardForm != null)
         {
            if (_WizardForm.Cancelled)
            {
               return;
            }
         }

         string message = string.Format(Resource.ImportTableText, "ACL");
         _Log.Log(message);
         _Progress.Description = message;

         string connString = string.Empty;
         // Appending after a trailing semicolon avoids ";;", e.g. "...=true" becomes "...=true;
         // Allow User Variables=True;". The connection string is never empty here because the
         // constructor appends to it.
         var length = this._ConnectionString.Length - 1;
         if (this._ConnectionString[length] == ';')
         {
            connString = this._ConnectionString + " Allow User Variables=True;";
         }
         else
         {
            connString = this._ConnectionString + "; Allow User Variables=True;";
         }

         using (MySqlConnection connection = new MySqlConnection(connString))
         {
            connection.Open();

            StringBuilder sqlInsert = new StringBuilder();
            sqlInsert.Append("SET FOREIGN_KEY_CHECKS = 0;");
            sqlInsert.AppendLine();
            // Single quotes in the path are doubled so it stays inside the SQL string literal.
            sqlInsert.AppendFormat("LOAD DATA LOCAL INFILE '{0}' INTO TABLE ACL FIELDS TERMINATED BY ',' OPTIONALLY ENCLOSED BY '\"' LINES TERMINATED BY '\\r\\n'", (_TempPath + "/ACL.txt").Replace("'", "''"));
            sqlInsert.AppendLine();
            sqlInsert.Append("(OBJECTS_ID, @value) set `VALUE` = unhex(@value);");
            sqlInsert.AppendLine();
            sqlInsert.Append("commit;");
            sqlInsert.AppendLine();
            sqlInsert.Append("SET FOREIGN_KEY_CHECKS = 1;");
            sqlInsert.AppendLine();

            _ExecuteQuery(connection, ref sqlInsert);
         }
      }

      /// <summary>
      /// Converts each pair of hex digits into one byte by taking only the even indices, e.g.
      /// "0AFF" gives {0x0A, 0xFF}.
      /// </summary>
      private byte[] StringToByteArray(string hex)
      {
         return Enumerable.Range(0, hex.Length)
                          .Where(x => x % 2 == 0)
                          .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
                          .ToArray();
      }

      /// <summary>
      /// Reads BLOB.txt lines of the form id,objectId,tag,userId,path and inserts one row per line.
      /// The bytes come from the .bin file at the relative path.
      /// </summary>
      public void UploadBLOB()
      {
         if (_WizardForm != null)
         {
            if (_WizardForm.Cancelled)
            {
               return;
            }
         }

         var filePath = Path.Combine(_TempPathSharp, "BLOB.txt");
         // The whole file is read once up front only to get the total shown in the progress
         // messages.
         int filelinesCount = _GetFileLinesCount(filePath);
         const string tableNameShort = "BLOB_DATA";
         int resultRecordsCount = 0;
         int blockLoggingCounter = 0;

         using (var connection = new MySqlConnection(_ConnectionString))
         {
            connection.Open();

            using (var sr = new StreamReader(filePath))
            {
               string sqlHeader = "INSERT INTO BLOB_DATA (ID, OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE) VALUES(@id{0}, @object{0}, @tag{0}, @user{0}, @p{0});";
               StringBuilder sqlInsert = new StringBuilder();
               // The index is never reset, so parameter names stay unique even across batches,
               // e.g. the second batch starts at @id4.
               int parameterIndex = 0;

               MySqlCommand cmd = connection.CreateCommand();
               // Seconds; every replacement command gets the same value.
               cmd.CommandTimeout = 30000;
               try
               {
                  while (true)
                  {
                     if (_WizardForm != null)
                     {
                        if (_WizardForm.Cancelled)
                        {
                           break;
                        }
                     }

                     string line = sr.ReadLine();
                     // The first empty line ends the load, even if more lines follow it.
                     if (string.IsNullOrEmpty(line))
                     {
                        break;
                     }

                     // Разбиваем на поля
                     string[] fields = line.Split(new string[] { _Separator }, StringSplitOptions.None);

                     // Заполняем SQL
                     sqlInsert.AppendFormat(sqlHeader, parameterIndex);
                     cmd.Parameters.AddWithValue(string.Format("@id{0}", parameterIndex), fields[0]);
                     cmd.Parameters.AddWithValue(string.Format("@object{0}", parameterIndex), fields[1]);
                     cmd.Parameters.AddWithValue(string.Format("@tag{0}", parameterIndex), fields[2]);
                     cmd.Parameters.AddWithValue(string.Format("@user{0}", parameterIndex), fields[3]);

                     // Undoes the exporter's backslash doubling, then resolves the path against
                     // the temp directory.
                     byte[] file = File.ReadAllBytes(Path.Combine(_TempPathSharp, fields[4].Replace("\\\\", "\\")));

                     // The parameter is typed LongBlob and sized to the file, so the bytes are
                     // sent as binary rather than as text.
                     MySqlParameter fileParm = new MySqlParameter(string.Format("@p{0}", parameterIndex), MySqlDbType.LongBlob, file.Length);
                     fileParm.Direction = System.Data.ParameterDirection.Input;
                     fileParm.Value = file;
                     cmd.Parameters.Add(fileParm);
                     parameterIndex++;

                     sqlInsert.AppendLine();
                     resultRecordsCount++;
                     blockLoggingCounter++;

                     // Оповещаем о прогрессе
                     if (blockLoggingCounter == BLOCK_SIZE_FOR_LOGGING)
                     {
                        blockLoggingCounter = 0;

                        string message = string.Format(Resource.ImportTableWithCount, tableNameShort, resultRecordsCount, filelinesCount);
                        _Log.Log(message);
                        _Progress.Description = message;
                     }

                     // Выполняем блоками, т.к. для BLOB'а может получиться очень длинный запрос
                     if (parameterIndex % 4 == 0)
                     {
                        _ExecuteQuery(cmd, ref sqlInsert);

                        // A new command is needed because the old one still holds the parameters
                        // of rows already inserted.
                        cmd.Dispose();
                        cmd = connection.CreateCommand();
                        cmd.CommandTimeout = 30000;
                     }

                  }

                  // Если входной файл пуст, сформированный SQL тоже будет пуст
                  if (sqlInsert.Length != 0)
                  {
                     _ExecuteQuery(cmd, ref sqlInsert);
                  }
               }
               finally
               {
                  cmd.Dispose();
               }
            }
         }
      }

      public void UploadBOOL()
      {
         _UploadTable("BOOL");
      }

      public void UploadCURRENCY()
      {
         _UploadTable("CURRENCY");
      }

      public void UploadDOUBLE()
      {
         _UploadTable("DOUBLE");
      }

      public void UploadFILETIME()
      {
         _UploadTable("FILETIME");
      }

      public void UploadFLOAT()
      {
         _UploadTable("FLOAT");
      }

      public void UploadINT()
      {
         _UploadTable("INT");
      }

      public void UploadINT64()
      {
         _UploadTable("INT64");
      }

      public void UploadObjects()
      {
         if (_WizardForm != null)
         {
            if (_WizardForm.Cancelled)
            {
               return;
            }
         }

         string tableNameShort = "OBJECTS";
         string message = string.Format(Resource.ImportTableText, tableNameShort);
         _Log.Log(message);
         _Progress.Description = message;

         // Если существует дополнительный файл, то импортим с помощью него
         var filePath = Path.Combine(_TempPath, "OBJECTS2.txt");
         if (File.Exists(filePath))
         {
            int filelinesCount = _GetFileLinesCount(filePath);
            int resultRecordsCount = 0;
            int blockLoggingCounter = 0;

            using (MySqlConnection connection = new MySqlConnection(_ConnectionString))
            {
               connection.Open();
               // The root object's ID 0 is kept as given instead of being taken as "next value".
               using (var mode = new MySqlCommand("SET SESSION sql_mode = CONCAT(@@sql_mode, ',NO_AUTO_VALUE_ON_ZERO')", connection))
               {
                  mode.ExecuteNonQuery();
               }

               using (var sr = new StreamReader(filePath))
               {
                  string sqlHeader = "INSERT INTO OBJECTS (ID, OID, CATEGORY_ID, PARENT_ID, OWNER_ID) VALUES(@id{0}, @oid{0}, @category{0}, @parent{0}, @owner{0});";
                  StringBuilder sqlInsert = new StringBuilder();
                  int parameterIndex = 0;

                  MySqlCommand cmd = connection.CreateCommand();
                  try
                  {
                     while (true)
                     {
                        if (_WizardForm != null)
                        {
                           if (_WizardForm.Cancelled)
                           {
                              break;
                           }
                        }

                        string line = sr.ReadLine();
                        if (string.IsNullOrEmpty(line))
                        {
                           break;
                        }

                        // Разбиваем на поля
                        string[] fields = line.Split(new string[] { _Separator }, StringSplitOptions.None);

                        // Пустые значения должны вставиться как NULL
                        object categoryId = string.IsNullOrEmpty(fields[2]) ? (object)DBNull.Value : fields[2];
                        object parentId = string.IsNullOrEmpty(fields[3]) ? (object)DBNull.Value : fields[3];
                        object ownerId = string.IsNullOrEmpty(fields[4]) ? (object)DBNull.Value : fields[4];

                        // Заполняем SQL
                        sqlInsert.AppendFormat(sqlHeader, parameterIndex);
                        cmd.Parameters.AddWithValue(string.Format("@id{0}", parameterIndex), fields[0]);
                        // Quotes are trimmed from both ends of the OID, since that field is not
                        // sent through LOAD DATA's unquoting.
                        cmd.Parameters.AddWithValue(string.Format("@oid{0}", parameterIndex), fields[1].Trim(new char[] { '\"' }));
                        cmd.Parameters.AddWithValue(string.Format("@category{0}", parameterIndex), categoryId);
                        cmd.Parameters.AddWithValue(string.Format("@parent{0}", parameterIndex), parentId);
                        cmd.Parameters.AddWithValue(string.Format("@owner{0}", parameterIndex), ownerId);
                        parameterIndex++;

                        sqlInsert.AppendLine();

                        // Unlike the blob loads, this batch is limited by the length of the SQL
                        // text, not by a row count.
                        if (sqlInsert.Length >= _MaxQueryLength)
                        {
                           _ExecuteQuery(cmd, ref sqlInsert);

                           cmd.Dispose();
                           cmd = connection.CreateCommand();
                        }

                        resultRecordsCount++;
                        blockLoggingCounter++;

                        // Оповещаем о прогрессе
                        if (blockLoggingCounter == BLOCK_SIZE_FOR_LOGGING)
                        {
                           blockLoggingCounter = 0;

                           message = string.Format(Resource.ImportTableWithCount, tableNameShort, resultRecordsCount, filelinesCount);
                           _Log.Log(message);
                           _Progress.Description = message;
                        }
                     }

                     // Если входной файл пуст, сформированный SQL тоже будет пуст
                     if (sqlInsert.Length != 0)
                     {
                        _ExecuteQuery(cmd, ref sqlInsert);
                     }
                  }
                  finally
                  {
                     cmd.Dispose();
                  }
               }
            }
         }
         else
         {
            // Обычная пересылка
            using (MySqlConnection connection = new MySqlConnection(_ConnectionString))
            {
               connection.Open();

               StringBuilder sqlInsert = new StringBuilder();
               //Устранение ошибки импорта объектов из-за внешнего ключа в MySQL
               sqlInsert.Append("SET FOREIGN_KEY_CHECKS = 0;");
               sqlInsert.AppendLine();
               // IGNORE 1 LINES skips the first line of OBJECTS.txt. The next two statements make
               // sure a row with the all-F OID exists and then set its ID to 0. INSERT IGNORE
               // turns errors such as a duplicate key into warnings, so an existing row is left as
               // it is.
               sqlInsert.AppendFormat("LOAD DATA LOCAL INFILE '{0}' INTO TABLE OBJECTS FIELDS TERMINATED BY ',' OPTIONALLY ENCLOSED BY '\"' LINES TERMINATED BY '\\r\\n' IGNORE 1 LINES;", (_TempPath + "/OBJECTS.txt").Replace("'", "''"));
               sqlInsert.AppendLine();
               sqlInsert.Append("INSERT IGNORE INTO OBJECTS(OID) values('FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF');");
               sqlInsert.AppendLine();
               sqlInsert.Append("UPDATE OBJECTS SET ID = 0 WHERE OID = 'FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF';");
               sqlInsert.AppendLine();
               sqlInsert.Append("commit;");
               sqlInsert.AppendLine();
               sqlInsert.Append("SET FOREIGN_KEY_CHECKS = 1;");
               sqlInsert.AppendLine();
               _ExecuteQuery(connection, ref sqlInsert);
            }
         }
      }

      public void UploadRELATION()
      {
         if (_WizardForm != null)
         {
            if (_WizardForm.Cancelled)
            {
               return;
            }
         }

         string message = string.Format(Resource.ImportTableText, "RELATION_DATA");
         _Log.Log(message);
         _Progress.Description = message;

         using (MySqlConnection connection = new MySqlConnection(_ConnectionString))
         {
            connection.Open();

            StringBuilder sqlInsert = new StringBuilder();
            sqlInsert.Append("SET FOREIGN_KEY_CHECKS = 0;");
            sqlInsert.AppendLine();
            // Here the C# escapes put real CR and LF characters into the SQL literal. MySQL reads
            // them as the same CR LF terminator that the '\\r\\n' form in the other loads gives.
            sqlInsert.AppendFormat("LOAD DATA LOCAL INFILE '{0}' INTO TABLE RELATION_DATA FIELDS TERMINATED BY ',' OPTIONALLY ENCLOSED BY '\"' LINES TERMINATED BY '\r\n';", (_TempPath + "/RELATION.txt").Replace("'", "''"));
            sqlInsert.AppendLine();
            sqlInsert.Append("commit;");
            sqlInsert.AppendLine();
            sqlInsert.Append("SET FOREIGN_KEY_CHECKS = 1;");
            sqlInsert.AppendLine();
            _ExecuteQuery(connection, ref sqlInsert);
         }
      }

      public void UploadSHORT()
      {
         _UploadTable("SHORT");
      }

      public void UploadSTRING()
      {
         if (_WizardForm != null)
         {
            if (_WizardForm.Cancelled)
            {
               return;
            }
         }

         string message = string.Format(Resource.ImportTableText, "STRING_DATA");
         _Log.Log(message);
         _Progress.Description = message;

         using (MySqlConnection connection = new MySqlConnection(_ConnectionString))
         {
            connection.Open();

            StringBuilder sqlInsert = new StringBuilder();
            sqlInsert.Append("SET FOREIGN_KEY_CHECKS = 0;");
            sqlInsert.AppendLine();
            // The file is read as utf8mb4, so characters outside the basic multilingual plane load
            // intact.
            sqlInsert.AppendFormat("LOAD DATA LOCAL INFILE '{0}' INTO TABLE STRING_DATA CHARACTER SET utf8mb4 FIELDS TERMINATED BY ',' OPTIONALLY ENCLOSED BY '\"' LINES TERMINATED BY '\\r\\n';", (_TempPath + "/STRING.txt").Replace("'", "''"));
            sqlInsert.AppendLine();
            sqlInsert.Append("commit;");
            sqlInsert.AppendLine();
            sqlInsert.Append("SET FOREIGN_KEY_CHECKS = 1;");
            sqlInsert.AppendLine();
            _ExecuteQuery(connection, ref sqlInsert);
         }
      }

      /// <summary>
      /// Kept so the importer interface is complete; MySQL needs no sequence step here.
      /// </summary>
      public void FixSequences()
      {
         // Does nothing
      }

      /// <summary>
      /// Загрузка в табличку
      /// </summary>
      /// <param name="tableName"></param>
      private void _UploadTable(string tableName)
      {
         if (_WizardForm != null)
         {
            if (_WizardForm.Cancelled)
            {
               return;
            }
         }

         string message = string.Format(Resource.ImportTableText, tableName);
         _Log.Log(message);
         _Progress.Description = message;


         using (MySqlConnection connection = new MySqlConnection(_ConnectionString))
         {
            connection.Open();

            StringBuilder sqlInsert = new StringBuilder();
            sqlInsert.Append("SET FOREIGN_KEY_CHECKS = 0;");
            sqlInsert.AppendLine();
            // The path is double-quoted and its quotes are not escaped. The target table is the
            // name plus _DATA, e.g. "INT" loads INT.txt into INT_DATA.
            sqlInsert.AppendFormat("LOAD DATA LOCAL INFILE \"{0}\" INTO TABLE {1}_DATA FIELDS TERMINATED BY ',' OPTIONALLY ENCLOSED BY '\"' LINES TERMINATED BY '\r\n';", _TempPath + string.Format("/{0}.txt", tableName), tableName);
            sqlInsert.AppendLine();
            sqlInsert.Append("commit;");
            sqlInsert.Append("SET FOREIGN_KEY_CHECKS = 1;");
            sqlInsert.AppendLine();
            _ExecuteQuery(connection, ref sqlInsert);
         }
      }

      private void _ExecuteQuery(MySqlConnection conn, ref StringBuilder query)
      {
         // The text is copied and the caller's builder is cleared, so the same builder can collect
         // the next script. The command is disposed after the run.
         var sqlQuery = new StringBuilder(query.ToString());
         query.Length = 0;

         using (MySqlCommand cmd = conn.CreateCommand())
         {
            _ExecuteQuery(cmd, ref sqlQuery);
         }
      }

      /// <summary>
      /// Выполняет запрос
      /// </summary>
      /// <param name="query">Запрос</param>
      private void _ExecuteQuery(MySqlCommand cmd, ref StringBuilder query)
      {
         // The builder is emptied, but parameters stay on the command, so batch callers replace
         // the command after each run.
         string sqlQuery = query.ToString();
         query.Length = 0;

         try
         {
            cmd.CommandText = sqlQuery;
            // Seconds; this overrides any timeout set on the command before.
            cmd.CommandTimeout = 30000;
            cmd.ExecuteNonQuery();
         }
         catch (Exception)
         {
            throw;
         }
      }

      /// <summary>
      /// Like UploadBLOB, but the file is optional and the ID column is left out of the insert. The
      /// first field of each line is read but not used.
      /// </summary>
      public void UploadSTREAM()
      {
         if (_WizardForm != null)
         {
            if (_WizardForm.Cancelled)
            {
               return;
            }
         }

         var filePath = Path.Combine(_TempPathSharp, "STREAM.txt");
         // A missing STREAM.txt means there is nothing to load, and the method returns without
         // logging.
         if (!File.Exists(filePath))
         {
            // Возможно, данная база не содержит STREAM
            return;
         }

         int filelinesCount = _GetFileLinesCount(filePath);
         const string tableNameShort = "STREAM";
         int resultRecordsCount = 0;
         int blockLoggingCounter = 0;

         using (MySqlConnection connection = new MySqlConnection(_ConnectionString))
         {
            connection.Open();

            using (var sr = new StreamReader(filePath))
            {
               string sqlHeader = "INSERT INTO BLOB_DATA (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE) VALUES(@object{0}, @tag{0}, @user{0}, @p{0});";
               StringBuilder sqlInsert = new StringBuilder();
               int parameterIndex = 0;

               MySqlCommand cmd = connection.CreateCommand();
               cmd.CommandTimeout = 30000;
               try
               {
                  while (true)
                  {
                     if (_WizardForm != null)
                     {
                        if (_WizardForm.Cancelled)
                        {
                           break;
                        }
                     }

                     string line = sr.ReadLine();
                     if (string.IsNullOrEmpty(line))
                     {
                        break;
                     }

                     // Разбиваем на поля
                     string[] fields = line.Split(new string[] { _Separator }, StringSplitOptions.None);

                     // Заполняем SQL
                     sqlInsert.AppendFormat(sqlHeader, parameterIndex);
                     cmd.Parameters.AddWithValue(string.Format("@object{0}", parameterIndex), fields[1]);
                     cmd.Parameters.AddWithValue(string.Format("@tag{0}", parameterIndex), fields[2]);
                     cmd.Parameters.AddWithValue(string.Format("@user{0}", parameterIndex), fields[3]);

                     byte[] file = File.ReadAllBytes(Path.Combine(_TempPathSharp, fields[4].Replace("\\\\", "\\")));

                     MySqlParameter fileParm = new MySqlParameter(string.Format("@p{0}", parameterIndex), MySqlDbType.LongBlob, file.Length);
                     fileParm.Direction = System.Data.ParameterDirection.Input;
                     fileParm.Value = file;
                     cmd.Parameters.Add(fileParm);
                     parameterIndex++;

                     sqlInsert.AppendLine();

                     // Выполняем блоками, т.к. для BLOB'а может получиться очень длинный запрос
                     if (parameterIndex % 4 == 0)
                     {
                        // The batch is sent before this row is counted, so the progress count lags
                        // behind the inserts by nothing but the order of these steps.
                        _ExecuteQuery(cmd, ref sqlInsert);

                        cmd.Dispose();
                        cmd = connection.CreateCommand();
                        cmd.CommandTimeout = 30000;
                     }


                     resultRecordsCount++;
                     blockLoggingCounter++;

                     // Оповещаем о прогрессе
                     if (blockLoggingCounter == BLOCK_SIZE_FOR_LOGGING)
                     {
                        blockLoggingCounter = 0;

                        string message = string.Format(Resource.ImportTableWithCount, tableNameShort, resultRecordsCount, filelinesCount);
                        _Log.Log(message);
                        _Progress.Description = message;
                     }
                  }

                  // Если входной файл пуст, сформированный SQL тоже будет пуст
                  if (sqlInsert.Length != 0)
                  {
                     _ExecuteQuery(cmd, ref sqlInsert);
                  }
               }
               finally
               {
                  cmd.Dispose();
               }
            }
         } // mysql connection
      }

      /// <summary>
      /// Возвращает число линий в файле
      /// </summary>
      /// <param name="fileName">Имя файла</param>
      /// <returns>Число линий в файле</returns>
      private int _GetFileLinesCount(string fileName)
      {
         // Every line is counted, blank ones included, while the loads stop at the first empty
         // line; the total can therefore exceed the rows actually inserted.
         int result = 0;

         using (var sr = new StreamReader(fileName))
         {
            while (sr.ReadLine() != null)
            {
               result++;
            }
         }

         return result;
      }
   }

}
