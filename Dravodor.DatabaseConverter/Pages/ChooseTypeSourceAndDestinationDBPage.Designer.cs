namespace Dravodor.DatabaseConverter.Pages
{
    partial class ChooseTypeSourceAndDestinationDBPage
    {
        private System.ComponentModel.IContainer components;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ChooseTypeSourceAndDestinationDBPage));
            this._SourceTypeLabel = new System.Windows.Forms.Label();
            this._SourceTypeComboBox = new System.Windows.Forms.ComboBox();
            this._DestinationTypeLabel = new System.Windows.Forms.Label();
            this._DestinationTypeComboBox = new System.Windows.Forms.ComboBox();
            this._WarningPictureBox = new System.Windows.Forms.PictureBox();
            this._WarningLabel = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this._WarningPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // _SourceTypeLabel
            // 
            resources.ApplyResources(this._SourceTypeLabel, "_SourceTypeLabel");
            this._SourceTypeLabel.Name = "_SourceTypeLabel";
            // 
            // _SourceTypeComboBox
            // 
            this._SourceTypeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._SourceTypeComboBox.FormattingEnabled = true;
            resources.ApplyResources(this._SourceTypeComboBox, "_SourceTypeComboBox");
            this._SourceTypeComboBox.Name = "_SourceTypeComboBox";
            // 
            // _DestinationTypeLabel
            // 
            resources.ApplyResources(this._DestinationTypeLabel, "_DestinationTypeLabel");
            this._DestinationTypeLabel.Name = "_DestinationTypeLabel";
            // 
            // _DestinationTypeComboBox
            // 
            this._DestinationTypeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this._DestinationTypeComboBox.FormattingEnabled = true;
            resources.ApplyResources(this._DestinationTypeComboBox, "_DestinationTypeComboBox");
            this._DestinationTypeComboBox.Name = "_DestinationTypeComboBox";
            // 
            // _WarningPictureBox
            // 
            resources.ApplyResources(this._WarningPictureBox, "_WarningPictureBox");
            this._WarningPictureBox.Name = "_WarningPictureBox";
            this._WarningPictureBox.TabStop = false;
            // 
            // _WarningLabel
            // 
            resources.ApplyResources(this._WarningLabel, "_WarningLabel");
            this._WarningLabel.Name = "_WarningLabel";
            // 
            // ChooseTypeSourceAndDestinationDBPage
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._WarningLabel);
            this.Controls.Add(this._WarningPictureBox);
            this.Controls.Add(this._DestinationTypeComboBox);
            this.Controls.Add(this._DestinationTypeLabel);
            this.Controls.Add(this._SourceTypeComboBox);
            this.Controls.Add(this._SourceTypeLabel);
            this.Name = "ChooseTypeSourceAndDestinationDBPage";
            this.Controls.SetChildIndex(this._SourceTypeLabel, 0);
            this.Controls.SetChildIndex(this._SourceTypeComboBox, 0);
            this.Controls.SetChildIndex(this._DestinationTypeLabel, 0);
            this.Controls.SetChildIndex(this._DestinationTypeComboBox, 0);
            this.Controls.SetChildIndex(this._WarningPictureBox, 0);
            this.Controls.SetChildIndex(this._WarningLabel, 0);
            ((System.ComponentModel.ISupportInitialize)(this._WarningPictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label _SourceTypeLabel;
        private System.Windows.Forms.ComboBox _SourceTypeComboBox;
        private System.Windows.Forms.Label _DestinationTypeLabel;
        private System.Windows.Forms.ComboBox _DestinationTypeComboBox;
        private System.Windows.Forms.PictureBox _WarningPictureBox;
        private System.Windows.Forms.Label _WarningLabel;
    }
}
