/*
 * Lets the user pick an existing folder for an upload and keeps the wizard's Next button enabled
 * only while the path text box names one. UploadPath hands the raw text to later pages.
 */
namespace Dravodor.DatabaseConverter.Pages.Upload
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Windows.Forms;

    using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider;

    [Browsable(false), ToolboxItem(false)]
    public partial class ChooseFolderPath : Dravodor.FUIS.Wizard.Page
    {
        public ChooseFolderPath()
        {
            InitializeComponent();
        }

        #region public properties

        public string UploadPath
        {
            get
            {
                return _PathTextBox.Text;
            }
        }

        #endregion

        #region protected methods

        /// <summary>
        /// Revalidates each time the page is shown, since the folder may have been removed since
        /// the last visit.
        /// </summary>
        protected override void OnPageShown(Dravodor.FUIS.Wizard.Page.ShowEventArgs e)
        {
            _ValidatePage();
        }

        #region private methods

        private void _BrowseButton_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }
                // Setting Text raises TextChanged, which revalidates the page. A cancelled dialog
                // leaves the old text untouched.
                _PathTextBox.Text = dialog.SelectedPath;                
            }            
        }

        private void _ValidatePage()
        {
            // Next stays off for an empty path and for a path that is not an existing directory,
            // such as a file path.
            if (String.IsNullOrEmpty(UploadPath))
            {
                base.Master.NextEnabled = false;
                return;
            }
            if (!Directory.Exists(UploadPath))
            {
                base.Master.NextEnabled = false;
                return;
            }
            base.Master.NextEnabled = true;
        }
        #endregion



        private void _PathTextBox_TextChanged(object sender, EventArgs e)
        {
            _ValidatePage();
        }
        #endregion
    }
}
