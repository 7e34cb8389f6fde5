namespace Dravodor.DatabaseConverter.Pages.Load
{
    using System.ComponentModel;

    /// <summary>
    /// Chooses the folder whose files are loaded; Next only for an existing folder.
    /// </summary>
    [Browsable(false), ToolboxItem(false)]
    public class ChooseFolderPath : Upload.ChooseFolderPath
    {
        public string LoadPath
        {
            get { return UploadPath; }
        }
    }
}
