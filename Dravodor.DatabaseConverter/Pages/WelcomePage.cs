/*
 * Opening page of the wizard, showing an info label in the exterior page layout.
 */
namespace Dravodor.DatabaseConverter.Pages
{
    using System.Threading;
    using System.Windows.Forms;

    using Dravodor.FUIS.ActionProgress;

    using Dravodor.TemplateLibrary;


    public partial class WelcomePage : Dravodor.FUIS.Wizard.Page        
    {
        public WelcomePage()
        {
            // Runs before InitializeComponent, so the resources it applies are looked up for the
            // thread's formatting culture.
            Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;
            InitializeComponent();
        }
    }
}
