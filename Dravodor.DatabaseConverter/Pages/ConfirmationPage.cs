/*
 * Checks, before the wizard leaves the confirmation step, that both chosen databases can be
 * reached, and builds the summary texts that the step shows. Both jobs read the database types
 * from ChooseTypeSourceAndDestinationDBPage and the connection strings from
 * ChooseSourceAndDestinationDBPage, which are found through GetPreviousPage, so those pages must
 * come earlier in the wizard. The ValidatePage handler opens and closes a connection to the source
 * with the driver that matches its type, then hands the destination to _TestConnectToTargetServer.
 * Any failure shows an error dialog and sets Cancel so that the page is not left.
 */
namespace Dravodor.DatabaseConverter.Pages
{
    using System;
    using System.ComponentModel;
    using System.Data.SqlClient;
    using System.Windows.Forms;
    using Dravodor.DatabaseConverter.Scripts.MySql;

    using Dravodor.FUIS.Wizard.Blocks;
    using Dravodor.FUIS.ErrorUI;

    using MySql.Data.MySqlClient;

    using Oracle.DataAccess.Client;

    [Browsable(false), ToolboxItem(false)]
    public partial class ConfirmationPage : ActionsConfirmationPage, IActionsConfirmationPageSupplier
    {        
        public ConfirmationPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Three entries: a conversion line built from the source and destination types, then one
        /// block per server that holds a heading and, on the next line, its connection string.
        /// </summary>
        public string[] ActionConfirmationDescriptions
        {
            get
            {
                ChooseTypeSourceAndDestinationDBPage wizardPageOfChooseTypeSourceAndDestinationDBPage = (ChooseTypeSourceAndDestinationDBPage)base.GetPreviousPage(typeof(ChooseTypeSourceAndDestinationDBPage));
                ChooseSourceAndDestinationDBPage wizardPageOfChooseSourceAndDestinationDBPage = (ChooseSourceAndDestinationDBPage)base.GetPreviousPage(typeof(ChooseSourceAndDestinationDBPage));
                // Entries 1 and 2 start as null. C# string concatenation treats null as empty, so
                // the += below yields just the formatted heading, followed by a newline and the
                // connection string.
                string[] actionConfirmationDescriptions = new string[] { String.Format(Resource.ConversionFromToText, wizardPageOfChooseTypeSourceAndDestinationDBPage.SourceType, wizardPageOfChooseTypeSourceAndDestinationDBPage.DestinationType), null, null };
                actionConfirmationDescriptions[1] += String.Format(Resource.ConnectionStringToServerText, wizardPageOfChooseTypeSourceAndDestinationDBPage.SourceType);
                actionConfirmationDescriptions[1] += "\n" + wizardPageOfChooseSourceAndDestinationDBPage.SourceConnectionString;
                actionConfirmationDescriptions[2] += String.Format(Resource.ConnectionStringToServerText, wizardPageOfChooseTypeSourceAndDestinationDBPage.DestinationType);
                actionConfirmationDescriptions[2] += "\n" + wizardPageOfChooseSourceAndDestinationDBPage.DestinationConnectionString;
                return actionConfirmationDescriptions;
            }
        }

        #region private methods

        /// <summary>
        /// Runs when the wizard validates this page. Each branch only opens the connection and lets
        /// using close it again; nothing is read. The destination is tested only after the source
        /// succeeded, so at most one error dialog appears per attempt.
        /// </summary>
        private void ConfirmationPage_ValidatePage(object sender, CancelEventArgs e)
        {
            ChooseTypeSourceAndDestinationDBPage wizardPageOfChooseTypeSourceAndDestinationDBPage = (ChooseTypeSourceAndDestinationDBPage)base.GetPreviousPage(typeof(ChooseTypeSourceAndDestinationDBPage));
            ChooseSourceAndDestinationDBPage wizardPageOfChooseSourceAndDestinationDBPage = (ChooseSourceAndDestinationDBPage)base.GetPreviousPage(typeof(ChooseSourceAndDestinationDBPage));
            string sourceConnectionString = wizardPageOfChooseSourceAndDestinationDBPage.SourceConnectionString;
            string destinationConnectionString = wizardPageOfChooseSourceAndDestinationDBPage.DestinationConnectionString;
            // A source type outside the three cases tests neither connection and leaves Cancel
            // unset, so the page passes.
            switch (wizardPageOfChooseTypeSourceAndDestinationDBPage.SourceType)
            {                
                case DatabaseType.MSSQL:
                    try
                    {
                        using (SqlConnection connection = new SqlConnection(sourceConnectionString))
                        {
                            connection.Open();
                        }
                    }
                    catch (Exception exc)
                    {
                        // exc.ToString() passes the full exception text, including inner
                        // exceptions and the stack trace, to the dialog's details.
                        ExceptionForm.ShowException(Resource.CouldNotConnectToSourceError, exc.ToString(), Resource.DescriptionAction);
                        e.Cancel = true;
                        // Inside a catch within the switch, break leaves the whole switch, so the
                        // destination test below is skipped.
                        break;
                    }
                    // _TestConnectToTargetServer returns true when the destination could not be
                    // opened. It has already shown its own dialog, so only Cancel is set here.
                    if (_TestConnectToTargetServer(wizardPageOfChooseTypeSourceAndDestinationDBPage.DestinationType, destinationConnectionString))
                    {
                        e.Cancel = true;
                        break;
                    }
                    break;
                case DatabaseType.MySql:
                    try
                    {
                        using (MySqlConnection connection = new MySqlConnection(sourceConnectionString))
                        {
                            connection.Open();
                        }
                    }
                    catch (Exception exc)
                    {
                        ExceptionForm.ShowException(Resource.CouldNotConnectToSourceError, exc.ToString(), Resource.DescriptionAction);
                        e.Cancel = true;
                        break;
                    }
                    if (_TestConnectToTargetServer(wizardPageOfChooseTypeSourceAndDestinationDBPage.DestinationType, destinationConnectionString))
                    {
                        e.Cancel = true;
                        break;
                    }
                    break;
                case DatabaseType.Oracle:
                    try
                    {
                        // Two try blocks here. The inner one reports a failed Open, and the outer
                        // one reports anything thrown while creating or disposing the
                        // OracleConnection. Both show the same source error.
                        using (OracleConnection connection = new OracleConnection(sourceConnectionString))
                        {
                            try
                            {
                                connection.Open();
                            }
                            catch (Exception exc)
                            {
                                ExceptionForm.ShowException(Resource.CouldNotConnectToSourceError, exc.ToString(), Resource.DescriptionAction);
                                e.Cancel = true;
                                // This break also leaves the switch, after using has disposed the
                                // connection.
                                break;
                            }                            
                        }
                    }
                    catch (Exception exc)
                    {
                        ExceptionForm.ShowException(Resource.CouldNotConnectToSourceError, exc.ToString(), Resource.DescriptionAction);
                        e.Cancel = true;
                        break;
                    }
                    if (_TestConnectToTargetServer(wizardPageOfChooseTypeSourceAndDestinationDBPage.DestinationType, destinationConnectionString))
                    {
                        e.Cancel = true;
                        break;
                    }
                    break;                
            }
        }

        /// <summary>
        /// Opens and closes one connection of the given type and reports the outcome as a flag.
        /// True means the connection failed and an error dialog naming the target server was shown.
        /// False means the connection opened or the type matched no case.
        /// </summary>
        private bool _TestConnectToTargetServer(DatabaseType type, string connectionString)
        {            
            switch (type)
            {
                case DatabaseType.MSSQL:
                    try
                    {
                        using (SqlConnection connection = new SqlConnection(connectionString))
                        {
                            connection.Open();
                        }
                    }
                    catch (Exception exc)
                    {
                        ExceptionForm.ShowException(Resource.CouldNotConnectToTargetServerError, exc.ToString(), Resource.DescriptionAction);
                        return true;
                    }
                    break;
                case DatabaseType.MySql:
                    try
                    {
                        using (MySqlConnection connection = new MySqlConnection(connectionString))
                        {
                            connection.Open();
                        }
                    }
                    catch (Exception exc)
                    {
                        ExceptionForm.ShowException(Resource.CouldNotConnectToTargetServerError, exc.ToString(), Resource.DescriptionAction);
                        return true;
                    }
                    break;
                case DatabaseType.Oracle:
                    try
                    {
                        // As on the source side, the inner catch reports a failed Open and the
                        // outer one reports failures while creating or disposing the connection.
                        using (OracleConnection connection = new OracleConnection(connectionString))
                        {
                            try
                            {
                                connection.Open();
                            }
                            catch (Exception exc)
                            {
                                ExceptionForm.ShowException(Resource.CouldNotConnectToTargetServerError, exc.ToString(), Resource.DescriptionAction);
                                return true;
                            }
                        }
                    }
                    catch (Exception exc)
                    {
                        ExceptionForm.ShowException(Resource.CouldNotConnectToTargetServerError, exc.ToString(), Resource.DescriptionAction);
                        return true;
                    }
                    break;                
            }
            // Reached on success, and for any type outside the three cases, which are not tested
            // at all.
            return false;
        }

        #endregion
    }
}
