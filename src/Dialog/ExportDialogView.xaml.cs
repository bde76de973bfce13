/*
 * Code-behind for the export dialog view; it only loads the XAML layout.
 */
using System.Windows.Controls;

namespace Creative.MinecraftScan.Dialog
{
    public partial class ExportDialogView : UserControl
    {
        public ExportDialogView()
        {
            InitializeComponent();
        }
    }
}
