#region Using Directives

using Dravodor.FUIS.ActionProgress;
using Dravodor.TemplateLibrary;
using LumenWorks.Framework.IO.Csv;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

#endregion

namespace Dravodor.DatabaseConverter.Scripts.MSSQL.Import
{
   /// <summary>
   /// Implementation of import abstraction for SQL Server: reads the same text files as the MySQL
   /// importer and inserts their rows with parameters, in batches.
   /// </summary>
   internal class Importer : Disposable, IImporter
   {
      /// <summary>
      /// Rows per INSERT batch; SQL Server takes at most 2100 parameters per command.
      /// </summary>
      private const int BATCH_SIZE = 100;
      private const int BLOCK_SIZE_FOR_LOGGING = 1000;

      private static readonly string[] _ValueColumns = { "ID", "OBJECTS_ID", "TAGID", "OBJECTS_USER_ID", "VALUE" };

      private string _ConnectionString;
      private string _TempPath;
      private ILogger _Log;
      private INotificatable _Progress;
      private MainForm _WizardForm;

      public Importer(string connectionString, string tempPath, ILogger log, INotificatable progress, MainForm wizardForm)
      {
         _ConnectionString = connectionString;
         _TempPath = tempPath;
         _Log = log ?? throw new ArgumentNullException("log");
         _Progress = progress ?? throw new ArgumentNullException("progress");
         _WizardForm = wizardForm ?? throw new ArgumentNullException("wizardForm");
      }

      private bool _Cancelled
      {
         get { return _WizardForm.Cancelled; }
      }

      /// <summary>
      /// The progress pages never call it; the target database must exist.
      /// </summary>
      public void CreateDataBase()
      {
      }

      public void CreateTables()
      {
         _Log.Log(Resource.CreatingTablesText);
         _ExecuteScript("CreateTables.sql");
         _Log.Log(Resource.CreatingTablesDone);
      }

      public void DropTables()
      {
         _Log.Log(Resource.ClearingTablesText);
         _ExecuteScript("TruncateTables.sql");
         _Log.Log(Resource.ClearingTablesDone);
      }

      private void _ExecuteScript(string fileName)
      {
         string script;
         using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Dravodor.DatabaseConverter.Scripts.MSSQL.Import." + fileName))
         using (var reader = new StreamReader(stream))
         {
            script = reader.ReadToEnd();
         }
         using (var connection = new SqlConnection(_ConnectionString))
         using (var command = new SqlCommand(script, connection))
         {
            connection.Open();
            command.ExecuteNonQuery();
         }
      }

      /// <summary>
      /// OBJECTS2.txt, when present, carries CATEGORY_ID, PARENT_ID and OWNER_ID; otherwise
      /// OBJECTS.txt holds ID and OID. The root row (ID 0) is among the rows.
      /// </summary>
      public void UploadObjects()
      {
         if (File.Exists(Path.Combine(_TempPath, "OBJECTS2.txt")))
            _Upload("OBJECTS2", "OBJECTS", new[] { "ID", "OID", "CATEGORY_ID", "PARENT_ID", "OWNER_ID" }, 5, null);
         else
            _Upload("OBJECTS", "OBJECTS", new[] { "ID", "OID" }, 2, null);
      }

      public void UploadRELATION()
      {
         _Upload("RELATION", "RELATION_DATA", new[] { "ID", "OBJECTS_ID", "TAGID", "VALUE" }, 4, null);
      }

      public void UploadSTRING() { _UploadValues("STRING", null); }
      public void UploadBOOL() { _UploadValues("BOOL", null); }
      public void UploadCURRENCY() { _UploadValues("CURRENCY", null); }
      public void UploadDOUBLE() { _UploadValues("DOUBLE", null); }
      public void UploadFILETIME() { _UploadValues("FILETIME", null); }
      public void UploadFLOAT() { _UploadValues("FLOAT", null); }
      public void UploadINT() { _UploadValues("INT", null); }
      public void UploadINT64() { _UploadValues("INT64", null); }
      public void UploadSHORT() { _UploadValues("SHORT", null); }

      /// <summary>
      /// ACL.txt holds the object's ID and the value in hexadecimal.
      /// </summary>
      public void UploadACL()
      {
         _Upload("ACL", "ACL", new[] { "ID", "VALUE" }, 2, fields => new object[] { fields[0], _HexToBytes(fields[1]) });
      }

      /// <summary>
      /// The value field of BLOB.txt is the relative path of the .bin file that holds the bytes.
      /// </summary>
      public void UploadBLOB()
      {
         _UploadValues("BLOB", fields => new object[] { fields[0], fields[1], fields[2], fields[3], _ReadBin(fields[4]) });
      }

      /// <summary>
      /// STREAM rows go into BLOB_DATA without the exported ID, so the server assigns new IDs. A
      /// missing file means a source with no streams.
      /// </summary>
      public void UploadSTREAM()
      {
         if (!File.Exists(Path.Combine(_TempPath, "STREAM.txt")))
            return;
         _Upload("STREAM", "BLOB_DATA", _ValueColumns.Skip(1).ToArray(), 5, fields => new object[] { fields[1], fields[2], fields[3], _ReadBin(fields[4]) });
      }

      /// <summary>
      /// Explicit IDs move SQL Server's identity values past them, so nothing is left to do.
      /// </summary>
      public void FixSequences()
      {
      }

      private void _UploadValues(string name, Func<string[], object[]> convert)
      {
         _Upload(name, name + "_DATA", _ValueColumns, 5, convert);
      }

      private byte[] _ReadBin(string relativePath)
      {
         return File.ReadAllBytes(Path.Combine(_TempPath, relativePath.Replace("\\\\", "\\").Replace('\\', Path.DirectorySeparatorChar)));
      }

      private static byte[] _HexToBytes(string hex)
      {
         return Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();
      }

      /// <summary>
      /// Inserts the rows of {name}.txt (fieldCount fields a line) into the table, BATCH_SIZE rows
      /// a command; an empty field is NULL. With an ID column the batch runs with IDENTITY_INSERT on.
      /// </summary>
      private void _Upload(string name, string table, string[] columns, int fieldCount, Func<string[], object[]> convert)
      {
         if (_Cancelled)
            return;

         string message = string.Format(Resource.ImportTableText, table);
         _Log.Log(message);
         _Progress.Description = message;

         var filePath = Path.Combine(_TempPath, name + ".txt");
         int filelinesCount = File.ReadLines(filePath).Count();
         int resultRecordsCount = 0;
         var rows = new List<object[]>();

         using (var connection = new SqlConnection(_ConnectionString))
         using (var csv = new CsvReader(new StreamReader(filePath), false, ',', '"', '\\', '\0', ValueTrimmingOptions.None))
         {
            connection.Open();
            while (!_Cancelled && csv.ReadNextRecord())
            {
               var fields = new string[fieldCount];
               for (int i = 0; i < fields.Length; i++)
                  fields[i] = csv[i];
               rows.Add(convert == null ? fields : convert(fields));
               resultRecordsCount++;
               if (rows.Count == BATCH_SIZE)
                  _Insert(connection, table, columns, rows);
               if (resultRecordsCount % BLOCK_SIZE_FOR_LOGGING == 0)
               {
                  message = string.Format(Resource.ImportTableWithCount, table, resultRecordsCount, filelinesCount);
                  _Log.Log(message);
                  _Progress.Description = message;
               }
            }
            if (rows.Count != 0)
               _Insert(connection, table, columns, rows);
         }
      }

      private void _Insert(SqlConnection connection, string table, string[] columns, List<object[]> rows)
      {
         var identityInsert = columns[0] == "ID" && table != "ACL";
         var sql = new StringBuilder();
         if (identityInsert)
            sql.AppendFormat("SET IDENTITY_INSERT {0} ON;", table).AppendLine();
         using (var command = connection.CreateCommand())
         {
            for (int row = 0; row < rows.Count; row++)
            {
               var names = columns.Select((column, index) => string.Format("@p{0}_{1}", row, index)).ToArray();
               sql.AppendFormat("INSERT INTO {0} ({1}) VALUES ({2});", table, string.Join(", ", columns), string.Join(", ", names)).AppendLine();
               for (int index = 0; index < names.Length; index++)
               {
                  var value = rows[row][index];
                  command.Parameters.AddWithValue(names[index], value is string && ((string)value).Length == 0 ? DBNull.Value : value);
               }
            }
            if (identityInsert)
               sql.AppendFormat("SET IDENTITY_INSERT {0} OFF;", table).AppendLine();
            command.CommandText = sql.ToString();
            command.CommandTimeout = 30000;
            command.ExecuteNonQuery();
         }
         rows.Clear();
      }
   }
}
