/*
 * Wizard window that, on load, sets its pages to a welcome page followed by the mode-choice page
 * and then activates itself.
 */
using System;
using System.Windows.Forms;
using Dravodor.FUIS.Wizard;
using Dravodor.DatabaseConverter.Pages;

namespace Dravodor.DatabaseConverter
{
    public partial class MainForm : Master
    {
        public MainForm()
        {
            InitializeComponent();
        }
        
        private void MainForm_Load(object sender, EventArgs e)
        {
            // The sequence is set in Load, after InitializeComponent has built the form.
            SetSequence(new Page[] { new WelcomePage(),  new ChooseConvertMode()});
            Activate();
        }
    }
}
