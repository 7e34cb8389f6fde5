/*
 * Ends the wizard, but lets the user start another conversion instead. With the check box ticked,
 * validation is cancelled so the wizard does not finish, and it jumps back to ChooseConvertMode.
 */
namespace Dravodor.DatabaseConverter.Pages
{
    using System.Windows.Forms;
    using System.ComponentModel;

    using Dravodor.FUIS.Wizard;

    [Browsable(false), ToolboxItem(false)]
    public partial class FinishPage : Dravodor.FUIS.Wizard.Page
    {
        public FinishPage()
        {
            InitializeComponent();
        }

        #region private methods

        private void FinishPage_ValidatePage(object sender, CancelEventArgs e)
        {
            if (_AgainCheckBox.Checked)
            {
                e.Cancel = true;
                base.Master.MoveTo(typeof(ChooseConvertMode));
            }
        }
                
        #endregion
    }
}
