/*
 * Prepares and changes an Oracle schema in two ways: it pipes SQL scripts from embedded resources
 * into a sqlplus process, and it queries the server directly over one shared OracleConnection. The
 * constructor takes the user, password and data source out of the connection string to build the
 * sqlplus CONNECT line, then opens and closes the connection once as a check. DatabaseType,
 * CurrentSchemaHash and ConvertAccessRights each open that shared connection, run their commands
 * and close it in a finally block. Create and Drop hand out Operations objects whose Execute loads
 * a prefixed script, substitutes %AssemblyName% with Hash, expands templates through
 * SQLTemplates.Process, puts the CONNECT line first and sends the result to sqlplus, either inline
 * or on a monitored thread pool.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;

using Oracle.DataAccess.Client;
using Oracle.DataAccess.Types;

using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.RDB;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.RDB.Schema;

// ReSharper disable InconsistentNaming
namespace Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle.Schema
{
    /// <summary>
    /// Holds the connection string, the sqlplus input prefix and a cached server edition, and
    /// exposes the script operations and schema maintenance steps built on them.
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "???")]
    public class Management : ManagementBase, IDisposable
    {
        /// <summary>
        /// Строка подключения, в которой будет применяться контроль количества подключений к базе Oracle.
        /// </summary>
        private readonly String _ConnectionString;

        /// <summary>
        /// Строка подключения, которая заведомо не будет ограничивать количество подключений к базе Oracle.
        /// </summary>
        private readonly OracleConnection _OracleConnection;

        /// <summary>
        /// Содержит командную строку для запуска sqlplus.exe (с параметром /NOLOG)
        /// </summary>
        private readonly string _SqlPlusCommandLine;

        /// <summary>
        /// The CONNECT line that each script sends first on sqlplus' input, so the password is not
        /// on its command line.
        /// </summary>
        private readonly string _SqlPlusConnect;

        // Информация о сервере БД.
        private Nullable<DatabaseTypeEnum> _DatabaseType;

        /// <summary>
        /// The base-class fields are set only when still null, so a value that is already assigned
        /// is kept; the connection string is parsed before any connection is attempted, so a
        /// missing key fails without touching the server.
        /// </summary>
        public Management(string connectionString)
        {
            // Инициализация для базового класса.            
            if (_ScriptFileNamePrefix == null)
                _ScriptFileNamePrefix = "Oracle";
            if (_ResourceAssembly == null)
                _ResourceAssembly = typeof (Management).Assembly;

            // Добавляем в строку подключения нужные нам параметры.
            _ConnectionString = connectionString + ";Pooling=false";

            #region Получение UserId, Password и Data Source из строки подключения.

            // These stay null unless a matching key is found; the checks after the loop turn a
            // null into an error.
            string UserId = null;
            string Password = null;
            string DataSource = null;

            // Plain split on ';', then each pair at its first '=', so a value may hold '=' but not
            // ';'.
            string[] connectionStringParams = connectionString.Split(";".ToCharArray());

            // When a key appears more than once, the last occurrence wins because each match
            // overwrites the variable.
            foreach (var connectionStringParam in connectionStringParams)
            {
                string[] connectionStringParamParts = connectionStringParam.Split("=".ToCharArray(), 2);
                // Segments with no '=' are skipped, such as the empty one left by a trailing ';'.
                if (connectionStringParamParts.Length != 2) continue;

                string key = connectionStringParamParts[0].Trim();
                string value = connectionStringParamParts[1].Trim();

                // Keys are compared without spaces and in upper case, so "User Id", "user id" and
                // "USERID" all match; values keep their original case.
                switch (key.Replace(" ", String.Empty).ToUpper())
                {
                    case "USERID":
                    case "UID":
                        UserId = value;
                        break;

                    case "PASSWORD":
                    case "PWD":
                        Password = value;
                        break;

                    case "DATASOURCE":
                        DataSource = value;
                        break;
                }
            }

            // All three keys are required because sqlplus connects with user/password@source and
            // cannot take a full connection string.
            if (UserId == null)
                throw new ApplicationException("В строке подключения не задан параметр 'User Id'.");
            if (Password == null)
                throw new ApplicationException("В строке подключения не задан параметр 'Password'.");
            if (DataSource == null)
                throw new ApplicationException("В строке подключения не задан параметр 'Data Source'.");

            #endregion

            // Формируем параметры командной строки для sqlplus.exe (с параметром /NOLOG)
            _SqlPlusCommandLine = "-S /NOLOG";
            // For "User Id=app;Password=pw;Data Source=db" this gives "CONNECT app/pw@db".
            _SqlPlusConnect = String.Format("CONNECT {0}/{1}@{2}", UserId, Password, DataSource);

            // Проверка Oracle Client.
            try
            {
                // Built from _ConnectionString, which has Pooling=false appended, so each Close
                // ends the physical session rather than returning it to a pool.
                _OracleConnection = new OracleConnection(_ConnectionString);
                _OracleConnection.Open();
                try
                {
                    // ServerVersion is read while the connection is open; the finally block closes
                    // it whether or not the trace succeeds.
                    Trace.WriteLine(String.Format("Oracle Server version: {0}", _OracleConnection.ServerVersion));
                }
                finally
                {
                    _OracleConnection.Close();
                }
            }
            catch (NullReferenceException)
            {
                // Only a NullReferenceException from creating or opening the connection becomes
                // the "client not installed" error; any other exception propagates unchanged.
                throw new Exception(Resource.OracleClientNotInstalled);
            }
        }

        /// <summary>
        /// The edition is worked out once and cached in _DatabaseType; later reads return the
        /// cached value without touching the server.
        /// </summary>
        public override DatabaseTypeEnum DatabaseType
        {
            get
            {
                // Определяем редакцию сервера по строке версии.
                if (_DatabaseType != null)
                    return _DatabaseType.Value;

                _OracleConnection.Open();
                Provider.PrepareConnection(_OracleConnection);
                try
                {
                    using (OracleCommand cmd = _OracleConnection.CreateCommand())
                    {
                        cmd.AddToStatementCache = false;
                        cmd.CommandText = "SELECT * FROM V$VERSION";
                        // ExecuteScalar returns the first column of the first V$VERSION row; if
                        // that value is not a string, edition is null, ToLower throws and the
                        // catch below picks Large.
                        String edition = cmd.ExecuteScalar() as String;
                        Trace.WriteLine(String.Format("Oracle Server edition: {0}", edition));
                        // A banner containing "Express", in any case, gives Small; every other
                        // banner gives Large.
                        _DatabaseType = (edition.ToLower().Contains("express"))
                                            ? DatabaseTypeEnum.Small
                                            : DatabaseTypeEnum.Large;
                    }
                    return _DatabaseType.Value;
                }
                catch
                {
                    // Если определить редакцию не удалось, считаем базу полноценной.
                    _DatabaseType = DatabaseTypeEnum.Large;
                    return _DatabaseType.Value;
                }
                finally
                {
                    // The catch also caches its result, so a failed lookup is never retried for
                    // the life of this object.
                    _OracleConnection.Close();
                }
            }
        }

        /// <summary>
        /// Not cached: each read runs JalmeZo.GetSchemaVersion with argument 0 in an anonymous
        /// PL/SQL block, and any failure, such as the function being absent, yields null instead of
        /// an exception.
        /// </summary>
        public override string CurrentSchemaHash
        {
            get
            {
                _OracleConnection.Open();
                Provider.PrepareConnection(_OracleConnection);
                try
                {
                    using (OracleCommand cmd = _OracleConnection.CreateCommand())
                    {
                        cmd.AddToStatementCache = false;
                        cmd.CommandText = "BEGIN :1 := JalmeZo.GetSchemaVersion(:2); END;";
                        using (var parameter1 = new OracleParameter(":1", OracleDbType.NVarchar2))
                        {

                            parameter1.Direction = ParameterDirection.Output;
                            // Output NVarchar2 parameters need an explicit size; 128 characters is
                            // the buffer reserved for the returned string.
                            parameter1.Size = 128;
                            cmd.Parameters.Add(parameter1);
                            var parameter2 = new OracleParameter(":2", OracleDbType.Int16) { Value = 0 };
                            cmd.Parameters.Add(parameter2);
                            // ExecuteScalar only runs the block; the result is read from the
                            // output parameter.
                            cmd.ExecuteScalar();
                            var value = (OracleString)parameter1.Value;
                            return value.Value;
                        }
                    }
                }
                catch
                {
                    return null;
                }
                finally
                {
                    _OracleConnection.Close();
                }
            }
        }

        /// <summary>
        /// Each read returns a new object whose script resources are looked up under the "Drop."
        /// prefix.
        /// </summary>
        public ManagementBase.OperationsBase Drop
        {
            get { return new DropOperations(this); }
        }

        /// <summary>
        /// Each read returns a new object whose script resources are looked up under the "Create."
        /// prefix.
        /// </summary>
        public CreateOperations Create
        {
            get { return new CreateOperations(this); }
        }

        #region IDisposable Members

        /// <summary>
        /// Only the shared connection is released; script runs already queued on the thread pool
        /// are not waited for.
        /// </summary>
        public void Dispose()
        {
            if (_OracleConnection != null)
                _OracleConnection.Dispose();
        }

        #endregion

        /// <summary>
        /// Passes true for inAnotherThread, so this returns once the run is queued, before sqlplus
        /// has finished.
        /// </summary>
        internal void Analyze()
        {
            Create.Execute(
                Resource.TableAnalyzeStarted,
                Resource.TableAnalyzeFinished,
                "analyze.sql",
                true);
        }

        /// <summary>
        /// Runs only when a table named DUROID exists in the current user's schema: it copies the
        /// rows with the given TAGID from BLOB_DATA into ACL, deletes them from BLOB_DATA, then
        /// drops DUROID. Because DUROID is dropped last, a later call finds no table and skips all
        /// three steps. Any exception is swallowed, and the DONE trace and Close run either way.
        /// </summary>
        internal void ConvertAccessRights()
        {
            Trace.WriteLine("Converting ACL...");
            _OracleConnection.Open();
            Provider.PrepareConnection(_OracleConnection);
            try
            {
                decimal c;

                using (OracleCommand cmd = _OracleConnection.CreateCommand())
                {
                    cmd.AddToStatementCache = false;
                    cmd.CommandText = "select count(*) from user_tables where table_name = 'DUROID'";
                    // count(*) comes back as an Oracle NUMBER, which ODP.NET returns as decimal,
                    // hence the cast.
                    c = (decimal)cmd.ExecuteScalar();
                }
                if (c != 0)
                {
                    using (OracleCommand cmd = _OracleConnection.CreateCommand())
                    {
                        cmd.AddToStatementCache = false;
                        // The insert runs before the delete so the rows are copied before they are
                        // removed.
                        cmd.CommandText = "INSERT INTO ACL SELECT OBJECTS_ID, VALUE FROM BLOB_DATA WHERE TAGID = -265289470";
                        cmd.ExecuteScalar();
                    }
                    using (OracleCommand cmd = _OracleConnection.CreateCommand())
                    {
                        cmd.AddToStatementCache = false;
                        cmd.CommandText = "DELETE BLOB_DATA WHERE TAGID = -265289470";
                        cmd.ExecuteScalar();
                    }
                    using (OracleCommand cmd = _OracleConnection.CreateCommand())
                    {
                        cmd.AddToStatementCache = false;
                        cmd.CommandText = "DROP TABLE DUROID";
                        cmd.ExecuteScalar();
                    }
                }
            }
            catch
            {
            }
            finally
            {
                Trace.WriteLine("Converting ACL...DONE");
                _OracleConnection.Close();
            }
        }

        /// <summary>
        /// Both enable scripts run synchronously and in order, so the refresh starts only after
        /// creation has finished; the argument is returned unchanged.
        /// </summary>
        internal bool EnableFullTextIndex(bool enable)
        {
            if (enable)
            {
                // Создание полнотекстового индекса.
                Create.Execute(
                   Resource.FullTextIndexCreationStarted,
                   Resource.FullTextIndexCreationFinished,
                   "FulltextEnable.sql",
                   false);

                // Обновление индекса.
                Create.Execute(
                    Resource.FullTextIndexRefreshStarted,
                    Resource.FullTextIndexRefreshFinished,
                    "FulltextUpdate.sql",
                    false);
            }
            else
            {
                DropFulltextIndex();
            }
            return enable;
        }

        /// <summary>
        /// The drop script is loaded through Create, so its resource name is
        /// "Create.FulltextDrop.sql" and not "Drop.".
        /// </summary>
        public void DropFulltextIndex()
        {
            // Удаление полнотекстового индекса.
            Create.Execute(
                Resource.FullTextIndexDeletionStarted,
                Resource.FullTextIndexDeletionFinished,
                "FulltextDrop.sql",
                false);
        }

        #region Classes: Operations, DropOperations, CreateOperations

        #region Class Operations

        /// <summary>
        /// Binds a Management instance to an operation name that becomes the prefix of every script
        /// resource it loads.
        /// </summary>
        public class Operations : OperationsBase
        {
            /// <summary>
            /// sqlplus output is written to the trace only when this switch is set to Verbose.
            /// </summary>
            private static readonly TraceSwitch SqlPlusOutputSwitch =
                new TraceSwitch("DatabaseProvider.Oracle.SqlPlusOutput", String.Empty);

            private readonly Management _Management;
            private readonly string _Operation;

            public Operations(Management management, string operation)
            {
                _Management = management;
                _Operation = operation;
            }

            private String LoadResource(string file)
            {
                // For operation "Create" and file "analyze.sql" this loads "Create.analyze.sql".
                return ManagementBase.LoadResource(String.Format("{0}.{1}", _Operation, file));
            }

            public virtual void Execute(
                String startMessage,
                String finishMessage,
                String file,
                bool inAnotherThread)
            {
                var script = LoadResource(file);
                // An empty script starts no sqlplus process and writes neither message.
                if (script.Length == 0)
                    return;

                // The order matters: %AssemblyName% is replaced before template expansion, so
                // template bodies and arguments see the final value, and the CONNECT line is added
                // last so it is not template-processed and is the first line sqlplus reads.
                script = script.Replace("%AssemblyName%", _Management.Hash);
                script = SQLTemplates.Process(script);
                script = _Management._SqlPlusConnect + Environment.NewLine + script;

                // "-S /NOLOG" starts sqlplus silent and without a login; UseShellExecute must be
                // false for the input and output redirection to work.
                var processStartInfo = new ProcessStartInfo(
                    "sqlplus",
                    _Management._SqlPlusCommandLine)
                {
                    RedirectStandardOutput = true,
                    RedirectStandardInput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };

                // Выполнение SQL скрипта, что его необходимо выполнить в отдельном потоке.
                if (inAnotherThread)
                {
                    // Returns as soon as the work item is queued; the messages and any exception
                    // from sqlplus then occur on the pool thread.
                    ThreadManagement.MonitoredThreadPoolLocalized.QueueUserWorkItem(
                        (a) => _Execute(startMessage, finishMessage, script, processStartInfo),
                        "Oracle DB provider -> operation " + _Operation);
                }
                else
                {
                    _Execute(startMessage, finishMessage, script, processStartInfo);
                }
            }

            /// <summary>
            /// Sends the script, then EXIT, on standard input, reads all output until sqlplus
            /// closes it, and only then waits for exit. Reading before WaitForExit keeps a full
            /// output pipe from blocking the child. The output is read even when the switch is off,
            /// because ReadToEnd runs before WriteLineIf checks the condition.
            /// </summary>
            private static void _Execute(String startMessage, string finishMessage, string script, ProcessStartInfo processStartInfo)
            {
                if (String.IsNullOrEmpty(startMessage) == false)
                    Trace.WriteLine(startMessage);

                using (var process = Process.Start(processStartInfo))
                {
                    process.StandardInput.WriteLine(script);
                    process.StandardInput.WriteLine("EXIT");
                    Trace.WriteLineIf(SqlPlusOutputSwitch.TraceVerbose, process.StandardOutput.ReadToEnd());
                    process.WaitForExit();
                }

                if (String.IsNullOrEmpty(finishMessage) == false)
                    Trace.WriteLine(finishMessage);
            }

            public override void Execute(string file)
            {
                // The base-class entry point runs synchronously and writes no start or finish
                // message.
                Execute(null, null, file, false);
            }
        }

        #endregion

        #region Class CreateOperations

        /// <summary>
        /// Script runner for resources under the "Create." prefix.
        /// </summary>
        public class CreateOperations : Operations
        {
            public CreateOperations(Management management)
                : base(management, "Create")
            {
            }
        }

        #endregion

        #region Class DropOperations

        /// <summary>
        /// Script runner for resources under the "Drop." prefix.
        /// </summary>
        private class DropOperations : Operations
        {
            public DropOperations(Management management)
                : base(management, "Drop")
            {
            }
        }

        #endregion

        #endregion
    }
}
// ReSharper restore InconsistentNaming
