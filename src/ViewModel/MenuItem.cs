/*
 * A bindable menu entry holding display text, an optional command, a fixed payload object and
 * nested child entries. Of its properties, only IsChecked raises change notifications.
 */
using GalaSoft.MvvmLight.CommandWpf;
using System.Collections.Generic;


namespace Creative.MinecraftScan.ViewModel {

    public class MenuItem : GalaSoft.MvvmLight.ViewModelBase
    {
        private bool isChecked = false;

        public string Text { get; set; }
        /// <summary>
        /// The list is created empty by the constructor and has no public setter, so submenus are
        /// added by mutating it. A plain List raises no collection-change events.
        /// </summary>
        public List<MenuItem> Children { get; private set; }
        public RelayCommand<object> Command { get; set; }
        public bool IsChecked
        {
            get
            {
                return isChecked;
            }
            set
            {
                isChecked = value;
                RaisePropertyChanged(() => IsChecked);
            }
        }
        public object Payload { get; }

        public MenuItem(string text, object payload, RelayCommand<object> command = null)
        {
            Payload = payload;
            Text = text;
            Children = new List<MenuItem>();
            Command = command;
        }
    }
}
