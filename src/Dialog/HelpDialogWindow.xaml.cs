using System.Windows;

namespace Creative.MinecraftScan.Dialog
{
    /// <summary>
    /// Interaction logic for HelpDialogWindow.xaml
    /// </summary>
    public partial class HelpDialogWindow : Window
    {
        /// <summary>
        /// Hosts the help page through a data template keyed on HtmlDialogViewModel.
        /// </summary>
        public HelpDialogWindow()
        {
            InitializeComponent();
        }
    }
}
