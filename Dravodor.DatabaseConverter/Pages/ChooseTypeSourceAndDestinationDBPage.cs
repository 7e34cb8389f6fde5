/*
 * Lets the user pick a source and a destination database type from two drop-down lists, and
 * exposes the picks as SourceType and DestinationType. Each list is refilled whenever it is
 * opened, and the destination list offers only the targets allowed for the selected source;
 * changing the source empties the destination list. After each change the page enables Next only
 * when both lists have a selection, and shows a warning for MySql to MSSQL.
 */
using System;
using System.Windows.Forms;
using Dravodor.FUIS.Wizard;
using Dravodor.JalmeZo.ApplicationServer.DatabaseProvider;

namespace Dravodor.DatabaseConverter.Pages
{
    public partial class ChooseTypeSourceAndDestinationDBPage
        : Page
    {
        public ChooseTypeSourceAndDestinationDBPage()
        {
            System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture;
            InitializeComponent();

            // Runs before the handlers are attached, so setting SelectedIndex here raises no
            // events. The properties are set directly to the starting pair, MSSQL to MySQL, and
            // each list holds just that one item.
            _InitStartValue();

            _SourceTypeComboBox.DropDown += _SourceTypeComboBox_DropDown;

            _DestinationTypeComboBox.DropDown += _DestinationTypeComboBox_DropDown;

            _SourceTypeComboBox.SelectedValueChanged += _SourceTypeComboBox_SelectedValueChanged;

            _DestinationTypeComboBox.SelectedValueChanged += _DestinationTypeComboBox_SelectedValueChanged;
        }

        private void _InitStartValue()
        {
            SourceType = DatabaseItem.MSSQL.Tag;
            _SourceTypeComboBox.Items.Add(DatabaseItem.MSSQL);
            _SourceTypeComboBox.SelectedIndex = 0;

            DestinationType = DatabaseItem.MySQL.Tag;
            _DestinationTypeComboBox.Items.Add(DatabaseItem.MySQL);
            _DestinationTypeComboBox.SelectedIndex = 0;
        }

        private void _SourceTypeComboBox_DropDown(object sender, EventArgs e)
        {
            // Opening the source list empties both lists, so neither has a selection and the
            // validation below turns Next off and hides the warning; the destination must then be
            // picked again. SourceType and DestinationType keep their old values until a new item
            // is chosen.
            _SourceTypeComboBox.Items.Clear();
            _DestinationTypeComboBox.Items.Clear();

            _ValidatePage();

            _SourceTypeComboBox.Items.Add(DatabaseItem.MSSQL);
            _SourceTypeComboBox.Items.Add(DatabaseItem.MySQL);
            _SourceTypeComboBox.Items.Add(DatabaseItem.Oracle);
        }

        private void _DestinationTypeComboBox_DropDown(object sender, EventArgs e)
        {
            _DestinationTypeComboBox.Items.Clear();

            _ValidatePage();

            var selected = _SourceTypeComboBox.SelectedItem;
            if (selected == null)
            {
                return;
            }

            var item = (DatabaseItem)selected;
            if (item == null)
            {
                return;
            }

            // MSSQL may go to any of the three types, including MSSQL itself. MySql and Oracle may
            // go only to the other two types. A source type outside these cases leaves the list
            // empty.
            switch (item.Tag)
            {
                case DatabaseType.MSSQL:
                    _DestinationTypeComboBox.Items.Add(DatabaseItem.MSSQL);
                    _DestinationTypeComboBox.Items.Add(DatabaseItem.MySQL);
                    _DestinationTypeComboBox.Items.Add(DatabaseItem.Oracle);
                    break;
                case DatabaseType.MySql:
                    _DestinationTypeComboBox.Items.Add(DatabaseItem.MSSQL);
                    _DestinationTypeComboBox.Items.Add(DatabaseItem.Oracle);
                    break;
                case DatabaseType.Oracle:
                    _DestinationTypeComboBox.Items.Add(DatabaseItem.MSSQL);
                    _DestinationTypeComboBox.Items.Add(DatabaseItem.MySQL);
                    break;
            }
        }

        private bool _ValidatePage()
        {
            bool enableNextButton = false;

            // SelectedItem is null after a list is cleared, which is how clearing turns Next off.
            if (_SourceTypeComboBox.SelectedItem != null && _DestinationTypeComboBox.SelectedItem != null)
            {
                enableNextButton = true;
            }

            Master.NextEnabled = enableNextButton;

            _SetVisibleWarningImageAndLabel(enableNextButton);

            return enableNextButton;
        }

        /// <summary>
        /// Validation runs again on every show, so returning to the page refreshes Next and the
        /// warning.
        /// </summary>
        protected override void OnPageShown(ShowEventArgs e)
        {
            _ValidatePage();
        }

        private void _DestinationTypeComboBox_SelectedValueChanged(object sender, EventArgs e)
        {
            var selected = _DestinationTypeComboBox.SelectedItem;

            if (selected == null)
            {
                return;
            }

            var item = (DatabaseItem)selected;
            if (item == null)
            {
                return;
            }

            // Only a real selection updates the property. A null selection left by clearing keeps
            // DestinationType as it was.
            DestinationType = item.Tag;

            _ValidatePage();
        }

        private void _SourceTypeComboBox_SelectedValueChanged(object sender, EventArgs e)
        {
            var selected = _SourceTypeComboBox.SelectedItem;

            if (selected == null)
            {
                return;
            }

            var item = (DatabaseItem)selected;
            if (item == null)
            {
                return;
            }

            SourceType = item.Tag;

            // A new source, chosen from the list or with the keys, clears the destination as
            // well, so no pair the source cannot be sent to stays selected.
            _DestinationTypeComboBox.Items.Clear();

            _ValidatePage();
        }

        #region Public Members

        /// <summary>
        /// Gets the type of the source db.
        /// </summary>
        /// <value>The type of the source db.</value>
        public DatabaseType SourceType { get; private set; }

        public DatabaseType DestinationType { get; private set; }
        #endregion

        private void _SetVisibleWarningImageAndLabel(bool enableNext)
        {
            _WarningPictureBox.Visible = _WarningLabel.Visible = false;

            // The warning depends on enableNext, so it never shows while a list is empty, even
            // though the properties still hold the old pair.
            if (enableNext && SourceType == DatabaseType.MySql && DestinationType == DatabaseType.MSSQL)
            {
                _WarningPictureBox.Visible = _WarningLabel.Visible = true;
            }
        }
    }
}
