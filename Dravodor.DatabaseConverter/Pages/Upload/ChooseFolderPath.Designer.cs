namespace Dravodor.DatabaseConverter.Pages.Upload
{
    partial class ChooseFolderPath
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label _PathLabel;
        private System.Windows.Forms.TextBox _PathTextBox;
        private System.Windows.Forms.Button _BrowseButton;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ChooseFolderPath));
            this._PathLabel = new System.Windows.Forms.Label();
            this._PathTextBox = new System.Windows.Forms.TextBox();
            this._BrowseButton = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // _PathLabel
            // 
            resources.ApplyResources(this._PathLabel, "_PathLabel");
            this._PathLabel.Name = "_PathLabel";
            // 
            // _PathTextBox
            // 
            resources.ApplyResources(this._PathTextBox, "_PathTextBox");
            this._PathTextBox.Name = "_PathTextBox";
            this._PathTextBox.TextChanged += new System.EventHandler(this._PathTextBox_TextChanged);
            // 
            // _BrowseButton
            // 
            resources.ApplyResources(this._BrowseButton, "_BrowseButton");
            this._BrowseButton.Name = "_BrowseButton";
            this._BrowseButton.UseVisualStyleBackColor = true;
            this._BrowseButton.Click += new System.EventHandler(this._BrowseButton_Click);
            // 
            // ChooseFolderPath
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._BrowseButton);
            this.Controls.Add(this._PathTextBox);
            this.Controls.Add(this._PathLabel);
            this.Name = "ChooseFolderPath";
            this.Controls.SetChildIndex(this._PathLabel, 0);
            this.Controls.SetChildIndex(this._PathTextBox, 0);
            this.Controls.SetChildIndex(this._BrowseButton, 0);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
