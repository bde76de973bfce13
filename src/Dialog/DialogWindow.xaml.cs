/*
 * Borderless dialog window whose mouse handlers let the user drag it by a grip and resize it by
 * sending window messages to its native handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

namespace Creative.MinecraftScan.Dialog
{
    /// <summary>
    /// Interaction logic for DialogWindow.xaml
    /// </summary>
    public partial class DialogWindow : Window
    {
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(IntPtr hWnd, UInt32 Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        public static extern bool ReleaseCapture();

        public DialogWindow()
        {
            InitializeComponent();
        }

        private void DragWindow(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left mouse button to be down while it runs.
            this.DragMove();
        }

        private void OnWindowDrag(object sender, MouseButtonEventArgs e)
        {
            // Only single clicks start a drag; a double click falls through without moving the
            // window.
            if( e.ClickCount <= 1 )
                this.DragWindow( null, e );
        }

        private void WindowDrag(object sender, MouseButtonEventArgs e)
        {
            // Mouse capture is released before the message is sent to this window's handle.
            ReleaseCapture();
            SendMessage( new WindowInteropHelper( this ).Handle, 161, new IntPtr( 2 ), IntPtr.Zero );
        }

        private void WindowResize(object sender, MouseButtonEventArgs e)
        {
            // Window handle
            var hwndSource = PresentationSource.FromVisual( ( Control ) sender ) as HwndSource;

            // Size
            SendMessage( hwndSource.Handle, 0x112, ( IntPtr ) 61448, IntPtr.Zero );
        }
    }
}
