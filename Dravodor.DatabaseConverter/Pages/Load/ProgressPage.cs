/*
 * Runs the wizard's load step. It reads the data folder and the destination connection string from
 * earlier pages, builds the importer that matches the chosen database kind, and drives it through
 * a fixed sequence of drop, create, per-table upload and sequence-fix calls. Each step sets the
 * progress description and adds 3.0 to progress. The main form's Cancelled flag is checked between
 * steps, so a cancel stops the sequence before the next step starts. The IAction transaction
 * methods are empty, so this page does no rollback of its own.
 */
using System;
using System.Windows.Forms;
using Dravodor.JalmeZo;
using Dravodor.FUIS.ActionProgress;
using Dravodor.FUIS.Wizard;
using Dravodor.FUIS.Wizard.Blocks;


namespace Dravodor.DatabaseConverter.Pages.Load
{
    /// <summary>
    /// Progress page.
    /// </summary>
    [System.ComponentModel.Browsable(false), System.ComponentModel.ToolboxItem(false)]
    public class ProgressPage : ActionsPage, IAction
    {
        /// <summary>
        /// Set at the start of Perform and read by _Import for the Cancelled flag. It is null until
        /// Perform runs, so _Import must not be called earlier.
        /// </summary>
        private MainForm _MainForm;
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Initializes a new instance of the <see cref="T:Dravodor.DatabaseConverter.Pages.Load.ProgressPage"/> class.
        /// </summary>
        public ProgressPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Gets the description.
        /// </summary>
        /// <value>The description.</value>
        public string Description
        {
            get { return Resource.DescriptionAction; }
        }

        /// <summary>
        /// Begins the transaction.
        /// </summary>
        public void BeginTransaction()
        {
        }

        /// <summary>
        /// Commits the transaction.
        /// </summary>
        public void CommitTransaction()
        {
        }

        /// <summary>
        /// Precondition: the page's Master must be a MainForm. Otherwise an ArgumentNullException
        /// is thrown before anything is imported.
        /// </summary>
        public void Perform(INotificatable actionProgressNotificatable)
        {
            _MainForm = Master as MainForm;
            if (_MainForm == null)
                throw new ArgumentNullException("importWizard");

            // The main form's cancel is enabled while the notifier's own cancel is switched off.
            // Cancellation is seen only through _MainForm.Cancelled, which _Import polls between
            // steps.
            _MainForm.CancelEnabled = true;
            actionProgressNotificatable.CanCancel = false;

            // The casts expect GetPreviousPage to return pages of these types. If it returns null,
            // the LoadPath and DestinationConnectionString reads below throw
            // NullReferenceException.
            var pathPage = (ChooseFolderPath)GetPreviousPage(typeof(ChooseFolderPath));
            var dbPage = (ChooseDestinationDB)GetPreviousPage(typeof(ChooseDestinationDB));

            string dataPath = pathPage.LoadPath;
            string connectionString = dbPage.DestinationConnectionString;

            actionProgressNotificatable.Description = Resource.ExportStartedText;

            // One logger is shared by the MSSQL and MySql importers and is disposed after the
            // switch, whichever case ran. The Oracle importer is not given it.
            using (var logger = new Logger())
            {
                // SourceType selects which importer writes to the destination. Undefined matches
                // no case, so nothing is imported and the description is left at the
                // export-started text.
                switch (dbPage.SourceType)
                {
                    case DatabaseType.MSSQL:
                        actionProgressNotificatable.Description = Resource.ImportStartedText;
                        using (Scripts.MSSQL.Import.Importer importer = new Scripts.MSSQL.Import.Importer(connectionString, dataPath, logger, actionProgressNotificatable, _MainForm))
                        {
                            _Import(actionProgressNotificatable, importer, DatabaseType.MSSQL);
                        }

                        actionProgressNotificatable.Description = Resource.ImportFinishedText;
                        break;
                    case DatabaseType.MySql:
                        actionProgressNotificatable.Description = Resource.ImportStartedText;
                        using (Scripts.MySql.Import.Importer importer = new Scripts.MySql.Import.Importer(connectionString, dataPath, logger, actionProgressNotificatable, _MainForm))
                        {
                            _Import(actionProgressNotificatable, importer, DatabaseType.MySql);
                        }

                        actionProgressNotificatable.Description = Resource.ImportFinishedText;
                        break;
                    case DatabaseType.Oracle:
                        actionProgressNotificatable.Description = Resource.ImportStartedText;
                        // The Oracle importer takes only the connection string and data path. The
                        // wizard form is assigned afterwards through WizardForm, and the importer
                        // receives neither the logger nor the notifier.
                        using (Scripts.Oracle.Import.Importer importer = new Scripts.Oracle.Import.Importer(connectionString, dataPath))
                        {
                            importer.WizardForm = _MainForm;
                            _Import(actionProgressNotificatable, importer, DatabaseType.Oracle);
                        }

                        actionProgressNotificatable.Description = Resource.ImportFinishedText;
                        break;
                }
            }
            
        }

        /// <summary>
        /// Runs the upload steps in a fixed order, each adding 3.0 to progress, so a full run of 16
        /// steps adds 48.0. For example, a cancel seen just before OBJECTS leaves the added total
        /// at 6.0 (drop and create). The importer is not disposed here; the caller's using block
        /// does that.
        /// </summary>
        private void _Import(INotificatable actionProgressNotificatable, IImporter importer, DatabaseType destinationType)
        {
            if (_MainForm.Cancelled)
                return;

            // Oracle calls DropTables before CreateTables, while MSSQL and MySql call it after
            // (below). Each kind keeps its own order, and all three get both calls.
            if (destinationType == DatabaseType.Oracle)
            {
                actionProgressNotificatable.Description = Resource.ClearingTablesText;
                importer.DropTables();
                actionProgressNotificatable.Progress += 3.0;
            }

            // No cancel check sits between CreateTables and the MSSQL/MySql DropTables, so once
            // CreateTables starts, those two run together.
            if (_MainForm.Cancelled)
                return;

            actionProgressNotificatable.Description = Resource.CreatingTablesText;
            importer.CreateTables();
            actionProgressNotificatable.Progress += 3.0;

            if (destinationType == DatabaseType.MSSQL || destinationType == DatabaseType.MySql)
            {
                actionProgressNotificatable.Description = Resource.ClearingTablesText;
                importer.DropTables();
                actionProgressNotificatable.Progress += 3.0;
            }

            if (_MainForm.Cancelled)
                return;

            // Each table is uploaded in turn and announced by name through the ImportTableText
            // format string before its Upload call.
            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "OBJECTS");
            importer.UploadObjects();
            actionProgressNotificatable.Progress += 3.0;

            if (_MainForm.Cancelled)
                return;

            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "RELATION");
            importer.UploadRELATION();
            actionProgressNotificatable.Progress += 3.0;

            if (_MainForm.Cancelled)
                return;

            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "STRING");
            importer.UploadSTRING();
            actionProgressNotificatable.Progress += 3.0;

            if (_MainForm.Cancelled)
                return;

            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "BOOL");
            importer.UploadBOOL();
            actionProgressNotificatable.Progress += 3.0;

            if (_MainForm.Cancelled)
                return;

            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "CURRENCY");
            importer.UploadCURRENCY();
            actionProgressNotificatable.Progress += 3.0;

            if (_MainForm.Cancelled)
                return;

            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "DOUBLE");
            importer.UploadDOUBLE();
            actionProgressNotificatable.Progress += 3.0;

            if (_MainForm.Cancelled)
                return;

            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "FILETIME");
            importer.UploadFILETIME();
            actionProgressNotificatable.Progress += 3.0;

            if (_MainForm.Cancelled)
                return;

            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "FLOAT");
            importer.UploadFLOAT();
            actionProgressNotificatable.Progress += 3.0;

            if (_MainForm.Cancelled)
                return;

            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "INT");
            importer.UploadINT();
            actionProgressNotificatable.Progress += 3.0;

            if (_MainForm.Cancelled)
                return;

            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "INT64");
            importer.UploadINT64();
            actionProgressNotificatable.Progress += 3.0;

            if (_MainForm.Cancelled)
                return;

            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "SHORT");
            importer.UploadSHORT();
            actionProgressNotificatable.Progress += 3.0;

            if (_MainForm.Cancelled)
                return;

            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "ACL");
            importer.UploadACL();
            actionProgressNotificatable.Progress += 3.0;

            if (_MainForm.Cancelled)
                return;

            // BLOB and STREAM share one description and one progress increment, and no cancel
            // check separates them.
            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "BLOB");
            importer.UploadBLOB();
            importer.UploadSTREAM();
            actionProgressNotificatable.Progress += 3.0;

            // FixSequences runs last, after every upload. No cancel check follows it, so once it
            // is reached the final 3.0 is added unless it throws.
            if (_MainForm.Cancelled)
                return;

            actionProgressNotificatable.Description = Resource.FixingSequencesText;
            importer.FixSequences();

            actionProgressNotificatable.Progress += 3.0;
        }

        /// <summary>
        /// Rollbacks the transaction.
        /// </summary>
        public void RollbackTransaction()
        {
        }

        /// <summary>
        /// Disposes the designer container created in InitializeComponent only on an explicit
        /// Dispose, then lets the base page release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        }
    }
}
