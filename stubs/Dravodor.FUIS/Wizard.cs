// Small working replacement for Dravodor.FUIS.Wizard: a wizard window (Master) that shows a
// sequence of pages (Page) with Back / Next (Finish on a finished page) / Cancel.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Drawing;
using System.Windows.Forms;

namespace Dravodor.FUIS.Wizard
{
    public enum PageLayout
    {
        /// <summary>A page under the banner.</summary>
        Interior,
        /// <summary>A welcome or finish page: the side image instead of the banner.</summary>
        Exterior
    }

    public class Master : Form, IPersistComponentSettings
    {
        protected Panel WizardTop;
        protected PictureBox LogoPictureBox;
        protected Panel BottomPanel;
        private readonly PictureBox _SideBar;
        private readonly Panel _PagePanel;
        private readonly Button _BackButton;
        private readonly Button _NextButton;
        private readonly Button _CancelButton;
        private readonly List<Page> _Pages = new List<Page>();
        private int _Index = -1;
        private volatile bool _Cancelled;

        public Master()
        {
            WizardTop = new Panel { Dock = DockStyle.Top, Height = 60, BackgroundImageLayout = ImageLayout.Stretch };
            LogoPictureBox = new PictureBox { Dock = DockStyle.Right, Width = 60 };
            WizardTop.Controls.Add(LogoPictureBox);
            BottomPanel = new Panel { Dock = DockStyle.Bottom, Height = 44 };
            _BackButton = new Button { Name = "BackButton", Text = "< Back", Size = new Size(80, 26), Anchor = AnchorStyles.Right | AnchorStyles.Top };
            _NextButton = new Button { Name = "NextButton", Text = "Next >", Size = new Size(80, 26), Anchor = AnchorStyles.Right | AnchorStyles.Top };
            _CancelButton = new Button { Name = "CancelButton", Text = "Cancel", Size = new Size(80, 26), Anchor = AnchorStyles.Right | AnchorStyles.Top };
            BottomPanel.Controls.AddRange(new Control[] { _BackButton, _NextButton, _CancelButton });
            BottomPanel.Resize += (sender, e) => _LayoutButtons();
            _BackButton.Click += (sender, e) => _Back();
            _NextButton.Click += (sender, e) => _Next();
            _CancelButton.Click += (sender, e) => _Cancel();
            _SideBar = new PictureBox { Dock = DockStyle.Left, Width = 164, SizeMode = PictureBoxSizeMode.StretchImage, Visible = false };
            _PagePanel = new Panel { Dock = DockStyle.Fill };
            Controls.Add(_PagePanel);
            Controls.Add(_SideBar);
            Controls.Add(WizardTop);
            Controls.Add(BottomPanel);
            ClientSize = new Size(560, 400);
            _LayoutButtons();
        }

        private void _LayoutButtons()
        {
            var right = BottomPanel.ClientSize.Width - 10;
            _CancelButton.Location = new Point(right - 80, 9);
            _NextButton.Location = new Point(right - 176, 9);
            _BackButton.Location = new Point(right - 260, 9);
        }

        /// <summary>
        /// The image beside exterior pages.
        /// </summary>
        public Image SideBarImage
        {
            get { return _SideBar.Image; }
            set { _SideBar.Image = value; }
        }

        public bool NextEnabled
        {
            get { return _NextButton.Enabled; }
            set { _NextButton.Enabled = value; }
        }

        public bool CancelEnabled
        {
            get { return _CancelButton.Enabled; }
            set { _CancelButton.Enabled = value; }
        }

        internal bool BackEnabled
        {
            set { _BackButton.Enabled = value; }
        }

        /// <summary>
        /// Set when Cancel is pressed while a page's action runs; the action polls it.
        /// </summary>
        public bool Cancelled
        {
            get { return _Cancelled; }
            internal set { _Cancelled = value; }
        }

        internal bool ActionRunning { get; set; }

        /// <summary>
        /// Replaces the whole sequence and shows its first page.
        /// </summary>
        public void SetSequence(params Page[] pages)
        {
            _Pages.Clear();
            _AddPages(pages);
            _ShowPage(0);
        }

        /// <summary>
        /// Keeps the pages up to the current one and replaces those after it.
        /// </summary>
        public void SetSequence(Page current, params Page[] following)
        {
            var index = _Pages.IndexOf(current);
            _Pages.RemoveRange(index + 1, _Pages.Count - index - 1);
            _AddPages(following);
        }

        private void _AddPages(Page[] pages)
        {
            foreach (var page in pages)
            {
                page.Master = this;
                _Pages.Add(page);
            }
        }

        /// <summary>
        /// Shows the first page of the sequence of that type.
        /// </summary>
        public void MoveTo(Type pageType)
        {
            var index = _Pages.FindIndex(page => pageType.IsInstanceOfType(page));
            if (index >= 0)
                _ShowPage(index);
        }

        internal Page GetPreviousPage(Page page, Type pageType)
        {
            var index = _Pages.IndexOf(page);
            for (int i = index - 1; i >= 0; i--)
            {
                if (pageType.IsInstanceOfType(_Pages[i]))
                    return _Pages[i];
            }
            return null;
        }

        private void _ShowPage(int index)
        {
            var page = _Pages[index];
            _Index = index;
            _PagePanel.Controls.Clear();
            page.Dock = DockStyle.Fill;
            _PagePanel.Controls.Add(page);
            var exterior = page.PageLayout == PageLayout.Exterior;
            _SideBar.Visible = exterior;
            WizardTop.Visible = !exterior;
            _NextButton.Text = page.Finished ? "Finish" : "Next >";
            BackEnabled = index > 0 && !page.Finished;
            NextEnabled = true;
            CancelEnabled = true;
            page.RaisePageShown();
        }

        private void _Next()
        {
            var page = _Pages[_Index];
            var index = _Index;
            var validating = new CancelEventArgs();
            page.RaiseValidatePage(validating);
            if (validating.Cancel)
                return;
            page.RaiseValidatedPage();
            if (page.Finished)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
            else if (index + 1 < _Pages.Count)
            {
                _ShowPage(index + 1);
            }
        }

        private void _Back()
        {
            if (_Index > 0)
                _ShowPage(_Index - 1);
        }

        private void _Cancel()
        {
            if (ActionRunning)
            {
                Cancelled = true;
                return;
            }
            DialogResult = DialogResult.Cancel;
            Close();
        }

        #region IPersistComponentSettings

        public bool SaveSettings { get; set; }

        public string SettingsKey { get; set; }

        public void LoadComponentSettings()
        {
        }

        public void SaveComponentSettings()
        {
        }

        public void ResetComponentSettings()
        {
        }

        #endregion
    }

    public class Page : UserControl
    {
        public class ShowEventArgs : EventArgs
        {
        }

        public delegate void ShowEventHandler(object sender, ShowEventArgs e);

        public event ShowEventHandler PageShown;
        public event CancelEventHandler ValidatePage;
        public event EventHandler ValidatedPage;

        [Browsable(false)]
        public Master Master { get; internal set; }

        public PageLayout PageLayout { get; set; }

        /// <summary>
        /// A finished page ends the wizard: its Next button is Finish.
        /// </summary>
        public bool Finished { get; set; }

        /// <summary>
        /// The nearest earlier page of the sequence of that type, or null.
        /// </summary>
        public Page GetPreviousPage(Type pageType)
        {
            return Master.GetPreviousPage(this, pageType);
        }

        protected virtual void OnPageShown(ShowEventArgs e)
        {
            PageShown?.Invoke(this, e);
        }

        internal void RaisePageShown()
        {
            OnPageShown(new ShowEventArgs());
        }

        internal void RaiseValidatePage(CancelEventArgs e)
        {
            ValidatePage?.Invoke(this, e);
        }

        internal void RaiseValidatedPage()
        {
            ValidatedPage?.Invoke(this, EventArgs.Empty);
        }
    }
}
