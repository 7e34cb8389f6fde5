namespace Dravodor.DatabaseConverter.Pages.Load
{
    using System.ComponentModel;

    /// <summary>
    /// Chooses the type and the connection string of the database the folder is loaded into.
    /// </summary>
    [Browsable(false), ToolboxItem(false)]
    public class ChooseDestinationDB : Upload.ChooseSourceDB
    {
        public string DestinationConnectionString
        {
            get { return SourceConnectionString; }
        }
    }
}
