namespace Dravodor.DatabaseConverter.Pages.Upload
{
    using System;
    using System.ComponentModel;

    /// <summary>
    /// Chooses the type of the database and its connection string; the connection string template
    /// of the chosen type is filled in when the type changes.
    /// </summary>
    [Browsable(false), ToolboxItem(false)]
    public partial class ChooseSourceDB : Dravodor.FUIS.Wizard.Page
    {
        public ChooseSourceDB()
        {
            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            InitializeComponent();
            _TypeComboBox.Items.Add(DatabaseItem.MSSQL);
            _TypeComboBox.Items.Add(DatabaseItem.MySQL);
            _TypeComboBox.Items.Add(DatabaseItem.Oracle);
        }

        #region public properties

        /// <summary>
        /// The chosen type; Undefined until one is chosen.
        /// </summary>
        public DatabaseType SourceType { get; private set; }

        /// <summary>
        /// The text as entered, prepared by MySQLHelper for the chosen type.
        /// </summary>
        public string SourceConnectionString
        {
            get
            {
                return MySQLHelper.GetPreparedConnectionString(_ConnectionStringTextBox.Text, SourceType);
            }
        }

        #endregion

        #region protected methods

        protected override void OnPageShown(Dravodor.FUIS.Wizard.Page.ShowEventArgs e)
        {
            _ValidatePage();
        }

        #endregion

        #region private methods

        private void _TypeComboBox_SelectedValueChanged(object sender, EventArgs e)
        {
            var item = _TypeComboBox.SelectedItem as DatabaseItem;
            if (item == null || item.Tag == SourceType)
            {
                return;
            }
            SourceType = item.Tag;
            switch (SourceType)
            {
                case DatabaseType.MSSQL:
                    _ConnectionStringTextBox.Text = Resource.BaseMSSQLConnectionString;
                    break;
                case DatabaseType.MySql:
                    _ConnectionStringTextBox.Text = Resource.BaseMySQLConnectionString;
                    break;
                case DatabaseType.Oracle:
                    _ConnectionStringTextBox.Text = Resource.BaseOracleConnectionString;
                    break;
            }
            _ValidatePage();
        }

        private void _ConnectionStringTextBox_TextChanged(object sender, EventArgs e)
        {
            _ValidatePage();
        }

        /// <summary>
        /// Next is enabled only with a type chosen and a connection string entered.
        /// </summary>
        private void _ValidatePage()
        {
            Master.NextEnabled = SourceType != DatabaseType.Undefined && !string.IsNullOrEmpty(_ConnectionStringTextBox.Text);
        }

        #endregion
    }
}
