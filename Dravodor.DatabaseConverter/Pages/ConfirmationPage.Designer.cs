namespace Dravodor.DatabaseConverter.Pages
{
    partial class ConfirmationPage
    {
        private System.ComponentModel.IContainer components = null;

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
            this.SuspendLayout();
            // 
            // ConfirmationPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Name = "ConfirmationPage";
            this.ValidatePage += new System.ComponentModel.CancelEventHandler(this.ConfirmationPage_ValidatePage);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
