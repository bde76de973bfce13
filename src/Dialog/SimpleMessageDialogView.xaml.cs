/*
 * Code-behind for the simple message dialog view; it only loads its XAML layout.
 */
using System.Windows.Controls;

namespace Creative.MinecraftScan.Dialog
{
    /// <summary>
    /// Interaction logic for SimpleMessageDialogView.xaml
    /// </summary>
    public partial class SimpleMessageDialogView : UserControl
    {
        public SimpleMessageDialogView()
        {
            InitializeComponent();
        }
    }
}
