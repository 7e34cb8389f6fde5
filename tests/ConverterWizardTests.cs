/*
 * Checks the wizard's page flow and input rules without a database: which page each mode leads to,
 * when Next is enabled on the type, connection and folder pages, and the exit code on Cancel. It
 * also covers connection-string preparation and the logger. Most tests drive MainForm through
 * WizardDriver; the exit-code test calls Program.Main by reflection and uses a WinForms timer to
 * click Cancel once the form is open.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using Dravodor.DatabaseConverter;
using Dravodor.DatabaseConverter.Pages;
using Xunit;

namespace Backend.Tests
{
    public class ConverterWizardTests
    {
        [Fact]
        public void StartShowsWelcomeThenModeChoiceAndEachChoiceSetsItsChain()
        {
            using (var wizard = new WizardDriver())
            {
                Assert.IsType<WelcomePage>(wizard.Page);
                wizard.Next();
                Assert.IsType<ChooseConvertMode>(wizard.Page);

                // With no mode checked, Next leads to the page that converts between two
                // databases.
                wizard.Next();
                Assert.IsType<ChooseTypeSourceAndDestinationDBPage>(wizard.Page);
                wizard.Back();

                wizard.Control<RadioButton>("_UploadToDiskRadioButton").Checked = true;
                wizard.Next();
                Assert.IsType<Dravodor.DatabaseConverter.Pages.Upload.ChooseFolderPath>(wizard.Page);
                wizard.Back();

                wizard.Control<RadioButton>("_LoadFromDiskRadioButton").Checked = true;
                wizard.Next();
                Assert.IsType<Dravodor.DatabaseConverter.Pages.Load.ChooseFolderPath>(wizard.Page);
            }
        }

        [Fact]
        public void CancelEndsTheProgramWithExitCodeTwo()
        {
            // A WinForms timer ticks on the message loop that Main runs, so the check happens
            // inside Main's loop; it stops after one click so Cancel isn't pressed again.
            var timer = new Timer { Interval = 200 };
            timer.Tick += (sender, e) =>
            {
                var form = Application.OpenForms.OfType<MainForm>().FirstOrDefault();
                if (form != null)
                {
                    timer.Stop();
                    ((Button)form.Controls.Find("CancelButton", true)[0]).PerformClick();
                }
            };
            timer.Start();
            // Main is static and non-public, so it is found by reflection; Invoke returns its
            // boxed int result, expected to be 2 after Cancel.
            var main = typeof(MainForm).Assembly.GetType("Dravodor.DatabaseConverter.Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            Assert.Equal(2, main.Invoke(null, null));
        }

        [Fact]
        public void TypePageOffersValidDestinationsAndWarnsForMySqlToMSSQL()
        {
            using (var wizard = new WizardDriver())
            {
                wizard.Next();
                wizard.Next();
                Assert.True(wizard.NextEnabled);
                var source = wizard.Control<ComboBox>("_SourceTypeComboBox");
                var destination = wizard.Control<ComboBox>("_DestinationTypeComboBox");
                var warning = wizard.Control<Label>("_WarningLabel");

                // Opening the source list clears the choice, so Next is disabled until both types
                // are picked again.
                WizardDriver.Raise(source, "OnDropDown");
                Assert.False(wizard.NextEnabled);
                source.SelectedItem = DatabaseItem.MySQL;
                WizardDriver.Raise(destination, "OnDropDown");
                // For a MySQL source the destinations offered are MSSQL and Oracle, in that order,
                // and not MySQL itself.
                Assert.Equal(new object[] { DatabaseItem.MSSQL, DatabaseItem.Oracle }, destination.Items.Cast<object>());
                destination.SelectedItem = DatabaseItem.Oracle;
                Assert.True(wizard.NextEnabled);
                Assert.False(warning.Visible);
                destination.SelectedItem = DatabaseItem.MSSQL;
                // The warning appears only for the MySQL to MSSQL pair.
                Assert.True(warning.Visible);

                // The source changed with the keys, the list not opened: MSSQL to MSSQL may run,
                // but the destination is chosen again.
                source.SelectedItem = DatabaseItem.MSSQL;
                Assert.False(wizard.NextEnabled);
                Assert.Empty(destination.Items);
            }
        }

        [Fact]
        public void ConnectionPageNeedsBothStringsAndConfirmationStaysOnFailedConnection()
        {
            using (var wizard = new WizardDriver())
            {
                wizard.Next();
                wizard.Next();
                wizard.Next();
                Assert.IsType<ChooseSourceAndDestinationDBPage>(wizard.Page);
                var source = wizard.Control<TextBox>("_SourceTextBox");
                // The source box starts with a default SQL Server style string.
                Assert.StartsWith("Data Source=", source.Text);
                source.Text = string.Empty;
                Assert.False(wizard.NextEnabled);
                // Port 1 with Connect Timeout=2 makes the later connection attempt fail within
                // seconds.
                source.Text = "Data Source=127.0.0.1,1;Initial Catalog=none;User ID=sa;Password=x;Connect Timeout=2";
                Assert.True(wizard.NextEnabled);
                wizard.Next();
                Assert.IsType<ConfirmationPage>(wizard.Page);
                Assert.Contains("127.0.0.1,1", wizard.Control<TextBox>("DescriptionsTextBox").Text);

                wizard.Next();
                // A failed connection reports one error and leaves the wizard on the confirmation
                // page.
                Assert.StartsWith("Couldn't connect to source database.", wizard.Errors.Single());
                Assert.IsType<ConfirmationPage>(wizard.Page);
            }
        }

        [Fact]
        public void FolderPageEnablesNextOnlyForAnExistingFolder()
        {
            using (var wizard = new WizardDriver())
            {
                wizard.Next();
                wizard.Control<RadioButton>("_UploadToDiskRadioButton").Checked = true;
                wizard.Next();
                var path = wizard.Control<TextBox>("_PathTextBox");
                Assert.False(wizard.NextEnabled);
                // A path that doesn't exist yet keeps Next disabled, even though the folder could
                // be created.
                path.Text = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                Assert.False(wizard.NextEnabled);
                path.Text = Path.GetTempPath();
                Assert.True(wizard.NextEnabled);
            }
        }

        [Fact]
        public void PreparedMySqlConnectionStringDropsEmbeddedAndAddsSslMode()
        {
            // Embedded=true is removed and SslMode=Preferred is added when absent; the comparison
            // ignores case.
            Assert.Equal("server=h;sslmode=preferred", MySQLHelper.GetPreparedConnectionString("Server=h;Embedded=true", DatabaseType.MySql), ignoreCase: true);
            // Embedded with another value is kept, and an SslMode already given is left as it is.
            Assert.Equal("Server=h;Embedded=maybe;SslMode=Required", MySQLHelper.GetPreparedConnectionString("Server=h;Embedded=maybe;SslMode=Required", DatabaseType.MySql));
            // MSSQL strings are returned unchanged.
            Assert.Equal("Data Source=h", MySQLHelper.GetPreparedConnectionString("Data Source=h", DatabaseType.MSSQL));
        }

        [Fact]
        public void LoggerWritesEachMessageToItsFile()
        {
            var folder = Path.Combine(Path.GetTempPath(), "Dravodor-On-Line");
            // One second earlier, so a file written within the same second isn't filtered out by
            // timestamp granularity.
            var start = DateTime.Now.AddSeconds(-1);
            var message = "message " + Guid.NewGuid();
            using (var logger = new Logger())
            {
                logger.Log(message);
            }
            // Other runs may leave files in the folder, so the log is found by write time and by
            // this test's unique message.
            var log = new DirectoryInfo(folder).GetFiles("DatabaseConverter.*.log").Where(f => f.LastWriteTime >= start).Single(f => File.ReadAllText(f.FullName).Contains(message));
            // Each line starts with a bracketed timestamp in the form [yyyy.MM.dd HH.mm.ss].
            Assert.Matches(@"^\[\d{4}\.\d\d\.\d\d \d\d\.\d\d\.\d\d\] message ", File.ReadAllText(log.FullName));
        }
    }
}
