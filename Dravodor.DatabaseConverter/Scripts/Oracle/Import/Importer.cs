/*
 * Loads the text files written by the exporter from the temp path into Oracle tables. The rows of
 * a file become INSERT statements that are collected in a StringBuilder and run as one anonymous
 * PL/SQL block. A block is sent once its text reaches 32768 characters or, for blob uploads, after
 * every four rows. Blob values are passed as bind parameters. Numeric fields must pass _Number
 * before they are pasted into SQL, and text fields have their single quotes doubled. Table
 * dropping runs an embedded script through sqlplus, and FixSequences recreates each table's
 * sequence from its largest ID once the data is loaded. Each upload opens its own connection and
 * stops when WizardForm reports Cancelled.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.Oracle.Schema;
using Dravodor.TemplateLibrary;
using LumenWorks.Framework.IO.Csv;
using Oracle.DataAccess.Client;
using OracleCommand = Oracle.DataAccess.Client.OracleCommand;
using OracleConnection = Oracle.DataAccess.Client.OracleConnection;
using OracleDbType = Oracle.DataAccess.Client.OracleDbType;
using OracleParameter = Oracle.DataAccess.Client.OracleParameter;

namespace Dravodor.DatabaseConverter.Scripts.Oracle.Import
{
	public class Importer : Disposable, IImporter
	{
		private string _ConnectionString;
		private string _TempPath;
		private string _IdUser;
		private string _Password;
		private string _DataSource;
		readonly List<string> _Output = new List<string>();
		readonly List<string> _OutputAll = new List<string>();
		/// <summary>
		/// The field separator for the plain line splits; STRING.txt is parsed by a CSV reader
		/// instead.
		/// </summary>
		private string _Separator = ",";

		/// <summary>
		/// Batches are sent once they reach this length, so a batch can exceed it by its last
		/// statement.
		/// </summary>
		private int _MaxQueryLength = 32768;

		/// <summary>
		/// Accepts "12", "-3.5", ".5", "1e10" and " 7 ", and rejects "", "1,5", "abc" and "NULL".
		/// </summary>
		private static readonly Regex _NumericLiteral = new Regex(@"^\s*[-+]?([0-9]+(\.[0-9]*)?|\.[0-9]+)([eE][-+]?[0-9]+)?\s*$", RegexOptions.CultureInvariant);

		/// <summary>
		/// Returns the text unchanged so that it lands in the SQL as a literal; null or any text
		/// that is not a number throws InvalidDataException.
		/// </summary>
		private static string _Number(string value)
		{
			if (value == null || !_NumericLiteral.IsMatch(value))
				throw new InvalidDataException(string.Format("Некорректное числовое значение: '{0}'", value));
			return value;
		}

		private MainForm _WizardForm;
		/// <summary>
		/// The user, password and data source are kept for the sqlplus CONNECT line; tempPath is
		/// stored without checks.
		/// </summary>
		public Importer(string connectionString, string tempPath)
		{
			// Each "key=value" piece is split at its first '=', so a value may hold '=' but not
			// ';'.
			string[] connectionStringParams = connectionString.Split(new[] { ';' });
			foreach (string connectionStringParam in connectionStringParams)
			{
				string[] connectionStringParamParts = connectionStringParam.Split(new[] { '=' }, 2);
				if (connectionStringParamParts.Length == 2)
				{
					string key = connectionStringParamParts[0].Trim();
					string value = connectionStringParamParts[1].Trim();
					switch (key.Replace(" ", string.Empty).ToUpper())
					{
						case "USERID":
						case "UID":
							_IdUser = value;
							break;
						case "PASSWORD":
						case "PWD":
							_Password = value;
							break;
						case "DATASOURCE":
							_DataSource = value;
							break;
					}
				}
			}

			if (_IdUser == null)
				throw new ApplicationException("В строке подключения не задан параметр 'User Id'.");

			if (_Password == null)
				throw new ApplicationException("В строке подключения не задан параметр 'Password'.");

			if (_DataSource == null)
				throw new ApplicationException("В строке подключения не задан параметр 'Data Source'.");

			_ConnectionString = connectionString;
			_TempPath = tempPath;
		}

		protected override void Dispose(bool disposing)
		{
			base.Dispose(disposing);
		}

		/// <summary>
		/// When this is null, the uploads run without cancellation checks.
		/// </summary>
		public MainForm WizardForm
		{
			get { return _WizardForm; }
			set { _WizardForm = value; }
		}

		public void CreateTables()
		{
			using (Management mgmt = new Management(_ConnectionString))
			{
				mgmt.DropFulltextIndex();
				mgmt.Create.All();
			}
		}

		private void _Execute(string fileName)
		{
			// The script is copied to a file in the system temp folder, because sqlplus runs it
			// from a path.
			string tempFile = Path.Combine(Path.GetTempPath(), fileName);
			using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Dravodor.DatabaseConverter.Scripts.Oracle.Import." + fileName))
			{
				byte[] data = new byte[stream.Length];
				stream.Read(data, 0, data.Length);
				File.WriteAllBytes(tempFile, data);
			}

			_RunSqlPlus(tempFile);
			try
			{
				File.Delete(tempFile);
			}
			catch { }
		}

		/// <summary>
		/// sqlplus starts without a login and reads CONNECT user/password@datasource and @"file"
		/// from its input, so the password is not on its command line; the call waits until
		/// sqlplus exits and does not read its exit code.
		/// </summary>
		private void _RunSqlPlus(string scriptFile)
		{
			// Redirecting standard input requires UseShellExecute to be false.
			var startInfo = new ProcessStartInfo("sqlplus.exe", "/nolog") { UseShellExecute = false, RedirectStandardInput = true };
			using (Process process = Process.Start(startInfo))
			{
				process.StandardInput.WriteLine("CONNECT {0}/{1}@{2}", _IdUser, _Password, _DataSource);
				process.StandardInput.WriteLine("@\"{0}\"", scriptFile);
				process.StandardInput.Close();
				process.WaitForExit();
			}
		}

		/// <summary>
		/// Copies DropTables.sql to the system temp folder, runs it through sqlplus, and then
		/// deletes it, ignoring any error from the delete.
		/// </summary>
		public void DropTables()
		{
			string tempFile = Path.Combine(Path.GetTempPath(), "DropTables.sql");
			using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Dravodor.DatabaseConverter.Scripts.Oracle.Import.DropTables.sql"))
			{
				byte[] data = new byte[stream.Length];
				stream.Read(data, 0, data.Length);
				File.WriteAllBytes(tempFile, data);
			}

			_RunSqlPlus(tempFile);
			try
			{
				File.Delete(tempFile);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Each line of RELATION.txt holds four numbers; "5,10,3,7" becomes "INSERT INTO
		/// RELATION_DATA (ID, OBJECTS_ID, TAGID, VALUE) VALUES( 5, 10, 3, 7);". Reading stops at
		/// end of file or at the first empty line.
		/// </summary>
		public void UploadRELATION()
		{
			if (_WizardForm != null && _WizardForm.Cancelled)
				return;

			using (OracleConnection conn = new OracleConnection(_ConnectionString))
			{
				conn.Open();
				using (StreamReader sr = new StreamReader(Path.Combine(_TempPath, "RELATION.txt")))
				{
					var formatString = "INSERT INTO RELATION_DATA (ID, OBJECTS_ID, TAGID, VALUE) VALUES( {0}, {1}, {2}, {3});";

					var query = new System.Text.StringBuilder();
					while (true)
					{
						if (_WizardForm != null && _WizardForm.Cancelled)
							break;
						string line = sr.ReadLine();
						if (string.IsNullOrEmpty(line))
							break;

						// Extra fields are ignored, and a line with too few fields throws
						// IndexOutOfRangeException when the parts are indexed.
						string[] parts = line.Split(new[] { _Separator }, StringSplitOptions.None);

						query.AppendFormat(formatString, _Number(parts[0]), _Number(parts[1]), _Number(parts[2]), _Number(parts[3]));
						query.AppendLine();

						if (query.Length >= _MaxQueryLength)
							_ExecuteQuery(conn, ref query);
					}
					// Sends the rows left after the last full batch.
					if (query.Length != 0)
						_ExecuteQuery(conn, ref query);
				}
			}
		}

		public void UploadObjects()
		{
			if (_WizardForm != null && _WizardForm.Cancelled)
				return;

			// The check runs before any connection is opened, so no OBJECTS rows are inserted when
			// OBJECTS2.txt exists.
			if (File.Exists(Path.Combine(_TempPath, "OBJECTS2.txt")))
				throw new ApplicationException("Oracle not support CATEGORY_ID in table OBJECTS");

			using (OracleConnection conn = new OracleConnection(_ConnectionString))
			{
				conn.Open();
				using (StreamReader sr = new StreamReader(Path.Combine(_TempPath, "OBJECTS.txt")))
				{
					var formatString = "INSERT INTO OBJECTS (ID, OID) VALUES({0}, '{1}');";

					var query = new System.Text.StringBuilder();

					while (true)
					{
						if (_WizardForm != null && _WizardForm.Cancelled)
							break;

						string line = sr.ReadLine();
						if (string.IsNullOrEmpty(line))
							break;

						string[] parts = line.Split(new[] { _Separator }, StringSplitOptions.None);
						// A field of "a'b" in double quotes becomes the SQL literal 'a''b'.
						query.AppendFormat(formatString, _Number(parts[0]), parts[1].Trim('"').Replace("'", "''"));
						query.AppendLine();

						if (query.Length >= _MaxQueryLength)
							_ExecuteQuery(conn, ref query);
					}
					if (query.Length != 0)
						_ExecuteQuery(conn, ref query);
				}
			}
		}

		public void UploadSTRING()
		{
			if (_WizardForm != null && _WizardForm.Cancelled)
				return;

			using (OracleConnection conn = new OracleConnection(_ConnectionString))
			{
				conn.Open();

				// The arguments mean: no header row, ',' as delimiter, '"' as quote, '\' as
				// escape, '#' as comment marker, and all values trimmed. Quoted values may
				// therefore hold commas.
				using (var csv = new CsvReader(new StreamReader(Path.Combine(_TempPath, "STRING.txt")), false, ',', '"', '\\', '#', ValueTrimmingOptions.All))
				{
					string formatString = "INSERT INTO STRING_DATA (ID, OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE) VALUES( {0}, {1}, {2}, {3}, '{4}' );";

					var query = new System.Text.StringBuilder();


					while (csv.ReadNextRecord())
					{
						if (_WizardForm != null && _WizardForm.Cancelled)
							break;

						// Any double quotes left at the ends are trimmed and single quotes are
						// doubled, so the value fits inside the quoted fifth column.
						query.AppendFormat(formatString, _Number(csv[0]), _Number(csv[1]), _Number(csv[2]), _Number(csv[3]), csv[4].Trim('"').Replace("'", "''"));
						query.AppendLine();

						if (query.Length >= _MaxQueryLength)
							_ExecuteQuery(conn, ref query);
					}

					if (query.Length != 0)
						_ExecuteQuery(conn, ref query);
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

		public void UploadSHORT()
		{
			_UploadTable("SHORT");
		}

		/// <summary>
		/// Each line is "id,hex"; "7,0AFF" becomes "VALUES(7, :p0)" with the blob {0x0A, 0xFF}
		/// bound as :p0. The placeholder numbers keep rising across batches because idx is never
		/// reset.
		/// </summary>
		public void UploadACL()
		{
			if (_WizardForm != null && _WizardForm.Cancelled)
				return;

			using (OracleConnection conn = new OracleConnection(_ConnectionString))
			{
				conn.Open();

				using (StreamReader sr = new StreamReader(Path.Combine(_TempPath, "ACL.txt")))
				{
					string formatString = "INSERT INTO ACL (ID, VALUE) VALUES({0}, :p{1});";

					var query = new System.Text.StringBuilder();

					int idx = 0;

					var cmd = conn.CreateCommand();
					// In seconds; batches sent through _ExecuteQuery(conn, ...) use a new command
					// with the default timeout instead.
					cmd.CommandTimeout = 30000;

					try
					{
						while (true)
						{
							if (_WizardForm != null && _WizardForm.Cancelled)
								break;

							string line = sr.ReadLine();
							if (string.IsNullOrEmpty(line))
								break;

							string[] parts = line.Split(new[] { _Separator }, StringSplitOptions.None);
							query.AppendFormat(formatString, _Number(parts[0]), idx);

							byte[] data = StringToByteArray(parts[1]);

							var blobParameter = new OracleParameter(string.Format(":p{0}", idx), OracleDbType.Blob, data.Length);
							blobParameter.Direction = ParameterDirection.Input;
							blobParameter.Value = data;
							cmd.Parameters.Add(blobParameter);
							idx++;
							query.AppendLine();
							// After each batch a new command is made, so the next block starts
							// with an empty parameter list.
							if (query.Length >= _MaxQueryLength)
							{
								_ExecuteQuery(cmd, ref query);
								cmd.Dispose();
								cmd = conn.CreateCommand();
								cmd.CommandTimeout = 30000;

							}
						}
						if (query.Length != 0)
							_ExecuteQuery(cmd, ref query);
					}
					finally
					{
						cmd.Dispose();
					}
				}
			}
		}

		/// <summary>
		/// The fifth field is the relative path that the exporter wrote, and that file's bytes are
		/// bound as a blob. Counting by idx sends a block after every four rows, so a command
		/// carries at most four blob parameters.
		/// </summary>
		public void UploadBLOB()
		{
			if (_WizardForm != null && _WizardForm.Cancelled)
				return;

			using (OracleConnection conn = new OracleConnection(_ConnectionString))
			{
				conn.Open();
				using (StreamReader sr = new StreamReader(Path.Combine(_TempPath, "BLOB.txt")))
				{
					string formatString = "INSERT INTO BLOB_DATA (ID, OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE) VALUES({0}, {1}, {2}, {3}, :p{4});";

					var query = new System.Text.StringBuilder();

					int idx = 0;

					var cmd = conn.CreateCommand();
					cmd.CommandTimeout = 30000;

					try
					{
						while (true)
						{
							if (_WizardForm != null && _WizardForm.Cancelled)
								break;

							string line = sr.ReadLine();
							if (string.IsNullOrEmpty(line))
								break;

							string[] parts = line.Split(new[] { _Separator }, StringSplitOptions.None);
							query.AppendFormat(formatString, _Number(parts[0]), _Number(parts[1]), _Number(parts[2]), _Number(parts[3]), idx);
							// "BLOB_DATA\\1A2B\\0.bin" becomes "BLOB_DATA\1A2B\0.bin" and is read
							// from under the temp path.
							byte[] data = File.ReadAllBytes(Path.Combine(_TempPath, parts[4].Replace(@"\\", @"\")));

							var blobParameter = new OracleParameter(string.Format(":p{0}", idx), OracleDbType.Blob, data.Length);
							blobParameter.Direction = ParameterDirection.Input;
							blobParameter.Value = data;
							cmd.Parameters.Add(blobParameter);
							idx++;
							query.AppendLine();
							if (idx % 4 == 0)
							{
								_ExecuteQuery(cmd, ref query);
								cmd.Dispose();
								cmd = conn.CreateCommand();
								cmd.CommandTimeout = 30000;

							}
						}
						if (query.Length != 0)
							_ExecuteQuery(cmd, ref query);
					}
					finally
					{
						cmd.Dispose();
					}
				}
			}
		}
		/// <summary>
		/// Each table's SQ_ sequence is dropped and recreated to start after the largest ID, all on
		/// one connection.
		/// </summary>
		public void FixSequences()
		{
			using (OracleConnection conn = new OracleConnection(_ConnectionString))
			{
				conn.Open();
				_FixSequence("OBJECTS", conn);
				_FixSequence("RELATION_DATA", conn);
				_FixSequence("BLOB_DATA", conn);
				_FixSequence("BOOL_DATA", conn);
				_FixSequence("STRING_DATA", conn);
				_FixSequence("SHORT_DATA", conn);
				_FixSequence("INT_DATA", conn);
				_FixSequence("INT64_DATA", conn);
				_FixSequence("FLOAT_DATA", conn);
				_FixSequence("CURRENCY_DATA", conn);
				_FixSequence("FILETIME_DATA", conn);
				_FixSequence("DOUBLE_DATA", conn);
			}
		}

		/// <summary>
		/// Any error from the drop is ignored, so a sequence that does not exist does not stop the
		/// recreation.
		/// </summary>
		private void _FixSequence(string tableName, OracleConnection conn)
		{
			// Удаляем последовательность
			try
			{
				using (OracleCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = string.Format(@"begin execute immediate 'drop sequence SQ_{0}'; end;", tableName);
					cmd.ExecuteNonQuery();
				}
			}
			catch { }

			// With a largest ID of 41 the sequence starts with 42. On an empty table max(id)+1 is
			// null, so the text reads "start with  increment", the create fails, and the catch
			// falls back to _RecreateSequence.
			try
			{
				// Определяем новое значение для последовательности и создаем ее
				string formatString = @"
									declare
										l_new_seq INTEGER;
									begin
									   select max(id) + 1
									       into l_new_seq
									         from {0};
									   execute immediate 'create sequence SQ_{0}
													  start with ' || l_new_seq ||
													 ' increment by 1 NOMAXVALUE NOCYCLE ORDER';
									end;";

				var script = new StringBuilder();
				script.AppendFormat(formatString, tableName);

				// _ExecuteQuery wraps this declare block in one more BEGIN ... END, which PL/SQL
				// runs as a nested block.
				using (OracleCommand cmd = conn.CreateCommand())
					_ExecuteQuery(cmd, ref script);
			}
			catch
			{
				_RecreateSequence(tableName, conn);
			}
		}

		/// <summary>
		/// The fallback starts the sequence at 1, and an error from this create is passed on to the
		/// caller.
		/// </summary>
		private void _RecreateSequence(string tableName, OracleConnection conn)
		{
			try
			{
				using (OracleCommand cmd = conn.CreateCommand())
				{
					cmd.CommandText = string.Format(@"begin execute immediate 'drop sequence SQ_{0}'; end;", tableName);
					cmd.ExecuteNonQuery();
				}
			}
			catch { }

			// Определяем новое значение для последовательности и создаем ее
			string formatString = @"
									begin
									   execute immediate 'create sequence SQ_{0}
													  start with 1 increment by 1 NOMAXVALUE NOCYCLE ORDER';
									end;";

			var script = new StringBuilder();
			script.AppendFormat(formatString, tableName);

			using (OracleCommand cmd = conn.CreateCommand())
				_ExecuteQuery(cmd, ref script);

		}

		/// <summary>
		/// Takes two hex characters per byte, so "0AFF" gives {0x0A, 0xFF} and "" gives an empty
		/// array; with an odd length, Substring throws on the last lone character.
		/// </summary>
		private byte[] StringToByteArray(string hex)
		{
			return Enumerable.Range(0, hex.Length)
				 .Where(x => x % 2 == 0)
				 .Select(x => Convert.ToByte(hex.Substring(x, 2), 16))
				 .ToArray();
		}

		/// <summary>
		/// "BOOL" reads BOOL.txt into BOOL_DATA, and the line "1,2,3,0,1" becomes "VALUES( 1, 2, 3,
		/// 0, 1 )". The doubled braces survive the first Format as {0} to {4} for the per-row
		/// AppendFormat.
		/// </summary>
		private void _UploadTable(string tableName)
		{
			if (_WizardForm != null && _WizardForm.Cancelled)
				return;

			using (OracleConnection conn = new OracleConnection(_ConnectionString))
			{
				conn.Open();
				using (StreamReader sr = new StreamReader(Path.Combine(_TempPath, string.Format("{0}.txt", tableName))))
				{
					string formatString = string.Format("INSERT INTO {0}_DATA (ID, OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE) VALUES( {{0}}, {{1}}, {{2}}, {{3}}, {{4}} );", tableName);

					var query = new System.Text.StringBuilder();


					while (true)
					{
						if (_WizardForm != null && _WizardForm.Cancelled)
							break;

						string line = sr.ReadLine();
						if (string.IsNullOrEmpty(line))
							break;

						string[] parts = line.Split(new[] { _Separator }, StringSplitOptions.None);
						query.AppendFormat(formatString, _Number(parts[0]), _Number(parts[1]), _Number(parts[2]), _Number(parts[3]), _Number(parts[4]));
						query.AppendLine();

						if (query.Length >= _MaxQueryLength)
							_ExecuteQuery(conn, ref query);
					}

					if (query.Length != 0)
						_ExecuteQuery(conn, ref query);
				}
			}
		}

		/// <summary>
		/// The caller's builder is copied and then cleared before execution, so the caller starts a
		/// new batch even when this call throws; the batch runs on a short-lived command.
		/// </summary>
		private static void _ExecuteQuery(OracleConnection conn, ref System.Text.StringBuilder query)
		{
			var batch = new System.Text.StringBuilder(query.ToString());
			query.Length = 0;

			using (OracleCommand cmd = conn.CreateCommand())
			{
				_ExecuteQuery(cmd, ref batch);
			}
		}

		/// <summary>
		/// Two statements become "BEGIN INSERT ...;\r\nINSERT ...;\r\nEND;", which the server runs
		/// in one round trip. The caller's builder is always cleared, and errors are rethrown
		/// unchanged.
		/// </summary>
		private static void _ExecuteQuery(OracleCommand cmd, ref System.Text.StringBuilder query)
		{
			string queryText = query.ToString();
			query.Length = 0;

			try
			{
				cmd.CommandText = "BEGIN " + queryText + "END;";
				cmd.ExecuteNonQuery();
			}
			catch (Exception)
			{
				throw;
			}
		}

		public void CreateDataBase()
		{
			//nothing
		}

		/// <summary>
		/// An absent STREAM.txt is skipped without error. The first field of each line is read but
		/// not inserted, so no ID is given, and blobs go to BLOB_DATA in blocks of four rows.
		/// </summary>
		public void UploadSTREAM()
		{
			if (_WizardForm != null && _WizardForm.Cancelled)
				return;

			string file = Path.Combine(_TempPath, "STREAM.txt");

			if (!File.Exists(file))
				return;

			using (OracleConnection conn = new OracleConnection(_ConnectionString))
			{
				conn.Open();
				using (StreamReader sr = new StreamReader(file))
				{
					string formatString = "INSERT INTO BLOB_DATA (OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE) VALUES({0}, {1}, {2}, :p{3});";

					var query = new System.Text.StringBuilder();

					int idx = 0;

					var cmd = conn.CreateCommand();
					cmd.CommandTimeout = 30000;

					try
					{
						while (true)
						{
							if (_WizardForm != null && _WizardForm.Cancelled)
								break;

							string line = sr.ReadLine();
							if (string.IsNullOrEmpty(line))
								break;

							string[] parts = line.Split(new[] { _Separator }, StringSplitOptions.None);
							// The second to fourth fields fill OBJECTS_ID, TAGID and
							// OBJECTS_USER_ID, and the fifth field holds the relative path of the
							// .bin file.
							query.AppendFormat(formatString, _Number(parts[1]), _Number(parts[2]), _Number(parts[3]), idx);
							byte[] data = File.ReadAllBytes(Path.Combine(_TempPath, parts[4].Replace(@"\\", @"\")));

							var blobParameter = new OracleParameter(string.Format(":p{0}", idx), OracleDbType.Blob, data.Length);
							blobParameter.Direction = ParameterDirection.Input;
							blobParameter.Value = data;
							cmd.Parameters.Add(blobParameter);
							idx++;
							query.AppendLine();
							if (idx % 4 == 0)
							{
								_ExecuteQuery(cmd, ref query);
								cmd.Dispose();
								cmd = conn.CreateCommand();
								cmd.CommandTimeout = 30000;

							}
						}
						if (query.Length != 0)
							_ExecuteQuery(cmd, ref query);
					}
					finally
					{
						cmd.Dispose();
					}

				}
			}
		}
	}
}
