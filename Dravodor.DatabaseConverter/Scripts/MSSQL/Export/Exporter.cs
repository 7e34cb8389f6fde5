/*
 * Dumps a SQL Server database's tables into comma-separated text files under a temporary folder,
 * using one embedded query script per kind of data. Each public Export method names a script and a
 * table and calls _ExecuteCommand. That method loads the script from the assembly, picks the
 * output file, and repeats the export on a new connection while it times out, doubling the timeout
 * each time. The inner overload counts the table's rows for progress messages, then streams the
 * script's rows to the file, turning booleans into 1 or 0 and byte arrays into hex text or
 * separate .bin files. The wizard form's Cancelled flag is checked before and during each table.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Data.SqlClient;
using Dravodor.FUIS.ActionProgress;

namespace Dravodor.DatabaseConverter.Scripts.MSSQL.Export
{
    internal class Exporter
        : IExporter
    {
        #region Fields

        /// <summary>
        /// ThreadStatic, so the numbering of blob files is shared by every Exporter on the same
        /// thread and keeps rising from table to table.
        /// </summary>
        [ThreadStatic]
        private static Int64 _BlobCounter;

        /// <summary>
        /// How many consecutive blob counter values go into one subfolder before a new one is
        /// started.
        /// </summary>
        private const int BlobPerDirSplitCount = 500;

        private string _ConnectionString;
        private string _TempPath;
        private ILogger _Log;
        private INotificatable _Progress;
        private MainForm _WizardForm;

        /// <summary>
        /// The doubled value stays in the field, so later tables of the same Exporter start with
        /// the larger timeout.
        /// </summary>
        private int _CommandTimeout = 300; // sec. May be doubled if SqlException occurs about command timeout exceeded.

        /// <summary>
        /// Relative path, made of the table name and a hex folder name, of the folder that receives
        /// the current run of blob files. It is empty until the first blob is written.
        /// </summary>
        private string _CurrentBlobDir = string.Empty;

        #endregion


        #region Private methods

        /// <summary>
        /// Opens its own connection on each read, and is true when the database has a table named
        /// stream_data.
        /// </summary>
        private bool BinStreamPresent
        {
            get
            {
                bool result = false;

                using (SqlConnection con = new SqlConnection(this._ConnectionString))
                {
                    con.Open();

                    string sqlCommand = "select COUNT(*) from sys.tables where name = 'stream_data'";

                    using (SqlCommand cmd = con.CreateCommand())
                    {
                        cmd.CommandText = sqlCommand;
                        int count = (int)cmd.ExecuteScalar();
                        result = (count != 0);
                    }
                }

                return result;
            }
        }
        #endregion

        #region .ctor

        public Exporter(string connectionString, string tempPath, ILogger log, INotificatable progress, MainForm wizardForm)
        {
            _ConnectionString = connectionString;
            _TempPath = tempPath;
            _Log = log ?? throw new ArgumentNullException(nameof(log));
            _Progress = progress ?? throw new ArgumentNullException(nameof(progress));
            _WizardForm = wizardForm ?? throw new ArgumentNullException(nameof(wizardForm));
        }

        #endregion

        #region IExporter Members

        /// <summary>
        /// Looks for a CATEGORY_ID column in OBJECTS and exports with OBJECTS2.sql if it is found,
        /// otherwise with OBJECTS.sql. The output files are OBJECTS2.txt and OBJECTS.txt, named
        /// after the script.
        /// </summary>
        public void ExportObject()
        {
            bool hasCategory;
            using (var conn = new SqlConnection(_ConnectionString))
            {
                conn.Open();
                using (var command = new SqlCommand(@"SELECT count(*) FROM information_schema.COLUMNS WHERE TABLE_NAME = 'OBJECTS' AND COLUMN_NAME = 'CATEGORY_ID'", conn))
                {
                    hasCategory = (int)command.ExecuteScalar() != 0;
                }
            }

            if (hasCategory)
            {
                _ExecuteCommand("OBJECTS2.sql", "objects", false);
            }
            else
            {
                _ExecuteCommand("OBJECTS.sql", "objects", false);
            }
        }

        public void ExportRelation()
        {
            _ExecuteCommand("RELATION.sql", "relation_data", false);
        }

        public void ExportBool()
        {
            _ExecuteCommand("BOOL.sql", "bool_data", false);
        }

        public void ExportInt()
        {
            _ExecuteCommand("INT.sql", "int_data", false);
        }

        public void ExportFloat()
        {
            _ExecuteCommand("FLOAT.sql", "float_data", false);
        }

        public void ExportCurrency()
        {
            _ExecuteCommand("CURRENCY.sql", "currency_data", false);
        }

        public void ExportShort()
        {
            _ExecuteCommand("SHORT.sql", "short_data", false);
        }

        public void ExportInt64()
        {
            _ExecuteCommand("INT64.sql", "int64_data", false);
        }

        public void ExportFiletime()
        {
            _ExecuteCommand("FILETIME.sql", "filetime_data", false);
        }

        public void ExportDouble()
        {
            _ExecuteCommand("DOUBLE.sql", "double_data", false);
        }

        public void ExportString()
        {
            _ExecuteCommand("STRING.sql", "string_data", false);
        }

        public void ExportBlob(bool ignoreBodyTag)
        {
            // When stream_data exists its rows are written first, and BLOB.txt is then opened in
            // append mode. Both scripts use the table name blob_data, so in both runs the row
            // count and the blob folder are those of BLOB_DATA. The text goes to STREAM.txt and to
            // BLOB.txt, because the file name comes from the script.
            bool appendBlob = false;
            if (ignoreBodyTag)
            {
                if (BinStreamPresent)
                {
                    _ExecuteCommand("STREAM_IGNORE_BODY_TAG.sql", "blob_data", appendBlob);
                    appendBlob = true;
                }
                _ExecuteCommand("BLOB_IGNORE_BODY_TAG.sql", "blob_data", appendBlob);
            }
            else
            {
                if (BinStreamPresent)
                {
                    _ExecuteCommand("STREAM.sql", "blob_data", appendBlob);
                    appendBlob = true;
                }
                _ExecuteCommand("BLOB.sql", "blob_data", appendBlob);
            }
        }

        public void ExportAcl()
        {
            _ExecuteCommand("ACL.sql", "acl", false);
        }
        #endregion

        #region Private methods

        private void _ExecuteCommand(string queryFile, string tableName, bool append)
        {
            // The upper-case name is used in the count query, in log messages, and by _WriteBytes
            // to decide whether byte arrays become files; for example, blob_data gives BLOB_DATA.
            tableName = tableName.ToUpper();

            // Scripts are embedded resources named after this namespace. A missing or empty script
            // stops the export, with the script file name as the message.
            string script = LoadResource(string.Format("Dravodor.DatabaseConverter.Scripts.MSSQL.Export.{0}", queryFile));
            if (string.IsNullOrEmpty(script))
            {
                throw new InvalidDataException(queryFile);
            }

            // The result carries the .txt extension. For example, BLOB_IGNORE_BODY_TAG.sql becomes
            // BLOB_IGNORE_BODY_TAG.txt and then BLOB.txt, so both variants of a script write the
            // same file.
            string filenameWithoutExtension = Path.GetFileNameWithoutExtension(queryFile) + ".txt";
            filenameWithoutExtension = filenameWithoutExtension.Replace("_IGNORE_BODY_TAG", "");

            string fileName = Path.Combine(_TempPath, filenameWithoutExtension);

            // A retry must not keep the rows that a failed try appended, so the file's length
            // before the first try is kept.
            long length = append && File.Exists(fileName) ? new FileInfo(fileName).Length : 0;

            // Repeats the whole export on a fresh connection until it ends without a timeout, as
            // long as the doubled timeout still fits in an int.
            while (true)
            {
                try
                {
                    using (SqlConnection connection = new SqlConnection(_ConnectionString))
                    {
                        connection.Open();
                        _ExecuteCommand(connection, script, fileName, tableName, append);
                    }
                }
                catch (SqlException x)
                {
                    // Error number -2 is the SqlClient timeout, and a message containing "timeout"
                    // counts too. Starting from 300 seconds, the tries run at 300, 600, 1200 and
                    // so on. Once the timeout exceeds int.MaxValue / 2, the exception is thrown
                    // again.
                    if ((x.Number == -2 || 
                        x.Message.ToString().ToLower().Contains("timeout")) && _CommandTimeout <= int.MaxValue / 2)
                    {
                        _CommandTimeout *= 2; // doubles the timeout.
                        // The output file is cut back to its length before the first try, so a
                        // retry in append mode does not write the failed try's rows twice.
                        if (File.Exists(fileName))
                        {
                            using (FileStream file = new FileStream(fileName, FileMode.Open, FileAccess.Write))
                            {
                                file.SetLength(length);
                            }
                        }
                        continue;
                    }
                    else
                    {
                        throw x;
                    }
                }
                catch (Exception x)
                {
                    throw x;
                }

                break;
            }
        }

        /// <summary>
        /// Returns null for an empty name or for a resource the assembly does not contain.
        /// Otherwise it returns the whole resource read as text.
        /// </summary>
        private string LoadResource(string file)
        {
            if (string.IsNullOrEmpty(file))
            {
                return null;
            }

            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(file))
            {
                if (null == stream)
                {
                    return null;
                }

                using (TextReader reader = new StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private string _GetCountQuery(string tableName)
        {
            return string.Format("SELECT COUNT(*) FROM {0}", tableName);
        }

        private void _ExecuteCommand(SqlConnection connection, string script, string fileName, string tableName, bool append)
        {
            // A cancel before the table starts writes nothing and leaves the output file
            // untouched. The caller's loop then ends, because no exception was raised.
            if (_WizardForm != null && _WizardForm.Cancelled)
            {
                return;
            }

            int count = 0;

            using (SqlCommand countCommand = connection.CreateCommand())
            {
                countCommand.CommandText = _GetCountQuery(tableName);
                countCommand.CommandTimeout = this._CommandTimeout;
                count = Convert.ToInt32(countCommand.ExecuteScalar());
            }

            _Log.Log(string.Format(Resource.StartingExportTable, tableName));

            using (SqlCommand command = connection.CreateCommand())
            {
                command.CommandText = script;
                command.CommandTimeout = this._CommandTimeout;

                using (SqlDataReader reader = command.ExecuteReader())
                {
                    Int64 recordCount = 0;

                    using (StreamWriter writer = new StreamWriter(fileName, append) { NewLine = "\r\n" }) // lines end with CR LF, as the importers read them
                    {
                        while (reader.Read())
                        {
                            // On cancel the writer is disposed on the way out, so the rows written
                            // so far stay in the file.
                            if ((_WizardForm != null) && _WizardForm.Cancelled)
                            {
                                return;
                            }

                            ++recordCount;

                            int fieldCount = reader.FieldCount;

                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                object value = reader.GetValue(i);
                                if (value is bool)
                                {
                                    if ((bool)value)
                                    {
                                        writer.Write("1");
                                    }
                                    else
                                    {
                                        writer.Write("0");
                                    }
                                }
                                else if (value is byte[])
                                {
                                    // DBNull is not a byte array, so a null blob writes an empty
                                    // field, like other nulls.
                                    _WriteBytes(writer, value as byte[], tableName);
                                }
                                else
                                {
                                    // Other values are written in the invariant culture, so numbers
                                    // keep a decimal point. DBNull writes nothing, so nulls appear
                                    // as empty fields. Text values are quoted and escaped by the
                                    // scripts that return them.
                                    writer.Write(Convert.ToString(value, CultureInfo.InvariantCulture));
                                }

                                // Separators go only between fields: three fields give a,b,c with
                                // no trailing comma.
                                if (i + 1 != fieldCount)
                                {
                                    writer.Write(",");
                                }
                            }

                            writer.WriteLine();

                            // push log
                            if (0 == recordCount % 1000)
                            {
                                // Reported after every 1000th row, for example at 1000 and 2000 of
                                // 2500 rows. A table with fewer than 1000 rows gets only the start
                                // message.
                                string message = string.Format(Resource.TableRecordsTotalForExport, recordCount, count, tableName);                              
                                _Progress.Description = message;
                                _Log.Log(message);
                            }
                        } // end while (reader.Read())
                    } // end using (writer)
                } // end using (SqlDataReader)
            } // end using (command)
        }
        #endregion

        private void _WriteBytes(StreamWriter sw, byte[] data, string tableName)
        {
            // Byte arrays from tables whose upper-case name contains BLOB or STREAM are saved as
            // numbered .bin files, and the field holds the file's path relative to the temp
            // folder. Other byte arrays are written inline as two upper-case hex digits per byte;
            // for example, the bytes 0A and FF give 0AFF.
            if (tableName.Contains("BLOB") || tableName.Contains("STREAM"))
            {
                // save all BLOBS in files
                Int64 counter = _BlobCounter++;

                // A new folder is started when none exists yet or when the counter reaches a
                // multiple of 500, and its name is the hex of a new GUID's hash code. For example,
                // counters 0 to 499 share one folder and 500 opens the next. If the first blob
                // comes at counter 730, its folder fills only up to 999.
                string fileName;
                string localPath;
                
                // разделить на подпапки по 500 файлов
                if (string.IsNullOrEmpty(_CurrentBlobDir) || ((counter % BlobPerDirSplitCount) == 0))
                {
                    var guid = System.Guid.NewGuid();
                    var code = guid.GetHashCode();
                    var hexCode = code.ToString("X");

                    _CurrentBlobDir = System.IO.Path.Combine(tableName, hexCode);
                }

                var dirToCreate = System.IO.Path.Combine(_TempPath, _CurrentBlobDir);
                System.IO.Directory.CreateDirectory(dirToCreate);

                fileName = string.Format("{0}.bin", counter);
                localPath = System.IO.Path.Combine(_CurrentBlobDir, fileName);

                var fullPath = System.IO.Path.Combine(_TempPath, localPath);

                // FileMode.Create overwrites an existing file of the same name. The stream uses a
                // 256 KB buffer.
                using (FileStream fs = new FileStream(fullPath, FileMode.Create, FileAccess.Write, FileShare.None, 0x40000))
                {
                    fs.Write(data, 0, data.Length);
                }

                // Backslashes are doubled in the written path, so a path such as
                // BLOB_DATA\1A2B\7.bin is written with each backslash doubled.
                sw.Write(localPath.Replace("\\", "\\\\"));
            }
            else
            {
                for (int i = 0; i < data.Length; ++i)
                {
                    sw.Write(string.Format("{0:X2}", data[i]));
                }
            }
        }
    }
}
