using System.Windows.Controls;

namespace Creative.MinecraftScan.Dialog
{
    /// <summary>
    /// Interaction logic for AboutDialogView.xaml
    /// </summary>
    public partial class AboutDialogView : UserControl
    {
        /// <summary>
        /// Hosted in DialogWindow through a data template keyed on AboutDialogViewModel.
        /// </summary>
        public AboutDialogView()
        {
            InitializeComponent();
        }
    }
}
