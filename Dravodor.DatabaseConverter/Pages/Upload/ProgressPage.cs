/*
 * Exports the chosen database into the chosen folder, on a wizard page that is also the action the
 * wizard runs. Perform reads the folder and connection settings from the nearest earlier pages of
 * the sequence, picks the exporter that matches the chosen database type, and passes it to
 * _ExportTables. _ExportTables calls the exporter once per table in a fixed order. Cancelling
 * works only through the main form, which Perform stores in _MainForm and also hands to each
 * exporter. The transaction methods do nothing.
 */
namespace Dravodor.DatabaseConverter.Pages.Upload
{
    using System;
    using System.ComponentModel;

    using Dravodor.FUIS.ActionProgress;
    using Dravodor.FUIS.Wizard.Blocks;

    /// <summary>
    /// Exports every table of the chosen database into the chosen folder.
    /// </summary>
    [Browsable(false), ToolboxItem(false)]
    public class ProgressPage : ActionsPage, IAction
    {
        /// <summary>
        /// Set by Perform and read by _ExportTables, so _ExportTables works only after Perform has
        /// assigned it.
        /// </summary>
        private MainForm _MainForm;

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
        /// Rollbacks the transaction.
        /// </summary>
        public void RollbackTransaction()
        {
        }

        /// <summary>
        /// Exports the chosen database into the chosen folder.
        /// </summary>
        public void Perform(INotificatable actionProgressNotificatable)
        {
            // The page has to run inside a MainForm wizard; in any other master the export stops
            // with an ArgumentNullException before anything is written.
            _MainForm = Master as MainForm;
            if (_MainForm == null)
                throw new ArgumentNullException("importWizard");

            // Cancelling goes through the main form's flag, which every step checks.
            _MainForm.CancelEnabled = true;
            // _ExportTables checks the flag only before each table, so a table that has started
            // still runs to its end in this loop.
            actionProgressNotificatable.CanCancel = false;

            // Both pages must come earlier in the sequence. If either is absent, the cast gives
            // null and the property reads below throw.
            var pathPage = (ChooseFolderPath)GetPreviousPage(typeof(ChooseFolderPath));
            var dbPage = (ChooseSourceDB)GetPreviousPage(typeof(ChooseSourceDB));
            string path = pathPage.UploadPath;
            string connectionString = dbPage.SourceConnectionString;

            // The logger is disposed when the export ends or throws, and each exporter uses it
            // only inside this block.
            using (var logger = new Logger())
            {
                IExporter exporter;
                switch (dbPage.SourceType)
                {
                    case DatabaseType.MSSQL:
                        exporter = new Scripts.MSSQL.Export.Exporter(connectionString, path, logger, actionProgressNotificatable, _MainForm);
                        break;
                    case DatabaseType.MySql:
                        exporter = new Scripts.MySql.Export.Exporter(connectionString, path, logger, actionProgressNotificatable, _MainForm);
                        break;
                    case DatabaseType.Oracle:
                        exporter = new Scripts.Oracle.Export.Exporter(connectionString, path, logger, actionProgressNotificatable, _MainForm);
                        break;
                    // Undefined, meaning no type chosen, ends the action at once, with no start or
                    // finish text. ChooseSourceDB enables Next only after a type is chosen.
                    default:
                        return;
                }
                actionProgressNotificatable.Description = Resource.ExportStartedText;
                _ExportTables(actionProgressNotificatable, exporter);
                // This text also appears after a cancel, because _ExportTables simply returns when
                // it sees the flag.
                actionProgressNotificatable.Description = Resource.ExportFinishedText;
            }
        }

        /// <summary>
        /// Exports the thirteen tables, 3 progress points each, checking for a cancel before each.
        /// </summary>
        private void _ExportTables(INotificatable actionProgressNotificatable, IExporter exporter)
        {
            // Each step pairs the table name, which is used only in the progress text, with its
            // exporter call. The array order is the export order.
            var steps = new Tuple<string, Action>[]
            {
                Tuple.Create<string, Action>("OBJECTS", exporter.ExportObject),
                Tuple.Create<string, Action>("RELATION", exporter.ExportRelation),
                Tuple.Create<string, Action>("BOOL", exporter.ExportBool),
                Tuple.Create<string, Action>("INT", exporter.ExportInt),
                Tuple.Create<string, Action>("FLOAT", exporter.ExportFloat),
                Tuple.Create<string, Action>("CURRENCY", exporter.ExportCurrency),
                Tuple.Create<string, Action>("SHORT", exporter.ExportShort),
                Tuple.Create<string, Action>("INT64", exporter.ExportInt64),
                Tuple.Create<string, Action>("FILETIME", exporter.ExportFiletime),
                Tuple.Create<string, Action>("DOUBLE", exporter.ExportDouble),
                Tuple.Create<string, Action>("STRING", exporter.ExportString),
                Tuple.Create<string, Action>("BLOB", () => exporter.ExportBlob(false)),
                Tuple.Create<string, Action>("ACL", exporter.ExportAcl)
            };
            foreach (var step in steps)
            {
                // Tables skipped by a cancel add no progress.
                if (_MainForm.Cancelled)
                    return;
                actionProgressNotificatable.Description = String.Format(Resource.ExportTableText, step.Item1);
                step.Item2();
                // Thirteen steps at 3 points each add 39 in all. For example, after OBJECTS,
                // RELATION and BOOL the progress has risen by 9.
                actionProgressNotificatable.Progress += 3;
            }
        }
    }
}
