using System.Windows.Controls;

namespace Creative.MinecraftScan.Dialog
{
    /// <summary>
    /// Interaction logic for ProjectDialogView.xaml
    /// </summary>
    public partial class ProjectDialogView : UserControl
    {
        /// <summary>
        /// Hosted in DialogWindow through a data template keyed on ProjectDialogViewModel.
        /// </summary>
        public ProjectDialogView()
        {
            InitializeComponent();
        }
    }
}
