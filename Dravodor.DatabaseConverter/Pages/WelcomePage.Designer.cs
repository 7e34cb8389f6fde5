namespace Dravodor.DatabaseConverter.Pages
{
    partial class WelcomePage
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label _InfoLabel;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(WelcomePage));
            this._InfoLabel = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // _InfoLabel
            // 
            resources.ApplyResources(this._InfoLabel, "_InfoLabel");
            this._InfoLabel.Name = "_InfoLabel";
            // 
            // WelcomePage
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._InfoLabel);
            this.Name = "WelcomePage";
            this.PageLayout = Dravodor.FUIS.Wizard.PageLayout.Exterior;
            this.Controls.SetChildIndex(this._InfoLabel, 0);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
