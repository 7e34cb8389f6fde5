namespace Dravodor.DatabaseConverter.Pages
{
    partial class ChooseSourceAndDestinationDBPage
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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ChooseSourceAndDestinationDBPage));
            this._SourceLabel = new System.Windows.Forms.Label();
            this._SourceTextBox = new System.Windows.Forms.TextBox();
            this._DestinationLabel = new System.Windows.Forms.Label();
            this._DestinationTextBox = new System.Windows.Forms.TextBox();
            this._AttentionLabel = new System.Windows.Forms.Label();
            this._AttentionPictureBox = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this._AttentionPictureBox)).BeginInit();
            this.SuspendLayout();
            // 
            // _SourceLabel
            // 
            resources.ApplyResources(this._SourceLabel, "_SourceLabel");
            this._SourceLabel.Name = "_SourceLabel";
            // 
            // _SourceTextBox
            // 
            resources.ApplyResources(this._SourceTextBox, "_SourceTextBox");
            this._SourceTextBox.Name = "_SourceTextBox";
            // 
            // _DestinationLabel
            // 
            resources.ApplyResources(this._DestinationLabel, "_DestinationLabel");
            this._DestinationLabel.Name = "_DestinationLabel";
            // 
            // _DestinationTextBox
            // 
            resources.ApplyResources(this._DestinationTextBox, "_DestinationTextBox");
            this._DestinationTextBox.Name = "_DestinationTextBox";
            // 
            // _AttentionLabel
            // 
            resources.ApplyResources(this._AttentionLabel, "_AttentionLabel");
            this._AttentionLabel.Name = "_AttentionLabel";
            // 
            // _AttentionPictureBox
            // 
            resources.ApplyResources(this._AttentionPictureBox, "_AttentionPictureBox");
            this._AttentionPictureBox.Name = "_AttentionPictureBox";
            this._AttentionPictureBox.TabStop = false;
            // 
            // ChooseSourceAndDestinationDBPage
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._AttentionPictureBox);
            this.Controls.Add(this._AttentionLabel);
            this.Controls.Add(this._DestinationTextBox);
            this.Controls.Add(this._DestinationLabel);
            this.Controls.Add(this._SourceTextBox);
            this.Controls.Add(this._SourceLabel);
            this.Name = "ChooseSourceAndDestinationDBPage";
            this.Controls.SetChildIndex(this._SourceLabel, 0);
            this.Controls.SetChildIndex(this._SourceTextBox, 0);
            this.Controls.SetChildIndex(this._DestinationLabel, 0);
            this.Controls.SetChildIndex(this._DestinationTextBox, 0);
            this.Controls.SetChildIndex(this._AttentionLabel, 0);
            this.Controls.SetChildIndex(this._AttentionPictureBox, 0);
            ((System.ComponentModel.ISupportInitialize)(this._AttentionPictureBox)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion

        private System.Windows.Forms.Label _SourceLabel;
        private System.Windows.Forms.TextBox _SourceTextBox;
        private System.Windows.Forms.Label _DestinationLabel;
        private System.Windows.Forms.TextBox _DestinationTextBox;
        private System.Windows.Forms.Label _AttentionLabel;
        private System.Windows.Forms.PictureBox _AttentionPictureBox;
    }
}
