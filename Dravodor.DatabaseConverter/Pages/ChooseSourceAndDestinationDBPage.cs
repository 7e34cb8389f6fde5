/*
 * Shows one connection string box for the source database and one for the destination, each filled
 * with a template for the type chosen on the earlier type page. On each show the chosen types are
 * compared with those last seen, and a box is reset only when its type changed, so edits survive
 * going back and forth. Typing stores the text and enables Next only while both boxes hold text.
 * The public properties hand the stored strings and their types to MySQLHelper.
 */
using System;
using System.Windows.Forms;
using Dravodor.FUIS.Wizard;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider;

namespace Dravodor.DatabaseConverter.Pages
{
    public partial class ChooseSourceAndDestinationDBPage
        : Page
    {
        /// <summary>
        /// Set on every show from the wizard's earlier pages. The connection string properties read
        /// the types from it, so they need the page to have been shown at least once.
        /// </summary>
        public ChooseTypeSourceAndDestinationDBPage _ChooseTypeSourceAndDestinationDBPage;
        /// <summary>
        /// The type the source box was last filled for. It holds the enum's default value until the
        /// first show.
        /// </summary>
        private DatabaseType _LastSourceType;
        private DatabaseType _LastDestinationType;
        private string _SourceConnectionString;                        
        private string _DestinationConnectionString;        

        public ChooseSourceAndDestinationDBPage()
        {
            InitializeComponent();
        }

        protected override void OnPageShown(ShowEventArgs e)
        {
             _ChooseTypeSourceAndDestinationDBPage = (ChooseTypeSourceAndDestinationDBPage)GetPreviousPage(typeof(ChooseTypeSourceAndDestinationDBPage));

            base.OnPageShown(e);

            if (_LastSourceType != _ChooseTypeSourceAndDestinationDBPage.SourceType)
            {
                // The handler is attached only on the first fill, while the last type is still the
                // default. It is attached before the text is set, so assigning the template
                // already runs it and stores the string.
                if (_LastSourceType == default(DatabaseType))
                {
                    _SourceTextBox.TextChanged += _SourceTextBox_TextChanged;
                }

                // A type outside these three cases leaves the label and text as they were, but the
                // type is still recorded below.
                switch (_ChooseTypeSourceAndDestinationDBPage.SourceType)
                {
                    case DatabaseType.MSSQL:
                        _SourceLabel.Text = Resource.ConnectionStringToMSSQLText;
                     
                        _SourceTextBox.Text = Resource.BaseMSSQLConnectionString;
                        
                        break;
                    case DatabaseType.MySql:

                        _SourceLabel.Text = Resource.ConnectionStringToMySqlText;

                        _SourceTextBox.Text = Resource.BaseMySQLConnectionString;

                        break;
                    case DatabaseType.Oracle:

                        _SourceLabel.Text = Resource.ConnectionStringToOracleText;

                        _SourceTextBox.Text = Resource.BaseOracleConnectionString;

                        break;
                }

                _LastSourceType = _ChooseTypeSourceAndDestinationDBPage.SourceType;
            }

            if (_LastDestinationType != _ChooseTypeSourceAndDestinationDBPage.DestinationType)
            {
                if (_LastDestinationType == default(DatabaseType))
                {
                    _DestinationTextBox.TextChanged += _DestinationTextBox_TextChanged;                   
                }

                switch (_ChooseTypeSourceAndDestinationDBPage.DestinationType)
                {
                    case DatabaseType.MSSQL:
                        _DestinationLabel.Text = Resource.ConnectionStringToMSSQLText;

                        _DestinationTextBox.Text = Resource.BaseMSSQLConnectionString;

                        break;
                    case DatabaseType.MySql:

                        _DestinationLabel.Text = Resource.ConnectionStringToMySqlText;

                        _DestinationTextBox.Text = Resource.BaseMySQLConnectionString;

                        break;
                    case DatabaseType.Oracle:

                        _DestinationLabel.Text = Resource.ConnectionStringToOracleText;

                        _DestinationTextBox.Text = Resource.BaseOracleConnectionString;

                        break;
                }

                _LastDestinationType = _ChooseTypeSourceAndDestinationDBPage.DestinationType;
            }
        }

        private void _DestinationTextBox_TextChanged(object sender, EventArgs e)
        {
            _DestinationConnectionString = _DestinationTextBox.Text;
                       
            _ValidateNext();
        }

        private void _SourceTextBox_TextChanged(object sender, EventArgs e)
        {
            _SourceConnectionString = _SourceTextBox.Text;

            _ValidateNext();
        }

        #region Public Methods

        public string SourceConnectionString
        {
            get
            {
                // Returns what MySQLHelper.GetPreparedConnectionString makes of the last source
                // text together with the current source type.
                return MySQLHelper.GetPreparedConnectionString(_SourceConnectionString, _ChooseTypeSourceAndDestinationDBPage.SourceType);
            }
        }

        public string DestinationConnectionString
        {
            get
            {
                return MySQLHelper.GetPreparedConnectionString(_DestinationConnectionString, _ChooseTypeSourceAndDestinationDBPage.DestinationType);
            }
        }

        #endregion

        #region Private Methods

        private void _ValidateNext()
        {
            Master.NextEnabled = true;

            // Checks the boxes, not the stored strings. On the first show the source template
            // arrives while the destination box is still empty, so Next stays off until the
            // destination is filled a moment later.
            if (string.IsNullOrEmpty(_SourceTextBox.Text) || string.IsNullOrEmpty(_DestinationTextBox.Text))
            {
                Master.NextEnabled = false;
            }           
        }

        #endregion
    }
}
