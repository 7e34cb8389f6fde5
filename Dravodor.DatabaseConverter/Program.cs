using System;
using System.Windows.Forms;
using Dravodor.TemplateLibrary.IO;
using System.Threading;
using Dravodor.FUIS.Localization;
using Dravodor.FUIS.ErrorUI;

namespace Dravodor.DatabaseConverter
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread()]
        static int Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            
            try {
                // Both calls run before the form is built, so its texts load in the chosen
                // language.
                LocalizationManager.SetSupportedApplicationLocales(new[] { "en", "ru", "uk" });
                LocalizationManager.ApplyLocalizationSettingsToCurrentThread();
                Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
                var form = new MainForm();
                // Exit code is 0 when the wizard ends with OK, 2 for any other result, and 1 if
                // anything here throws.
                return form.ShowDialog() == DialogResult.OK ? 0 : 2;
            } catch(Exception) {
                return 1;
            }
        }

        /// <summary>
        /// An exception on the UI thread is shown, then the program ends with exit code 1 rather
        /// than going on in a broken state.
        /// </summary>
        static void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            ExceptionForm.ShowException(e.Exception.Message, e.Exception.ToString(), Application.ProductName);
            Environment.Exit(1);
        }
    }
}
