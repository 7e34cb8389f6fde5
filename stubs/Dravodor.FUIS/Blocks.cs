// Small working replacement for Dravodor.FUIS.ActionProgress and Dravodor.FUIS.Wizard.Blocks: a
// confirmation page that lists what will be done, and a page that runs its own action off the UI
// thread with a progress bar.
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

using Dravodor.FUIS.ActionProgress;
using Dravodor.FUIS.ErrorUI;

namespace Dravodor.FUIS.ActionProgress
{
    public interface INotificatable
    {
        string Description { set; }

        /// <summary>
        /// From 0 to 100.
        /// </summary>
        double Progress { get; set; }

        bool CanCancel { set; }
    }

    public interface IAction
    {
        string Description { get; }
        void BeginTransaction();
        void CommitTransaction();
        void RollbackTransaction();
        void Perform(INotificatable notificatable);
    }
}

namespace Dravodor.FUIS.Wizard.Blocks
{
    public interface IActionsConfirmationPageSupplier
    {
        string[] ActionConfirmationDescriptions { get; }
    }

    /// <summary>
    /// Shows the supplier's descriptions (the page itself) when the page is shown.
    /// </summary>
    public class ActionsConfirmationPage : Page
    {
        private readonly TextBox _DescriptionsTextBox = new TextBox { Name = "DescriptionsTextBox", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };

        public ActionsConfirmationPage()
        {
            Controls.Add(_DescriptionsTextBox);
        }

        protected override void OnPageShown(ShowEventArgs e)
        {
            var supplier = this as IActionsConfirmationPageSupplier;
            if (supplier != null)
                _DescriptionsTextBox.Text = string.Join(Environment.NewLine + Environment.NewLine, supplier.ActionConfirmationDescriptions).Replace("\n", Environment.NewLine).Replace("\r\r", "\r");
            base.OnPageShown(e);
        }
    }

    /// <summary>
    /// Runs the page's own action (the page itself) when it is shown: BeginTransaction, Perform off
    /// the UI thread, then CommitTransaction, or RollbackTransaction and the error shown. Next is
    /// enabled when it ends.
    /// </summary>
    public class ActionsPage : Page, INotificatable
    {
        private readonly Label _DescriptionLabel = new Label { Name = "DescriptionLabel", AutoSize = false, Location = new Point(12, 20), Size = new Size(360, 40) };
        private readonly ProgressBar _ProgressBar = new ProgressBar { Name = "ProgressBar", Location = new Point(12, 70), Size = new Size(360, 23), Minimum = 0, Maximum = 100 };
        private double _Progress;

        public ActionsPage()
        {
            Controls.Add(_DescriptionLabel);
            Controls.Add(_ProgressBar);
        }

        protected override void OnPageShown(ShowEventArgs e)
        {
            base.OnPageShown(e);
            var action = this as IAction;
            if (action == null)
                return;
            var master = Master;
            master.NextEnabled = false;
            master.BackEnabled = false;
            master.Cancelled = false;
            master.ActionRunning = true;
            _Progress = 0;
            _ProgressBar.Value = 0;
            _DescriptionLabel.Text = action.Description;
            var thread = new Thread(() =>
            {
                Exception error = null;
                try
                {
                    action.BeginTransaction();
                    action.Perform(this);
                    action.CommitTransaction();
                }
                catch (Exception exc)
                {
                    error = exc;
                    try
                    {
                        action.RollbackTransaction();
                    }
                    catch
                    {
                        // the first error is the one shown
                    }
                }
                _OnUIThread(() =>
                {
                    master.ActionRunning = false;
                    master.CancelEnabled = true;
                    master.NextEnabled = true;
                    if (error != null)
                        ExceptionForm.ShowException(error.Message, error.ToString(), action.Description);
                });
            });
            thread.IsBackground = true;
            thread.CurrentCulture = Thread.CurrentThread.CurrentCulture;
            thread.CurrentUICulture = Thread.CurrentThread.CurrentUICulture;
            thread.Start();
        }

        private void _OnUIThread(Action work)
        {
            if (InvokeRequired)
                BeginInvoke(work);
            else
                work();
        }

        string INotificatable.Description
        {
            set { _OnUIThread(() => _DescriptionLabel.Text = value); }
        }

        double INotificatable.Progress
        {
            get { return _Progress; }
            set
            {
                _Progress = Math.Max(0, Math.Min(100, value));
                var position = (int)_Progress;
                _OnUIThread(() => _ProgressBar.Value = position);
            }
        }

        bool INotificatable.CanCancel
        {
            set { }
        }
    }
}
