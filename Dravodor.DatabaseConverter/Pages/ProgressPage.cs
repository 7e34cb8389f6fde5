/*
 * Runs the actual conversion as the wizard's action step. It exports every table type from the
 * source database into a fresh temporary folder, imports that folder into the destination, and
 * finally deletes the folder. The source and destination types come from
 * ChooseTypeSourceAndDestinationDBPage and the connection strings from
 * ChooseSourceAndDestinationDBPage, so both pages must come before this one. Perform picks an
 * exporter and an importer per database type and drives them through _ExportTables and _Import.
 * Those run fixed step sequences, update the notifier's text and progress, and stop early once the
 * main form reports cancellation.
 */
namespace Dravodor.DatabaseConverter.Pages
{
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Windows.Forms;

    using Dravodor.DatabaseConverter.Scripts.MSSQL.Export;
    using Dravodor.DatabaseConverter.Scripts.MSSQL.Import;
    using Dravodor.DatabaseConverter.Scripts.MySql.Import;
    using Dravodor.DatabaseConverter.Scripts.Oracle.Import;

    using Dravodor.FUIS.Wizard.Blocks;
    using Dravodor.FUIS.ActionProgress;

    using Dravodor.TemplateLibrary.IO;

    [Browsable(false), ToolboxItem(false)]
    public partial class ProgressPage : ActionsPage, IAction
    {
        #region private fields

        /// <summary>
        /// Set at the start of Perform from the wizard master. _ExportTables and _Import read its
        /// cancellation flag, so those helpers must not run before Perform has set it.
        /// </summary>
        private MainForm _MainForm;

        #endregion

        #region public properties

        public ProgressPage()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Text that the progress block shows for this action. The same resource titles the
        /// connection error dialogs on the confirmation page.
        /// </summary>
        public string Description
        {
            get
            {
                return Resource.DescriptionAction;
            }
        }

        #endregion

        #region public methods
        
        public void BeginTransaction()
        {

        }

        public void CommitTransaction()
        {

        }

        /// <summary>
        /// Runs the whole conversion on the caller's notifier. Progress is added in fixed steps: 39
        /// for a full export (13 tables at 3 each), 48 for a full import (6 for creating and
        /// clearing tables, 39 for 13 upload steps, 3 for fixing sequences) and 10 after the folder
        /// is deleted. That makes 97 in all for a run that goes through every step.
        /// </summary>
        public void Perform(INotificatable actionProgressNotificatable)
        {
            // The master is cast with as, so a wrong type yields null here rather than an
            // exception.
            _MainForm = base.Master as MainForm;
            // Any master other than MainForm stops the run with an ArgumentNullException before
            // anything is exported or any folder is created.
            if (_MainForm == null)
            {
                throw new ArgumentNullException("importWizard");
            }
            // Cancellation is offered through the main form, whose Cancelled flag is polled
            // between steps. The progress notifier's own cancel is switched off.
            _MainForm.CancelEnabled = true;
            actionProgressNotificatable.CanCancel = false;
            // These reads happen before the folder is created, so a failure here leaves nothing on
            // disk.
            ChooseTypeSourceAndDestinationDBPage wizardPageOfChooseTypeSourceAndDestinationDBPage = (ChooseTypeSourceAndDestinationDBPage)base.GetPreviousPage(typeof(ChooseTypeSourceAndDestinationDBPage));
            ChooseSourceAndDestinationDBPage wizardPageOfChooseSourceAndDestinationDBPage = (ChooseSourceAndDestinationDBPage)base.GetPreviousPage(typeof(ChooseSourceAndDestinationDBPage));            
            string sourceConnectionString = wizardPageOfChooseSourceAndDestinationDBPage.SourceConnectionString;
            string destinationConnectionString = wizardPageOfChooseSourceAndDestinationDBPage.DestinationConnectionString;
            // Each run writes its export into a folder whose name carries a new GUID, so runs do
            // not share a folder name. Every path out of the try below tries to delete the folder.
            string path = TempFolder.CreateTempFolder("Dravodor-On-Line", "Conversion_" + Guid.NewGuid().ToString());
            // The logger is disposed after import, before the temporary folder is deleted. A step
            // that throws deletes the folder too, before its error goes on to the page.
            using (Logger logger = new Logger())
            try
            {
               
                // The source type picks the exporter. Each case then checks for cancellation and
                // picks the importer from the destination type, following the same export, cancel
                // check, import order.
                switch (wizardPageOfChooseTypeSourceAndDestinationDBPage.SourceType)
                {                    
                    #region SourceType == MSSQL
                    // MSSQL source: exported with the MSSQL exporter, and the only source that
                    // handles all three destination types.
                    case DatabaseType.MSSQL:
                        {
                            actionProgressNotificatable.Description = Resource.ExportStartedText;
                            // The exporters get the logger, the notifier and the main form, along
                            // with the source connection string and the temporary folder they
                            // write to.
                            Exporter exporterMSSQL = new Exporter(sourceConnectionString, path, logger, actionProgressNotificatable, _MainForm);
                            // In all three source cases, false is passed on to ExportBlob as
                            // ignoreBodyTag.
                            _ExportTables(actionProgressNotificatable, exporterMSSQL, false);
                            actionProgressNotificatable.Description = Resource.ExportFinishedText;
                            // A cancel during export leaves a partial folder. It is removed here,
                            // and the run ends without importing, without the final description
                            // change and without the last 10 progress points.
                            if (_MainForm.Cancelled)
                            {
                                try
                                {
                                    // The folder is deleted recursively. A failure is ignored, so
                                    // the return still happens and the using still disposes the
                                    // logger.
                                    Directory.Delete(path, true);
                                }
                                catch
                                {
                                    // nothing
                                }
                                return;
                            }
                            // Each destination type gets its own importer class from the Scripts
                            // namespaces.
                            switch (wizardPageOfChooseTypeSourceAndDestinationDBPage.DestinationType)
                            {
                                #region DestinationType == MSSQL
                                case DatabaseType.MSSQL:
                                    {
                                        actionProgressNotificatable.Description = Resource.ImportStartedText;
                                        // The using disposes each importer as soon as _Import
                                        // returns, including after a cancel or an exception inside
                                        // it.
                                        using (Scripts.MSSQL.Import.Importer importer = new Scripts.MSSQL.Import.Importer(destinationConnectionString, path, logger, actionProgressNotificatable, _MainForm))                                            
                                        {                                            
                                            _Import(actionProgressNotificatable, importer, wizardPageOfChooseTypeSourceAndDestinationDBPage.DestinationType);
                                        }
                                        // Also set when _Import returned early because of a
                                        // cancel. Perform then goes on to delete the folder
                                        // normally.
                                        actionProgressNotificatable.Description = Resource.ImportFinishedText;
                                    }
                                    break;
                                #endregion
                                #region DestinationType == MySQL
                                case DatabaseType.MySql:
                                    {
                                        actionProgressNotificatable.Description = Resource.ImportStartedText;
                                        using (Scripts.MySql.Import.Importer importer = new Scripts.MySql.Import.Importer(destinationConnectionString, path, logger, actionProgressNotificatable, _MainForm))
                                        {
                                            _Import(actionProgressNotificatable, importer, wizardPageOfChooseTypeSourceAndDestinationDBPage.DestinationType);
                                        }
                                        actionProgressNotificatable.Description = Resource.ImportFinishedText;
                                    }
                                    break;
                                #endregion
                                #region DestinationType == Oracle
                                case DatabaseType.Oracle:
                                    {
                                        actionProgressNotificatable.Description = Resource.ImportStartedText;
                                        // The Oracle importer takes only the connection string and
                                        // the folder. It receives the main form through
                                        // WizardForm, which is set before _Import runs, and gets
                                        // neither the logger nor the notifier.
                                        using (Dravodor.DatabaseConverter.Scripts.Oracle.Import.Importer importer = new Dravodor.DatabaseConverter.Scripts.Oracle.Import.Importer(destinationConnectionString, path))                                            
                                        {
                                            importer.WizardForm = _MainForm;
                                            _Import(actionProgressNotificatable, importer, wizardPageOfChooseTypeSourceAndDestinationDBPage.DestinationType);
                                        }
                                        actionProgressNotificatable.Description = Resource.ImportFinishedText;
                                    }
                                    break;
                                #endregion
                            }                                                
                        }
                        break;
                    #endregion
                    #region SourceType == MySql                        
                    case DatabaseType.MySql:
                        {
                            actionProgressNotificatable.Description = Resource.ExportStartedText;
                            Scripts.MySql.Export.Exporter exporterMySql = new Scripts.MySql.Export.Exporter(sourceConnectionString, path, logger, actionProgressNotificatable, _MainForm);
                            _ExportTables(actionProgressNotificatable, exporterMySql, false);
                            actionProgressNotificatable.Description = Resource.ExportFinishedText;
                            if (_MainForm.Cancelled)
                            {
                                try
                                {
                                    Directory.Delete(path, true);
                                }
                                catch
                                {
                                    // nothing
                                }
                                return;
                            }
                            // This switch handles MSSQL and Oracle destinations. Any other
                            // destination type imports nothing, and the run goes straight on to
                            // deleting the folder.
                            switch (wizardPageOfChooseTypeSourceAndDestinationDBPage.DestinationType)
                            {
                                #region DestinationType == MSSQL
                                case DatabaseType.MSSQL:
                                    {
                                        actionProgressNotificatable.Description = Resource.ImportStartedText;
                                        using (Scripts.MSSQL.Import.Importer importer = new Scripts.MSSQL.Import.Importer(destinationConnectionString, path, logger, actionProgressNotificatable, _MainForm))                                            
                                        {                                            
                                            _Import(actionProgressNotificatable, importer, wizardPageOfChooseTypeSourceAndDestinationDBPage.DestinationType);                                                                                        
                                        }
                                        actionProgressNotificatable.Description = Resource.ImportFinishedText;
                                    }
                                    break;
                                #endregion
                                #region DestinationType == Oracle
                                case DatabaseType.Oracle:
                                    {
                                        actionProgressNotificatable.Description = Resource.ImportStartedText;
                                        using (Dravodor.DatabaseConverter.Scripts.Oracle.Import.Importer importer = new Dravodor.DatabaseConverter.Scripts.Oracle.Import.Importer(destinationConnectionString, path))                                            
                                        {
                                            importer.WizardForm = _MainForm;
                                            _Import(actionProgressNotificatable, importer, wizardPageOfChooseTypeSourceAndDestinationDBPage.DestinationType); 
                                        }
                                        actionProgressNotificatable.Description = Resource.ImportFinishedText;
                                    }
                                    break;
                                #endregion
                            }
                        }
                        break;
                    #endregion
                    #region SourceType == Oracle
                    case DatabaseType.Oracle:
                        {
                            actionProgressNotificatable.Description = Resource.ExportStartedText;
                            // Same export path as the other sources, here with the Oracle exporter
                            // writing into the temporary folder.
                            Scripts.Oracle.Export.Exporter exporterOracle = new Scripts.Oracle.Export.Exporter(sourceConnectionString, path, logger, actionProgressNotificatable, _MainForm);
                            _ExportTables(actionProgressNotificatable, exporterOracle, false);
                            actionProgressNotificatable.Description = Resource.ExportFinishedText;
                            if (_MainForm.Cancelled)
                            {
                                try
                                {
                                    Directory.Delete(path, true);
                                }
                                catch
                                {
                                    // nothing
                                }
                                return;
                            }
                            // Only MSSQL and MySql destinations are handled for an Oracle source.
                            // Any other type skips the import.
                            switch (wizardPageOfChooseTypeSourceAndDestinationDBPage.DestinationType)
                            {
                                #region DestinationType == MSSQL
                                case DatabaseType.MSSQL:
                                    {
                                        actionProgressNotificatable.Description = Resource.ImportStartedText;
                                        using (Scripts.MSSQL.Import.Importer importer = new Scripts.MSSQL.Import.Importer(destinationConnectionString, path, logger, actionProgressNotificatable, _MainForm))                                            
                                        {                                            
                                            _Import(actionProgressNotificatable, importer, wizardPageOfChooseTypeSourceAndDestinationDBPage.DestinationType);                                                                                        
                                        }
                                        actionProgressNotificatable.Description = Resource.ImportFinishedText;
                                    }
                                    break;
                                #endregion
                                #region DestinationType == MySql
                                case DatabaseType.MySql:
                                    {
                                        actionProgressNotificatable.Description = Resource.ImportStartedText;
                                        using (Scripts.MySql.Import.Importer importer = new Scripts.MySql.Import.Importer(destinationConnectionString, path, logger, actionProgressNotificatable, _MainForm))                                            
                                        {                                            
                                            _Import(actionProgressNotificatable, importer, wizardPageOfChooseTypeSourceAndDestinationDBPage.DestinationType);                                                                                     
                                        }
                                        actionProgressNotificatable.Description = Resource.ImportFinishedText;
                                    }
                                    break;
                                #endregion
                            }
                        }
                        break;
                    #endregion
                }
            }
            catch
            {
                // Cleanup after a failed step is best effort. A failure to delete is swallowed, so
                // it cannot replace the original exception.
                try
                {
                    Directory.Delete(path, true);
                }
                catch
                {
                    // nothing
                }
                // A bare throw rethrows the caught exception with its original stack trace.
                throw;
            }
            // Reached after a normal run, after a cancel during import, and for a source type that
            // matches no case. The logger is already disposed at this point.
            try
            {
                actionProgressNotificatable.Description = Resource.DeletingTemporaryFilesText;
                Directory.Delete(path, true);
                // Added only when the delete succeeded, since an exception skips this line. A
                // failed delete leaves the folder behind and ends Perform quietly.
                actionProgressNotificatable.Progress += 10;
            }
            catch
            {
                // nothing
            }
        }

        public void RollbackTransaction()
        {

        }

        #endregion

        #region private methods

        /// <summary>
        /// Exports the tables one after another in a fixed order, describing each step on the
        /// notifier and adding 3 to progress after it. The cancel flag is checked before every
        /// step. A cancel therefore lets the running export call finish and then stops before the
        /// next one, and a cancel before the first step exports nothing.
        /// </summary>
        private void _ExportTables(INotificatable actionProgressNotificatable, IExporter exporter, bool ignoreBodyTag)
        {
            // Returns early rather than with an error. Perform checks the flag again itself after
            // this method returns.
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ExportTableText, "OBJECTS");
            exporter.ExportObject();
            actionProgressNotificatable.Progress += 3;
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ExportTableText, "RELATION");
            exporter.ExportRelation();
            actionProgressNotificatable.Progress += 3;
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ExportTableText, "BOOL");
            exporter.ExportBool();
            actionProgressNotificatable.Progress += 3;
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ExportTableText, "INT");
            exporter.ExportInt();
            actionProgressNotificatable.Progress += 3;
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ExportTableText, "FLOAT");
            exporter.ExportFloat();
            actionProgressNotificatable.Progress += 3;
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ExportTableText, "CURRENCY");
            exporter.ExportCurrency();
            actionProgressNotificatable.Progress += 3;
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ExportTableText, "SHORT");
            exporter.ExportShort();
            actionProgressNotificatable.Progress += 3;
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ExportTableText, "INT64");
            exporter.ExportInt64();
            actionProgressNotificatable.Progress += 3;
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ExportTableText, "FILETIME");
            exporter.ExportFiletime();
            actionProgressNotificatable.Progress += 3;
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ExportTableText, "DOUBLE");
            exporter.ExportDouble();
            actionProgressNotificatable.Progress += 3;
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ExportTableText, "STRING");
            exporter.ExportString();
            actionProgressNotificatable.Progress += 3;
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ExportTableText, "BLOB");
            // The only export step that takes an argument; its value comes unchanged from the
            // caller.
            exporter.ExportBlob(ignoreBodyTag);
            actionProgressNotificatable.Progress += 3;
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ExportTableText, "ACL");
            exporter.ExportAcl();
            // After this last step, all 39 export points are in: 13 steps at 3 each.
            actionProgressNotificatable.Progress += 3;
        }

        /// <summary>
        /// Creates and clears the destination tables, uploads every table from the folder and fixes
        /// sequences. Each step uses the same description, +3 progress and cancel check as the
        /// export. For MSSQL and MySql, no cancel check sits between creating and clearing, so a
        /// cancel cannot stop the run between them.
        /// </summary>
        private void _Import(INotificatable actionProgressNotificatable, IImporter importer, DatabaseType destinationType)
        {
            // A cancel flag that is already set on entry means no table in the destination is
            // touched.
            if (_MainForm.Cancelled)
            {
                return;
            }
            // For Oracle, tables are dropped before they are created. MSSQL and MySql call
            // CreateTables first and DropTables right after it, below. Either way the pair adds 6
            // progress points.
            if (destinationType == DatabaseType.Oracle)
            {
                actionProgressNotificatable.Description = Resource.ClearingTablesText;
                importer.DropTables();
                actionProgressNotificatable.Progress += 3;
            }
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = Resource.CreatingTablesText;
            importer.CreateTables();
            actionProgressNotificatable.Progress += 3;
            if (destinationType == DatabaseType.MSSQL || destinationType == DatabaseType.MySql)
            {
                actionProgressNotificatable.Description = Resource.ClearingTablesText;
                importer.DropTables();
                actionProgressNotificatable.Progress += 3;
            }
            if (_MainForm.Cancelled)
            {
                return;
            }
            // Uploads run in an order that differs from the export order. OBJECTS, RELATION and
            // STRING come first, and BLOB comes last.
            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "OBJECTS");
            importer.UploadObjects();
            actionProgressNotificatable.Progress += 3;            
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "RELATION");
            importer.UploadRELATION();
            actionProgressNotificatable.Progress += 3;            
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "STRING");
            importer.UploadSTRING();
            actionProgressNotificatable.Progress += 3;            
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "BOOL");
            importer.UploadBOOL();
            actionProgressNotificatable.Progress += 3;            
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "CURRENCY");
            importer.UploadCURRENCY();
            actionProgressNotificatable.Progress += 3;            
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "DOUBLE");
            importer.UploadDOUBLE();
            actionProgressNotificatable.Progress += 3;            
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "FILETIME");
            importer.UploadFILETIME();
            actionProgressNotificatable.Progress += 3;            
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "FLOAT");
            importer.UploadFLOAT();
            actionProgressNotificatable.Progress += 3;            
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "INT");
            importer.UploadINT();
            actionProgressNotificatable.Progress += 3;            
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "INT64");
            importer.UploadINT64();
            actionProgressNotificatable.Progress += 3;            
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "SHORT");
            importer.UploadSHORT();
            actionProgressNotificatable.Progress += 3;            
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "ACL");
            importer.UploadACL();
            actionProgressNotificatable.Progress += 3;
            if (_MainForm.Cancelled)
            {
                return;
            }
            actionProgressNotificatable.Description = String.Format(Resource.ImportTableText, "BLOB");
            importer.UploadBLOB();
            // BLOB and STREAM are uploaded as one step, sharing one description and one 3-point
            // increment.
            importer.UploadSTREAM();
            actionProgressNotificatable.Progress += 3;
            if (_MainForm.Cancelled)
            {
                return;
            }
            // Sequences are fixed last, after every table is filled. A cancel before this point
            // skips this step.
            actionProgressNotificatable.Description = Resource.FixingSequencesText;
            importer.FixSequences();
            // After this step the import has added all of its 48 points.
            actionProgressNotificatable.Progress += 3;
        }

        #endregion
    }
}
