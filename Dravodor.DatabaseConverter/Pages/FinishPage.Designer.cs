namespace Dravodor.DatabaseConverter.Pages
{
    partial class FinishPage
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.CheckBox _AgainCheckBox;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FinishPage));
            this._AgainCheckBox = new System.Windows.Forms.CheckBox();
            this.SuspendLayout();
            // 
            // _AgainCheckBox
            // 
            resources.ApplyResources(this._AgainCheckBox, "_AgainCheckBox");
            this._AgainCheckBox.Name = "_AgainCheckBox";
            this._AgainCheckBox.UseVisualStyleBackColor = true;
            // 
            // FinishPage
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._AgainCheckBox);
            this.Finished = true;
            this.Name = "FinishPage";
            this.PageLayout = Dravodor.FUIS.Wizard.PageLayout.Exterior;
            this.ValidatePage += new System.ComponentModel.CancelEventHandler(this.FinishPage_ValidatePage);
            this.Controls.SetChildIndex(this._AgainCheckBox, 0);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
