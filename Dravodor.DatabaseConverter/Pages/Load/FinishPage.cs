namespace Dravodor.DatabaseConverter.Pages.Load
{
    using System.ComponentModel;

    /// <summary>
    /// The last page of loading from a folder: the finish page of a conversion.
    /// </summary>
    [Browsable(false), ToolboxItem(false)]
    public class FinishPage : Pages.FinishPage
    {
    }
}
