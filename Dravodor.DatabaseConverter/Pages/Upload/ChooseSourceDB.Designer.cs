namespace Dravodor.DatabaseConverter.Pages.Upload
{
    partial class ChooseSourceDB
    {
        private System.ComponentModel.IContainer components = null;

        private System.Windows.Forms.Label _TypeLabel;
        private System.Windows.Forms.ComboBox _TypeComboBox;
        private System.Windows.Forms.Label _ConnectionStringLabel;
        private System.Windows.Forms.TextBox _ConnectionStringTextBox;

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
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ChooseSourceDB));
            this._TypeLabel = new System.Windows.Forms.Label();
            this._TypeComboBox = new System.Windows.Forms.ComboBox();
            this._ConnectionStringLabel = new System.Windows.Forms.Label();
            this._ConnectionStringTextBox = new System.Windows.Forms.TextBox();
            this.SuspendLayout();
            // 
            // _TypeLabel
            // 
            resources.ApplyResources(this._TypeLabel, "_TypeLabel");
            this._TypeLabel.Name = "_TypeLabel";
            // 
            // _TypeComboBox
            // 
            this._TypeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            resources.ApplyResources(this._TypeComboBox, "_TypeComboBox");
            this._TypeComboBox.Name = "_TypeComboBox";
            this._TypeComboBox.SelectedValueChanged += new System.EventHandler(this._TypeComboBox_SelectedValueChanged);
            // 
            // _ConnectionStringLabel
            // 
            resources.ApplyResources(this._ConnectionStringLabel, "_ConnectionStringLabel");
            this._ConnectionStringLabel.Name = "_ConnectionStringLabel";
            // 
            // _ConnectionStringTextBox
            // 
            resources.ApplyResources(this._ConnectionStringTextBox, "_ConnectionStringTextBox");
            this._ConnectionStringTextBox.Name = "_ConnectionStringTextBox";
            this._ConnectionStringTextBox.TextChanged += new System.EventHandler(this._ConnectionStringTextBox_TextChanged);
            // 
            // ChooseSourceDB
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this._ConnectionStringTextBox);
            this.Controls.Add(this._ConnectionStringLabel);
            this.Controls.Add(this._TypeComboBox);
            this.Controls.Add(this._TypeLabel);
            this.Name = "ChooseSourceDB";
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
