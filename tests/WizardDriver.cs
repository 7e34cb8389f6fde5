using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

using Dravodor.DatabaseConverter;
using Dravodor.FUIS.ErrorUI;
using Dravodor.FUIS.Wizard;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Backend.Tests
{
    /// <summary>
    /// Drives the converter's window as a user would: its buttons and the controls of its pages.
    /// </summary>
    internal sealed class WizardDriver : IDisposable
    {
        public readonly MainForm Form = new MainForm();

        /// <summary>
        /// The messages of the error dialogs shown, which the driver closes.
        /// </summary>
        public readonly List<string> Errors = new List<string>();

        private readonly Timer _ErrorWatch = new Timer { Interval = 100 };

        public WizardDriver()
        {
            _ErrorWatch.Tick += (sender, e) =>
            {
                foreach (var dialog in Application.OpenForms.OfType<ExceptionForm>().ToList())
                {
                    Errors.Add(dialog.Controls.Find("MessageLabel", true)[0].Text + Environment.NewLine + dialog.Controls.Find("DetailsTextBox", true)[0].Text);
                    dialog.Close();
                }
            };
            _ErrorWatch.Start();
            Form.Show();
            Pump();
        }

        public static void Pump()
        {
            for (int i = 0; i < 5; i++)
                Application.DoEvents();
        }

        public Page Page
        {
            get { return Find<Page>(Form); }
        }

        public bool NextEnabled
        {
            get { return Control<Button>("NextButton").Enabled; }
        }

        public void Next()
        {
            Control<Button>("NextButton").PerformClick();
            Pump();
        }

        public void Back()
        {
            Control<Button>("BackButton").PerformClick();
            Pump();
        }

        /// <summary>
        /// The control of that name on the window or its current page.
        /// </summary>
        public T Control<T>(string name) where T : Control
        {
            return (T)Form.Controls.Find(name, true).Single();
        }

        /// <summary>
        /// Raises a control's protected event method, as the user's action does.
        /// </summary>
        public static void Raise(Control control, string method)
        {
            control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(EventArgs) }, null).Invoke(control, new object[] { EventArgs.Empty });
            Pump();
        }

        /// <summary>
        /// Waits, pumping messages, until the condition holds.
        /// </summary>
        public static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            var end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                System.Threading.Thread.Sleep(20);
            }
        }

        private static T Find<T>(Control parent) where T : Control
        {
            foreach (Control child in parent.Controls)
            {
                if (child is T)
                    return (T)child;
                var found = Find<T>(child);
                if (found != null)
                    return found;
            }
            return null;
        }

        /// <summary>
        /// Presses Next on a progress page and waits until its action has ended.
        /// </summary>
        public void RunProgress()
        {
            Next();
            WaitFor(() => NextEnabled);
        }

        public void Dispose()
        {
            _ErrorWatch.Dispose();
            Form.Dispose();
        }
    }
}
