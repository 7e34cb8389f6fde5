/*
 * Exports MySQL tables into comma-separated text files in a temporary directory, one file per
 * table, using SQL scripts embedded in the assembly. Each public Export method only picks a script
 * resource and a table name and passes them to the outer _ExecuteCommand. That method loads the
 * script and opens a fresh connection for each attempt, and it retries with a doubled timeout on
 * timeout errors. The inner overload counts the table's rows for progress, runs the script and
 * writes each row as one CR LF line. Byte arrays become either hex text or separate .bin files
 * whose relative paths go into the line. The wizard form's Cancelled flag is checked before the
 * table starts and before every row.
 */
#region Using Directives

using System;
using System.Globalization;
using System.IO;
using System.Reflection;

using Dravodor.FUIS.ActionProgress;
using MySql.Data.MySqlClient;
using System.Data;


#endregion

namespace Dravodor.DatabaseConverter.Scripts.MySql.Export
{
   /// <summary>
   /// Implementation of export abstract for MySQL
   /// </summary>
   internal class Exporter : IExporter
   {
      /// <summary>
      /// Passed unchanged to every new MySqlConnection, both for the schema check and for each
      /// export attempt.
      /// </summary>
      private string _ConnectionString;
      /// <summary>
      /// Seconds, used by both the count command and the export command. Doubling on a timeout
      /// retry is kept, so later exports by the same instance start from the raised value, e.g. 300
      /// then 600.
      /// </summary>
      private int _CommandTimeout = 300;

      /// <summary>
      /// Target directory for the .txt result files and, beneath it, the blob subdirectories.
      /// </summary>
      private string _TempPath;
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
      /// Per thread, not per instance: every Exporter on one thread shares this counter and
      /// continues from its value. It numbers the .bin files and decides when a new blob directory
      /// begins.
      /// </summary>
      [ThreadStatic]
      static long _BlobCounter;
      /// <summary>
      /// Relative path of the form TABLE\hex for the blob files now being written. It is empty
      /// until the first blob is written.
      /// </summary>
      private string _CurrentBlobDir = string.Empty;
      /// <summary>
      /// A new directory starts whenever the counter is a multiple of 500, so counters 0–499 share
      /// one directory and 500 opens the next.
      /// </summary>
      private const int BlobPerDirSplitCount = 500;

      public Exporter(
         string connectionString, 
         string tempPath, 
         ILogger log, 
         INotificatable progress, 
         MainForm wizardForm)
      {
         _ConnectionString = connectionString;
         _TempPath = tempPath;
         _Log = log ?? throw new ArgumentNullException("log");
         _Progress = progress ?? throw new ArgumentNullException("progress");
         _WizardForm = wizardForm ?? throw new ArgumentNullException("wizardForm");
      }

      public void ExportObject()
      {
         // The CATEGORY_ID column decides the script. OBJECTS2.sql produces OBJECTS2.txt, which
         // the importer prefers when that file exists.
         bool hasCategoryIdColumn = false;

         using (MySqlConnection connection = new MySqlConnection(_ConnectionString))
         {
            connection.Open();

            var sql = @"SELECT count(*) FROM information_schema.COLUMNS WHERE TABLE_SCHEMA = @schema AND TABLE_NAME = 'OBJECTS' AND COLUMN_NAME = 'CATEGORY_ID'";

            using (MySqlCommand cmd = new MySqlCommand(sql, connection))
            {
               cmd.Parameters.AddWithValue("@schema", connection.Database);
               // MySQL returns COUNT(*) as a 64-bit integer, hence the unboxing cast to long.
               hasCategoryIdColumn = (long)cmd.ExecuteScalar() != 0;
            }
         }

         if (hasCategoryIdColumn)
         {
            _ExecuteCommand("OBJECTS2.sql", "objects");
         }
         else
         {
            _ExecuteCommand("OBJECTS.sql", "objects");
         }
      }

      public void ExportRelation()
      {
         _ExecuteCommand("RELATION.sql", "relation_data");
      }

      public void ExportBool()
      {
         _ExecuteCommand("BOOL.sql", "bool_data");
      }

      public void ExportInt()
      {
         _ExecuteCommand("INT.sql", "int_data");
      }

      public void ExportFloat()
      {
         _ExecuteCommand("FLOAT.sql", "float_data");
      }

      public void ExportCurrency()
      {
         _ExecuteCommand("CURRENCY.sql", "currency_data");
      }
      public void ExportShort()
      {
         _ExecuteCommand("SHORT.sql", "short_data");
      }

      public void ExportInt64()
      {
         _ExecuteCommand("INT64.sql", "int64_data");
      }

      public void ExportFiletime()
      {
         _ExecuteCommand("FILETIME.sql", "filetime_data");
      }

      public void ExportDouble()
      {
         _ExecuteCommand("DOUBLE.sql", "double_data");
      }

      public void ExportString()
      {
         _ExecuteCommand("STRING.sql", "string_data");
      }

      public void ExportBlob(bool ignoreBodyTag)
      {
         // Both scripts end up in BLOB.txt, because the inner _ExecuteCommand strips the
         // _IGNORE_BODY_TAG suffix from the result name.
         if (ignoreBodyTag)
         {
            _ExecuteCommand("BLOB_IGNORE_BODY_TAG.sql", "blob_data");
            return;
         }
         _ExecuteCommand("BLOB.sql", "blob_data");
      }

      public void ExportAcl()
      {
         _ExecuteCommand("ACL.sql", "acl");
      }

      /// <summary>
      /// Выполняет команду
      /// </summary>
      /// <param name="queryFile">Запрос</param>
      /// <param name="tableName">Имя таблицы</param>
      private void _ExecuteCommand(string queryFile, string tableName)
      {
         // Upper-casing matters: _WriteBytes looks for "BLOB" or "STREAM" in this name, e.g.
         // "blob_data" becomes "BLOB_DATA".
         tableName = tableName.ToUpper();
         // A missing resource and an empty script both end in InvalidDataException carrying the
         // file name.
         string commandText = LoadResource("Dravodor.DatabaseConverter.Scripts.MySql.Export." + queryFile);
         if (string.IsNullOrEmpty(commandText))
         {
            throw new InvalidDataException(queryFile);
         }

         // Выполняем команду
         while (true)
            try
            {
               // Each retry opens a new connection and rewrites the result file from its start,
               // because the writer is opened with append set to false.
               using (MySqlConnection connection = new MySqlConnection(_ConnectionString))
               {
                  connection.Open();
                  _ExecuteCommand(connection, commandText, queryFile, tableName);
               }
               break;
            }
            catch (MySqlException e)
            {
               // NOTE: timeout
               // Retried while the doubled timeout still fits in an int; then the error is thrown.
               if ((e.Number == -2 || e.Message.ToString().ToLower().Contains("timeout")) && _CommandTimeout <= int.MaxValue / 2)
               {
                  _CommandTimeout *= 2;
                  continue;
               }
               throw e;
            }
            catch (Exception e)
            {
               throw e;
            }
      }

      /// <summary>
      /// Returns null for an empty name or when no resource of that name exists.
      /// </summary>
      private string LoadResource(string file)
      {
         if (string.IsNullOrEmpty(file)) return null;

         using (Stream stream = GetType().Assembly.GetManifestResourceStream(file))
         {
            if (stream == null) return null;
            return new StreamReader(stream).ReadToEnd();
         }
      }

      /// <summary>
      /// Выполняет команду
      /// </summary>
      /// <param name="script">Скрипт</param>
      /// <param name="queryFile">Файл запроса</param>
      /// <param name="tableName">Имя таблицы</param>
      private void _ExecuteCommand(
         MySqlConnection connection,
         string script,
         string queryFile,
         string tableName)
      {
         // When cancelled here, no result file is created for this table.
         if (_WizardForm != null)
         {
            if (_WizardForm.Cancelled)
            {
               return;
            }
         }

         // Вычисляем число записей
         int recordCount = 0;
         using (MySqlCommand countCommand = connection.CreateCommand())
         {
            countCommand.CommandText = _GetCountQuery(tableName);
            countCommand.CommandTimeout = _CommandTimeout;
            // The count is used only in the progress messages; the export itself does not depend
            // on it.
            recordCount = Convert.ToInt32(countCommand.ExecuteScalar());
         }
         
         _Log.Log(string.Format(Resource.StartingExportTable, tableName));
         
         using (MySqlCommand cmd = connection.CreateCommand())
         {
            cmd.CommandText = script;
            cmd.CommandTimeout = _CommandTimeout;

            using (var oracleReader = cmd.ExecuteReader())
            {
               // Собираем файл
               string resultFile = Path.GetFileNameWithoutExtension(queryFile.Replace("STREAM", "BLOB")) + ".txt";
               resultFile = resultFile.Replace("_IGNORE_BODY_TAG", ""); // removing '_IGNORE_BODY_TAG' part of 'BLOB_IGNORE_BODY_TAG.txt' file
               string resultPath = Path.Combine(_TempPath, resultFile);
               
               long counter = 0;
               using (var sw = new StreamWriter(resultPath, false) { NewLine = "\r\n" }) // the text files end their lines with CR LF, as the importers read them
               {
                  while (oracleReader.Read())
                  {
                     if (_WizardForm != null)
                     {
                        if (_WizardForm.Cancelled)
                        {
                           // Returning here disposes the writer, so the rows written so far remain
                           // in the file.
                           return;
                        }
                     }

                     counter++;
                     int columnCount = oracleReader.FieldCount;
                     for (int i = 0; i < oracleReader.FieldCount; i++)
                     {
                        object value = oracleReader.GetValue(i);
                        // Booleans are written as 1 or 0 instead of their text form.
                        if (value is bool)
                        {
                           if ((bool)value)
                           {
                              sw.Write("1");
                           }
                           else
                           {
                              sw.Write("0");
                           }
                        }
                        else if (value is byte[])
                        {
                           _WriteBytes(sw, value as byte[], tableName);
                        }
                        else
                        {
                           // Other values are written in the invariant culture, so a number keeps
                           // its decimal point and no comma shifts the columns; text values come
                           // quoted and escaped from the scripts.
                           sw.Write(Convert.ToString(value, CultureInfo.InvariantCulture));
                        }
                        // Commas go only between columns, so a three-column row yields two commas
                        // and none at the end.
                        if (i + 1 != columnCount)
                        {
                           sw.Write(",");
                        }
                     }
                     sw.WriteLine();
                     // Progress is reported at rows 1000, 2000 and so on; a table with 999 rows
                     // reports nothing here.
                     if (counter % 1000 == 0)
                     {
                        string message = string.Format(
                          Resource.TableRecordsTotalForExport,
                          counter,
                          recordCount,
                          tableName);

                        _Progress.Description = message;
                        _Log.Log(message);
                     }
                  }
               }
            }
         }
      }

      private string _GetCountQuery(string tableName)
      {
         // The name is concatenated as is; the names come from the fixed strings passed by the
         // Export methods.
         return "SELECT COUNT(*) FROM " + tableName;
      }

      private void _WriteBytes(StreamWriter sw, byte[] data, string tableName)
      {
         // For blob tables the bytes go to their own file and the line gets the file's relative
         // path. Other tables get two upper-case hex digits per byte, e.g. {0x0A, 0xFF} becomes
         // "0AFF", which the ACL import decodes with unhex.
         if (tableName.Contains("BLOB") || tableName.Contains("STREAM"))
         {
            // The counter is read before the increment, so the first blob on a thread is 0.bin.
            var counter = _BlobCounter;
            _BlobCounter++;

            if (string.IsNullOrEmpty(_CurrentBlobDir) || counter % BlobPerDirSplitCount == 0)
            {
               // The directory name is the hash of a new Guid in hex, placed under the table name,
               // e.g. BLOB_DATA\1A2B3C.
               _CurrentBlobDir = Path.Combine(tableName, Guid.NewGuid().GetHashCode().ToString("X"));
            }
            
            // Runs for every blob; it has no effect once the directory exists.
            Directory.CreateDirectory(Path.Combine(_TempPath, _CurrentBlobDir));

            var blobFilename = counter.ToString() + ".bin";

            var relativeFilePath = Path.Combine(_CurrentBlobDir, blobFilename);

            var fileName = Path.Combine(_TempPath, relativeFilePath);

            using (var fs = new FileStream(fileName, FileMode.Create, FileAccess.Write, FileShare.None, 256 * 1024))
            {
               fs.Write(data, 0, data.Length);
            }

            // Backslashes are doubled, e.g. BLOB_DATA\1A2B\5.bin becomes BLOB_DATA\\1A2B\\5.bin.
            // The importer undoes this before reading the file.
            sw.Write(relativeFilePath.Replace("\\", "\\\\"));
         }
         else
         {
            for (int i = 0; i < data.Length; i++)
            {
               sw.Write("{0:X2}", data[i]);
            }
         }
      }
   }
}
