/*
 * First page of the wizard. The user picks one of three radio buttons, and when the page is
 * validated the matching chain of later pages is installed in the wizard. The wizard is read from
 * Master when the page is shown and used later when the page is validated, so the show event must
 * come first.
 */
using System;
using System.Windows.Forms;
using Dravodor.FUIS.Wizard;

namespace Dravodor.DatabaseConverter.Pages
{
    public class ChooseConvertMode
        : Page
    {
        private MainForm _Wizard;

        private System.ComponentModel.IContainer components;
        private RadioButton _ConvertFromOneBaseToAnotherRadioButton;
        private RadioButton _UploadToDiskRadioButton;
        private RadioButton _LoadFromDiskRadioButton;

        public ChooseConvertMode()
        {
            // Copies the thread's regional culture into its UI culture before InitializeComponent
            // runs, so the resource lookups there load text for that culture.
            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            InitializeComponent();
        }

        private void ChooseConvertMode_PageShown(object sender, Page.ShowEventArgs e)
        {
            _Wizard = Master as MainForm;
        }

        private void ChooseConvertMode_ValidatedPage(object sender, EventArgs e)
        {
            if (_ConvertFromOneBaseToAnotherRadioButton.Checked)
            {
                // SetSequence receives this page followed by the pages to walk next. Converting is
                // the default choice, because its radio button starts checked.
                _Wizard.SetSequence(this,
                                    new ChooseTypeSourceAndDestinationDBPage(),
                                    new ChooseSourceAndDestinationDBPage(),
                                    new ConfirmationPage(),
                                    new ProgressPage(),
                                    new FinishPage());
            }
            else
            if (_UploadToDiskRadioButton.Checked)
            {
                // Upload and Load each use the folder, database, progress and finish pages from
                // their own namespace.
                _Wizard.SetSequence(this,
                                    new Upload.ChooseFolderPath(),
                                    new Upload.ChooseSourceDB(),
                                    new Upload.ProgressPage(),
                                    new Upload.FinishPage());
            }
            else
            if (_LoadFromDiskRadioButton.Checked)
            {
                _Wizard.SetSequence(this,
                   new Load.ChooseFolderPath(),
                   new Load.ChooseDestinationDB(),
                   new Load.ProgressPage(),
                   new Load.FinishPage());
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ChooseConvertMode));
            this._ConvertFromOneBaseToAnotherRadioButton = new System.Windows.Forms.RadioButton();
            this._UploadToDiskRadioButton = new System.Windows.Forms.RadioButton();
            this._LoadFromDiskRadioButton = new System.Windows.Forms.RadioButton();
            this.SuspendLayout();
            // 
            // _ConvertFromOneBaseToAnotherRadioButton
            // 
            resources.ApplyResources(this._ConvertFromOneBaseToAnotherRadioButton, "_ConvertFromOneBaseToAnotherRadioButton");
            this._ConvertFromOneBaseToAnotherRadioButton.Checked = true;
            this._ConvertFromOneBaseToAnotherRadioButton.Name = "_ConvertFromOneBaseToAnotherRadioButton";
            this._ConvertFromOneBaseToAnotherRadioButton.TabStop = true;
            this._ConvertFromOneBaseToAnotherRadioButton.UseVisualStyleBackColor = true;
            // 
            // _UploadToDiskRadioButton
            // 
            resources.ApplyResources(this._UploadToDiskRadioButton, "_UploadToDiskRadioButton");
            this._UploadToDiskRadioButton.Name = "_UploadToDiskRadioButton";
            this._UploadToDiskRadioButton.UseVisualStyleBackColor = true;
            // 
            // _LoadFromDiskRadioButton
            // 
            resources.ApplyResources(this._LoadFromDiskRadioButton, "_LoadFromDiskRadioButton");
            this._LoadFromDiskRadioButton.Name = "_LoadFromDiskRadioButton";
            this._LoadFromDiskRadioButton.UseVisualStyleBackColor = true;
            // 
            // ChooseConvertMode
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._LoadFromDiskRadioButton);
            this.Controls.Add(this._UploadToDiskRadioButton);
            this.Controls.Add(this._ConvertFromOneBaseToAnotherRadioButton);
            this.Name = "ChooseConvertMode";
            this.PageShown += new Dravodor.FUIS.Wizard.Page.ShowEventHandler(this.ChooseConvertMode_PageShown);
            this.ValidatedPage += new System.EventHandler(this.ChooseConvertMode_ValidatedPage);
            this.Controls.SetChildIndex(this._ConvertFromOneBaseToAnotherRadioButton, 0);
            this.Controls.SetChildIndex(this._UploadToDiskRadioButton, 0);
            this.Controls.SetChildIndex(this._LoadFromDiskRadioButton, 0);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
