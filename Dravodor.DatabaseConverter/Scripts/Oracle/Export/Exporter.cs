/*
 * Runs embedded Oracle SQL scripts that each select one kind of data, and writes every result set
 * as comma-separated lines to a text file under the temp path. Each public Export method only
 * pairs a script resource with a table name. The outer _ExecuteCommand loads the script and opens
 * a connection, and re-runs the export with a doubled command timeout after a timeout error. The
 * inner overload streams the reader's rows to the file and checks the wizard's Cancelled flag.
 * Byte values go to separate .bin files for blob tables and are written inline as hex for the
 * others.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using Dravodor.FUIS.ActionProgress;
using Oracle.DataAccess.Client;

namespace Dravodor.DatabaseConverter.Scripts.Oracle.Export
{
	class Exporter : IExporter
	{
		/// <summary>
		/// Up to 500 blob files share one subfolder, because a new folder is started at counter
		/// values 0, 500, 1000 and so on.
		/// </summary>
		private const int BlobPerDirSplitCount = 500;
		/// <summary>
		/// Each thread has its own counter, shared by every Exporter on that thread and never reset
		/// here, so .bin numbers keep rising across exports and instances.
		/// </summary>
		[ThreadStatic]
		private static long _BlobCounter = 0;

		private string _ConnectionString;
		private string _TempPath;
		private ILogger _Log;
		private INotificatable _Progress;
		private MainForm _WizardForm;
		/// <summary>
		/// In seconds; the timeout retry in _ExecuteCommand doubles it, and the doubled value
		/// carries over to later exports of this instance.
		/// </summary>
		private int _CommandTimeout = 300;
		private string _CurrentBlobDir = string.Empty;

		
		/// <summary>
		/// The connection string is parsed only to check that user, password and data source are
		/// present, and it is then stored unchanged; any missing key throws ApplicationException.
		/// </summary>
		public Exporter(string connectionString, string tempPath, ILogger log, INotificatable progress, MainForm wizardForm)
		{
			_Log = log ?? throw new ArgumentNullException("log");
			_Progress = progress ?? throw new ArgumentNullException("progress");
			_WizardForm = wizardForm ?? throw new ArgumentNullException("wizardForm");

			string idUser = null;
			string password = null;
			string dataSource = null;

			string[] connectionStringParams = connectionString.Split(new[] { ';' });
			foreach (string connectionStringParam in connectionStringParams)
			{
				string[] connectionStringParamParts = connectionStringParam.Split(new[] { '=' }, 2);
				if (connectionStringParamParts.Length == 2)
				{
					string key = connectionStringParamParts[0].Trim();
					string value = connectionStringParamParts[1].Trim();
					// Spaces are removed and the key is upper-cased, so "User Id", "userid" and
					// "USER ID" all match; unknown keys are ignored and a repeated key keeps its
					// last value.
					switch (key.Replace(" ", string.Empty).ToUpper())
					{
						case "USERID":
						case "UID":
							idUser = value;
							break;
						case "PASSWORD":
						case "PWD":
							password = value;
							break;
						case "DATASOURCE":
							dataSource = value;
							break;
					}
				}
			}

			if (idUser == null)
				throw new ApplicationException("В строке подключения не задан параметр 'User Id'.");

			if (password == null)
				throw new ApplicationException("В строке подключения не задан параметр 'Password'.");

			if (dataSource == null)
				throw new ApplicationException("В строке подключения не задан параметр 'Data Source'.");

			_ConnectionString = connectionString;
			_TempPath = tempPath;
		}

		public void ExportObject()
		{
			_ExecuteCommand("OBJECTS.sql", "objects");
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

		/// <summary>
		/// Both scripts write to the same output file, because _ExecuteCommand strips
		/// "_IGNORE_BODY_TAG" from the file name.
		/// </summary>
		public void ExportBlob(bool ignoreBodyTag)
		{
			if (ignoreBodyTag)
			{
				_ExecuteCommand("BLOB_IGNORE_BODY_TAG.sql", "blob_data");
			}
			else
			{
				_ExecuteCommand("BLOB.sql", "blob_data");
			}
		}

		public void ExportAcl()
		{
			_ExecuteCommand("ACL.sql", "acl");
		}

		private void _ExecuteCommand(string queryFile, string tableName)
		{
			// Upper-casing lets _WriteBytes match "BLOB" in table names such as "blob_data".
			tableName = tableName.ToUpper();

			// The resource name is the namespace prefix plus the script name; a missing resource
			// gives null, and that becomes an InvalidDataException naming the file.
			string script = LoadResource("Dravodor.DatabaseConverter.Scripts.Oracle.Export." + queryFile);

			if (string.IsNullOrEmpty(script))
				throw new InvalidDataException(queryFile);

			// The loop ends through the break after a successful export, or through an exception.
			while (true)
			{
				try
				{
					using (OracleConnection conn = new OracleConnection(_ConnectionString))
					{
						conn.Open();
						_ExecuteCommand(conn, script, queryFile, tableName);
					}
				}
				catch (OracleException e)
				{
					// A timeout doubles the command timeout and runs the whole export again on a
					// new connection (300, 600, 1200 seconds and so on), while the doubled value
					// still fits in an int.
					if ((e.Number == -2 || e.Message.ToString().ToLower().Contains("timeout")) && _CommandTimeout <= int.MaxValue / 2)
					{
						_CommandTimeout *= 2;
						continue;
					}
					else
					{
						throw e;
					}
				}
				catch (Exception e)
				{
					throw e;
				}
				break;
			}
		}

		private string LoadResource(string file)
		{
			if (string.IsNullOrEmpty(file)) return null;

			Assembly assembly = Assembly.GetExecutingAssembly();
			using (Stream stream = assembly.GetManifestResourceStream(file))
			{
				if (stream == null) return null;
				using (TextReader tr = new StreamReader(stream))
				{
					return tr.ReadToEnd();
				}
			}
		}

		/// <summary>
		/// When the flag is set on entry, no file is created; when it is set mid-read, the rows
		/// written so far stay in the file.
		/// </summary>
		private void _ExecuteCommand(OracleConnection connection, string script, string queryFile, string tableName)
		{
			if (_WizardForm != null && _WizardForm.Cancelled)
				return;

			using (OracleCommand cmd = connection.CreateCommand())
			{
				cmd.CommandText = script;
				cmd.CommandTimeout = _CommandTimeout;

				using (OracleDataReader reader = cmd.ExecuteReader())
				{
					// "BLOB.sql" and "BLOB_IGNORE_BODY_TAG.sql" both give "BLOB.txt", and
					// "OBJECTS.sql" gives "OBJECTS.txt"; append is false, so a timeout retry
					// rewrites the file from the start.
					string fileName = Path.GetFileNameWithoutExtension(queryFile.Replace("STREAM", "BLOB")) + ".txt";
                    fileName = fileName.Replace("_IGNORE_BODY_TAG", "");
					string tempFile = Path.Combine(_TempPath, fileName);
					long records = 0;
					using (StreamWriter sw = new StreamWriter(tempFile, false) { NewLine = "\r\n" }) // lines end with CR LF, as the importers read them
					{

						while (reader.Read())
						{
							if (_WizardForm != null && _WizardForm.Cancelled)
								return;

							records++;

							int fieldCount = reader.FieldCount;
							// Fields are separated by commas with none after the last one; a
							// DBNull value becomes an empty field, because Convert.ToString
							// returns an empty string for it.
							for (int i = 0; i < reader.FieldCount; i++)
							{
								object value = reader.GetValue(i);
								// Booleans are written as 1 or 0.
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
									// Other values are written in the invariant culture, so no
									// decimal comma shifts the columns; text values come quoted
									// and escaped from the scripts.
									sw.Write(Convert.ToString(value, CultureInfo.InvariantCulture));
								}

								if (i + 1 != fieldCount)
									sw.Write(",");
							}
							sw.WriteLine();
						}
					}
				}
			}
		}


		/// <summary>
		/// For tables whose name contains BLOB or STREAM, the bytes go to their own file and the
		/// row gets the relative path; other tables get two uppercase hex digits per byte, so
		/// {0x0A, 0xFF} becomes "0AFF".
		/// </summary>
		private void _WriteBytes(StreamWriter sw, byte[] data, string tableName)
		{
			if (tableName.Contains("BLOB") || tableName.Contains("STREAM"))
			{
				// Публикуем значение счетчика в локальную переменную и инкрементируем счетчик
				long blobCounter = _BlobCounter;
				_BlobCounter++;

				// A new folder is started on the first blob of this instance and at every 500th
				// counter value, named after the hex hash of a new Guid under the table name, such
				// as "BLOB_DATA\1A2B3C".
				if (string.IsNullOrEmpty(_CurrentBlobDir) || blobCounter % BlobPerDirSplitCount == 0)
				{
					_CurrentBlobDir = Path.Combine(tableName, Guid.NewGuid().GetHashCode().ToString("X"));
				}

				// Создаем папку под бинарные данные
				Directory.CreateDirectory(Path.Combine(_TempPath, _CurrentBlobDir));

				// Создаем под бинарные данные
				string fileName = blobCounter.ToString() + ".bin";
				// With counter 7 the path is "BLOB_DATA\1A2B3C\7.bin", which is written to the row
				// as "BLOB_DATA\\1A2B3C\\7.bin".
				string relativePath = Path.Combine(_CurrentBlobDir, fileName);
				// Сохраняем в файл
				using (FileStream fs = new FileStream(Path.Combine(_TempPath, relativePath), FileMode.Create, FileAccess.Write, FileShare.None,
				64 * 4096))
				{
					fs.Write(data, 0, data.Length);
				}
				// Записываем в таблицу строку для блоба
				sw.Write(relativePath.Replace(@"\", @"\\"));
			}
			else
			{
				for (int i = 0; i < data.Length; i++)
				{
					sw.Write(string.Format("{0:X2}", data[i]));
				}
			}
		}

	}
}
