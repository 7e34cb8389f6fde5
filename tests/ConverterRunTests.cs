/*
 * Drives the converter's wizard from start to finish against a MariaDB server named by the
 * BACKEND_MYSQL variable. For Oracle, it records the SQL and sqlplus runs instead of using a live
 * server. Database drops and recreates a named database and returns its connection string. Source
 * fills one with fixed rows, Folder writes a text dump by hand, and Choose walks the pages that
 * pick mode, folder, database type and connection string. Each test then runs the progress page
 * and checks rows read back by Rows, the files written, or the statements captured by
 * TraceCapture. Several tests reuse the names backend_source and backend_target, and each call to
 * Database wipes them, so two such tests running at once would destroy each other's data.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

using Dravodor.DatabaseConverter;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider.MySQL.Schema;
using MySql.Data.MySqlClient;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Runs the converter's chains from its own pages against the MariaDB server named by the
    /// BACKEND_MYSQL setting (server, port, user and password; .ci/mariadb prints it).
    /// </summary>
    public class ConverterRunTests
    {
        /// <summary>
        /// The thirteen tables compared row by row after the save and load round trip; the Oracle
        /// save test expects the same count of text files.
        /// </summary>
        private static readonly string[] Tables = { "OBJECTS", "RELATION_DATA", "BOOL_DATA", "INT_DATA", "FLOAT_DATA", "CURRENCY_DATA", "SHORT_DATA", "INT64_DATA", "FILETIME_DATA", "DOUBLE_DATA", "STRING_DATA", "BLOB_DATA", "ACL" };
        /// <summary>
        /// OID of the row with ID 0; Source and Folder both write it, and the load tests expect it
        /// back as the first row.
        /// </summary>
        private const string Root = "FFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFFF";

        /// <summary>
        /// Fails the calling test through Assert.False instead of returning null or empty, so every
        /// MariaDB test stops with the same hint when the variable is missing.
        /// </summary>
        private static string Server
        {
            get
            {
                var server = Environment.GetEnvironmentVariable("BACKEND_MYSQL");
                Assert.False(string.IsNullOrEmpty(server), "BACKEND_MYSQL is not set: start MariaDB with .ci/mariadb");
                return server;
            }
        }

        /// <summary>
        /// The name is formatted into the SQL without quoting, so it must be a plain identifier;
        /// dropping and creating it on each call discards whatever an earlier test left there.
        /// </summary>
        private static string Database(string name)
        {
            using (var connection = new MySqlConnection(Server))
            using (var command = new MySqlCommand(string.Format("DROP DATABASE IF EXISTS {0}; CREATE DATABASE {0} DEFAULT CHARACTER SET utf8mb4", name), connection))
            {
                connection.Open();
                command.ExecuteNonQuery();
            }
            // Same server, user and password as Server, with the fresh database selected.
            return Server + ";Database=" + name;
        }

        private static void Execute(string connectionString, string sql, params object[] values)
        {
            using (var connection = new MySqlConnection(connectionString))
            using (var command = new MySqlCommand(sql, connection))
            {
                connection.Open();
                for (int i = 0; i < values.Length; i++)
                    command.Parameters.AddWithValue("@p" + i, values[i]);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Renders each row as its columns joined by '|', byte arrays as hyphenated hex and other
        /// values with the invariant culture, so the result doesn't depend on the ru-RU culture one
        /// test switches to. DBNull becomes an empty string, so a row with ID 5, an OID and three
        /// NULL columns reads "5|AAAA…|||". Ordering by the first column makes two databases
        /// holding the same rows give equal lists.
        /// </summary>
        private static List<string> Rows(string connectionString, string table)
        {
            using (var connection = new MySqlConnection(connectionString))
            using (var command = new MySqlCommand(string.Format("SELECT * FROM {0} ORDER BY 1", table), connection))
            {
                connection.Open();
                var rows = new List<string>();
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                        rows.Add(string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(i => reader.GetValue(i) is byte[] ? BitConverter.ToString((byte[])reader.GetValue(i)) : Convert.ToString(reader.GetValue(i), CultureInfo.InvariantCulture))));
                }
                return rows;
            }
        }

        /// <summary>
        /// A source holding the root object, objects with and without CATEGORY_ID, a relation,
        /// each value type, strings with commas, quotes and Cyrillic letters, two blobs and an ACL.
        /// </summary>
        private static string Source()
        {
            // Management builds the full schema and its indexes before any rows go in.
            var source = Database("backend_source");
            using (var management = new Management(source))
            {
                management.Create.All();
                management.CreateOrUpdateIndexes();
            }
            // NO_AUTO_VALUE_ON_ZERO makes an explicit 0 in an AUTO_INCREMENT column be stored as 0
            // instead of taking the next value, so the root row keeps ID 0; the other two rows
            // differ in which of the three trailing columns are NULL.
            Execute(source, "SET SESSION sql_mode = 'NO_AUTO_VALUE_ON_ZERO'; INSERT INTO OBJECTS VALUES (0, @p0, NULL, NULL, NULL), (1, @p1, 7, 0, 0), (2, @p2, NULL, 1, NULL)", Root, new string('A', 40), new string('B', 40));
            Execute(source, "INSERT INTO RELATION_DATA VALUES (1, 0, 4096, 1), (2, 1, 4096, 2)");
            Execute(source, "INSERT INTO BOOL_DATA VALUES (1, 1, 11, 0, 1); INSERT INTO INT_DATA VALUES (1, 1, 3, 0, -42); INSERT INTO FLOAT_DATA VALUES (1, 1, 4, 0, 1.5);" +
                " INSERT INTO CURRENCY_DATA VALUES (1, 1, 6, 0, 123456789012); INSERT INTO SHORT_DATA VALUES (1, 2, 2, 0, -7); INSERT INTO INT64_DATA VALUES (1, 2, 20, 0, 9007199254740993);" +
                " INSERT INTO FILETIME_DATA VALUES (1, 2, 64, 0, 133501788501724414); INSERT INTO DOUBLE_DATA VALUES (1, 2, 5, 0, 3.141592653589793), (2, 2, 5, 0, -0.001)");
            // The first string mixes a comma, double quotes and a backslash, and the second has a
            // comma and Cyrillic letters; both are bound as parameters, so the server stores them
            // without SQL escaping.
            Execute(source, "INSERT INTO STRING_DATA VALUES (1, 1, 30, 0, @p0), (2, 2, 31, 0, @p1)", "a, \"quoted\" \\ back", "Привет, мир");
            // Binary values are bound as parameters too, so the round trip compares their hex
            // forms from Rows.
            Execute(source, "INSERT INTO BLOB_DATA VALUES (1, 1, 258, 0, @p0), (2, 2, 258, 0, @p1); INSERT INTO ACL VALUES (1, @p2)", new byte[] { 0, 1, 2, 255 }, new byte[] { 10, 13, 44 }, new byte[] { 0x0A, 0xFF, 0x10 });
            return source;
        }

        /// <summary>
        /// Expects the wizard on its welcome page: Next to the mode page, check the mode, Next to
        /// the folder page, set the path, Next to the type and connection page, then fill it and
        /// stop. The folder must exist, or the folder page keeps Next disabled.
        /// </summary>
        private static void Choose(WizardDriver wizard, string mode, string folder, DatabaseItem type, string connectionString)
        {
            wizard.Next();
            wizard.Control<RadioButton>(mode).Checked = true;
            wizard.Next();
            wizard.Control<TextBox>("_PathTextBox").Text = folder;
            wizard.Next();
            wizard.Control<ComboBox>("_TypeComboBox").SelectedItem = type;
            wizard.Control<TextBox>("_ConnectionStringTextBox").Text = connectionString;
        }

        [Fact]
        public void SavedFolderLoadsBackIntoAnEmptyDatabaseUnchanged()
        {
            // Under ru-RU the decimal separator is a comma, which would clash with the comma
            // between fields if values like 1.5 were written with the current culture; the finally
            // block restores the thread's culture.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("ru-RU");
            try
            {
                var source = Source();
                // A fresh, uniquely named folder, so files from earlier runs can't satisfy the
                // checks.
                var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid())).FullName;
                using (var wizard = new WizardDriver())
                {
                    Choose(wizard, "_UploadToDiskRadioButton", folder, DatabaseItem.MySQL, source);
                    wizard.RunProgress();
                    Assert.Empty(wizard.Errors);
                    wizard.Next();
                    // Reaching the upload finish page shows the save ended without stopping on an
                    // error.
                    Assert.IsType<Dravodor.DatabaseConverter.Pages.Upload.FinishPage>(wizard.Page);
                }
                // The source keeps its category columns, so objects are written to OBJECTS2.txt
                // rather than the OBJECTS.txt that Folder writes, with the root row first.
                Assert.StartsWith("0," + Root, File.ReadAllLines(Path.Combine(folder, "OBJECTS2.txt"))[0]);
                // The second blob row starts with its ID, object ID, tag and user ID, followed by
                // the value.
                Assert.Contains("2,2,258,0,", File.ReadAllText(Path.Combine(folder, "BLOB.txt")));

                // The target has no tables at all; the load itself has to create them.
                var target = Database("backend_target");
                using (var wizard = new WizardDriver())
                {
                    Choose(wizard, "_LoadFromDiskRadioButton", folder, DatabaseItem.MySQL, target);
                    wizard.RunProgress();
                    Assert.Empty(wizard.Errors);
                    wizard.Next();
                    Assert.IsType<Dravodor.DatabaseConverter.Pages.Load.FinishPage>(wizard.Page);
                }
                // Every table must read back the same rows in the same order as the source.
                foreach (var table in Tables)
                    Assert.Equal(Rows(source, table), Rows(target, table));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        /// <summary>
        /// A folder as an Oracle source or a source without categories gives it: OBJECTS.txt (root
        /// row first), one relation and one string, and the other files empty.
        /// </summary>
        private static string Folder()
        {
            // Ten files are written empty, so the load finds every file it reads but has no rows
            // for those tables.
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid())).FullName;
            foreach (var name in new[] { "BOOL", "INT", "FLOAT", "CURRENCY", "SHORT", "INT64", "FILETIME", "DOUBLE", "BLOB", "ACL" })
                File.WriteAllText(Path.Combine(folder, name + ".txt"), string.Empty);
            // Only ID and OID for each object, on CRLF lines, with the root row first.
            File.WriteAllText(Path.Combine(folder, "OBJECTS.txt"), "0," + Root + "\r\n5," + new string('A', 40) + "\r\n");
            File.WriteAllText(Path.Combine(folder, "RELATION.txt"), "1,0,4096,5\r\n");
            // The value is in double quotes with a comma inside and backslash-escaped inner
            // quotes; once loaded it should read: it's, "x" y.
            File.WriteAllText(Path.Combine(folder, "STRING.txt"), "1,5,30,0,\"it's, \\\"x\\\" y\"\r\n");
            return folder;
        }

        [Fact]
        public void LoadingObjectsRecreatesTheRootRow()
        {
            var target = Database("backend_target");
            using (var wizard = new WizardDriver())
            {
                Choose(wizard, "_LoadFromDiskRadioButton", Folder(), DatabaseItem.MySQL, target);
                wizard.RunProgress();
                Assert.Empty(wizard.Errors);
            }
            // The root row is recreated with ID 0, and the three columns the file doesn't give
            // come back NULL, which Rows shows as empty fields.
            Assert.Equal(new[] { "0|" + Root + "|||", "5|" + new string('A', 40) + "|||" }, Rows(target, "OBJECTS"));
            Assert.Equal(new[] { "1|5|30|0|it's, \"x\" y" }, Rows(target, "STRING_DATA"));
        }

        /// <summary>
        /// The test holds a lock on ACL, so clearing the tables waits there; Cancel is pressed while
        /// it waits, then the lock is released.
        /// </summary>
        [Fact]
        public void CancelLetsTheRunningStepFinishAndStartsNoOther()
        {
            // The schema exists, and row 9 in OBJECTS and ACL gives the clearing step something to
            // remove.
            var target = Database("backend_target");
            using (var management = new Management(target))
            {
                management.Create.All();
            }
            Execute(target, "INSERT INTO OBJECTS (ID, OID) VALUES (9, @p0); INSERT INTO ACL VALUES (9, @p1)", new string('C', 40), new byte[] { 1 });
            // The lock is taken on a separate connection, so it blocks the converter's own
            // session.
            using (var holder = new MySqlConnection(target))
            using (var wizard = new WizardDriver())
            {
                holder.Open();
                Func<string, object> query = sql => new MySqlCommand(sql, holder).ExecuteScalar();
                Choose(wizard, "_LoadFromDiskRadioButton", Folder(), DatabaseItem.MySQL, target);
                // The converter's TRUNCATE TABLE ACL has to wait for this read lock.
                query("LOCK TABLES ACL READ");
                // Next from the type and connection page starts the load.
                wizard.Next();
                // Waits until the process list shows the truncate blocked, so Cancel is pressed
                // while that step is running.
                WizardDriver.WaitFor(() => Convert.ToInt32(query("SELECT COUNT(*) FROM information_schema.PROCESSLIST WHERE DB = 'backend_target' AND INFO = 'TRUNCATE TABLE ACL'")) == 1);
                wizard.Control<Button>("CancelButton").PerformClick();
                // Releasing the lock lets the truncate in flight finish; NextEnabled then shows
                // the run has ended.
                query("UNLOCK TABLES");
                WizardDriver.WaitFor(() => wizard.NextEnabled);
                Assert.Empty(wizard.Errors);
            }
            Assert.Empty(Rows(target, "ACL"));
            // OBJECTS is empty, so it was cleared before ACL and no load step ran after Cancel;
            // otherwise it would hold the root and row 5 from Folder.
            Assert.Empty(Rows(target, "OBJECTS"));
        }

        [Fact]
        public void LoadingIntoOracleSendsTheRowsAndDropsTablesThroughSqlplus()
        {
            // SqlplusRecorder keeps the arguments and output of sqlplus runs, and TraceCapture
            // keeps the statements sent through the provider.
            using (var sqlplus = new SqlplusRecorder())
            using (var trace = new TraceCapture())
            using (var wizard = new WizardDriver())
            {
                Choose(wizard, "_LoadFromDiskRadioButton", Folder(), DatabaseItem.Oracle, OracleProviderTests.ConnectionString);
                wizard.RunProgress();
                Assert.Empty(wizard.Errors);
                var text = trace.Text;
                // The OID goes in as a single-quoted literal with the explicit ID from the file.
                Assert.Contains("INSERT INTO OBJECTS (ID, OID) VALUES(5, 'AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA');", text);
                // Backslash escapes from the file are removed and the apostrophe is doubled for
                // the Oracle literal.
                Assert.Contains("INSERT INTO STRING_DATA (ID, OBJECTS_ID, TAGID, OBJECTS_USER_ID, VALUE) VALUES( 1, 5, 30, 0, 'it''s, \"x\" y' );", text);
                Assert.Contains("CREATE TABLE OBJECTS", text);
                // Dropping the tables goes through sqlplus rather than the traced connection.
                Assert.Contains("DROP TABLE OBJECTS PURGE;", sqlplus.Output);
                Assert.DoesNotContain("secret", sqlplus.Arguments);
            }
        }

        [Fact]
        public void SavingFromOracleWritesATextFileForEachTable()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "backend-" + Guid.NewGuid())).FullName;
            using (var trace = new TraceCapture())
            using (var wizard = new WizardDriver())
            {
                Choose(wizard, "_UploadToDiskRadioButton", folder, DatabaseItem.Oracle, OracleProviderTests.ConnectionString);
                wizard.RunProgress();
                Assert.Empty(wizard.Errors);
                Assert.Contains("SELECT ID, OID FROM OBJECTS ORDER BY ID", trace.Text);
            }
            // With no rows read, each of the thirteen tables still gets its text file.
            Assert.Equal(13, Directory.GetFiles(folder, "*.txt").Length);
        }

        [Fact]
        public void OracleConnectionStringWithoutUserStopsTheLoad()
        {
            using (var wizard = new WizardDriver())
            {
                // Password and Data Source are given but no User Id, so the run stops with a
                // single error.
                Choose(wizard, "_LoadFromDiskRadioButton", Folder(), DatabaseItem.Oracle, "Password=p;Data Source=s");
                wizard.RunProgress();
                Assert.StartsWith("В строке подключения не задан параметр 'User Id'.", wizard.Errors.Single());
            }
        }

        [Fact]
        public void ConvertingMySqlToOracleExportsFromMariaDBAndImportsIntoOracle()
        {
            var source = Source();
            // A source without categories: Oracle's OBJECTS has no CATEGORY_ID.
            Execute(source, "ALTER TABLE OBJECTS DROP COLUMN CATEGORY_ID, DROP COLUMN PARENT_ID, DROP COLUMN OWNER_ID");
            using (var trace = new TraceCapture())
            using (var wizard = new WizardDriver())
            {
                // Welcome page to mode page, then the default mode leads to the type page.
                wizard.Next();
                wizard.Next();
                var sourceType = wizard.Control<ComboBox>("_SourceTypeComboBox");
                // Opening the list is what fills its items; without it, the selection below would
                // find no matching item.
                WizardDriver.Raise(sourceType, "OnDropDown");
                sourceType.SelectedItem = DatabaseItem.MySQL;
                var destinationType = wizard.Control<ComboBox>("_DestinationTypeComboBox");
                WizardDriver.Raise(destinationType, "OnDropDown");
                destinationType.SelectedItem = DatabaseItem.Oracle;
                wizard.Next();
                // The Oracle connection string is shared with OracleProviderTests.
                wizard.Control<TextBox>("_SourceTextBox").Text = source;
                wizard.Control<TextBox>("_DestinationTextBox").Text = OracleProviderTests.ConnectionString;
                // Moves on to the confirmation page; RunProgress then runs the conversion from
                // there.
                wizard.Next();
                wizard.RunProgress();
                Assert.Empty(wizard.Errors);
                wizard.Next();
                Assert.IsType<Dravodor.DatabaseConverter.Pages.FinishPage>(wizard.Page);
                var text = trace.Text;
                // The object with ID 2 keeps its ID and OID in Oracle.
                Assert.Contains("INSERT INTO OBJECTS (ID, OID) VALUES(2, 'BBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBBB');", text);
                // The Cyrillic string, with its comma, arrives unchanged inside the Oracle
                // literal.
                Assert.Contains("VALUES( 2, 2, 31, 0, 'Привет, мир' );", text);
                Assert.Contains("CREATE TABLE OBJECTS", text);
            }
        }
    }
}
