namespace Dravodor.DatabaseConverter.Pages.Upload
{
    using System.ComponentModel;

    /// <summary>
    /// The last page of saving to a folder: the finish page of a conversion.
    /// </summary>
    [Browsable(false), ToolboxItem(false)]
    public class FinishPage : Pages.FinishPage
    {
    }
}
