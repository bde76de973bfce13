/*
 * Adds Filename and Keyword attached properties and binds ApplicationCommands.Help for every
 * FrameworkElement. CanExecute enables help when the element or any visual ancestor has a
 * non-empty Filename. Executed then opens the fixed manual page in a help dialog. When the
 * original source has a Keyword, that keyword is added as the page anchor. The Filename value only
 * gates whether help is offered; the page path itself never changes.
 */
using Creative.MinecraftScan.Dialog;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace Creative.MinecraftScan.Utils.Help
{
    public static class Help
    {
        public static readonly DependencyProperty FilenameProperty = DependencyProperty.RegisterAttached(
             "Filename",
             typeof(string),
             typeof(Help));
        public static readonly DependencyProperty KeywordProperty =
            DependencyProperty.RegisterAttached("Keyword", typeof(string),
                typeof(Help));

        /// <summary>
        /// The class-wide binding is registered when the static constructor runs, that is on first
        /// use of Help, for example when XAML sets one of its attached properties.
        /// </summary>
        static Help()
        {
            CommandManager.RegisterClassCommandBinding(
                typeof(FrameworkElement),
                new CommandBinding(ApplicationCommands.Help, Executed, CanExecute));
        }

        public static string GetFilename(DependencyObject d)
        {
            return (string)d.GetValue(FilenameProperty);
        }

        public static void SetFilename(DependencyObject d, string value)
        {
            d.SetValue(FilenameProperty, value);
        }

        public static string GetKeyword(DependencyObject d)
        {
            return (string)d.GetValue(KeywordProperty);
        }

        public static void SetKeyword(DependencyObject d, string value)
        {
            d.SetValue(KeywordProperty, value);
        }

        /// <summary>
        /// CanExecute stays false when no element up the tree has a Filename, so help is disabled
        /// there.
        /// </summary>
        private static void CanExecute(object sender, CanExecuteRoutedEventArgs args)
        {
            if (sender is FrameworkElement frameworkElement)
            {
                var filename = FindFilename(frameworkElement);
                if (!string.IsNullOrEmpty(filename))
                    args.CanExecute = true;
            }
        }

        private static void Executed(object sender, ExecutedRoutedEventArgs args)
        {
            var dependencyObject = args.OriginalSource as DependencyObject;
            // The keyword is read only from the original source and is not searched up the tree,
            // unlike the filename.
            var keyword = GetKeyword(dependencyObject);
            var filename = FindFilename(dependencyObject);
            if (!string.IsNullOrEmpty(filename))
                if (!string.IsNullOrEmpty(keyword))
                {
                    GetHelp(keyword);
                }
                else
                {
                    GetHelp();
                }
        }

        /// <summary>
        /// For example, keyword "export" opens Manual.html#export; a null or empty keyword opens
        /// the page top.
        /// </summary>
        public static void GetHelp(string keyword = null)
        {
            if (string.IsNullOrEmpty(keyword))
                DialogService.OpenHelpDialog(new HtmlDialogViewModel("Help", @"pack://siteoforigin:,,,/Manual/Manual.html"));
            else
                DialogService.OpenHelpDialog(new HtmlDialogViewModel("Help", @"pack://siteoforigin:,,,/Manual/Manual.html#" + keyword));
        }

        /// <summary>
        /// Recurses through VisualTreeHelper.GetParent until it finds a non-empty Filename, or
        /// returns null once it passes the root.
        /// </summary>
        private static string FindFilename(DependencyObject sender)
        {
            if (sender != null)
            {
                string filename = GetFilename(sender);
                if (!string.IsNullOrEmpty(filename))
                    return filename;

                // up the visual/dependency tree
                return FindFilename(VisualTreeHelper.GetParent(sender));
            }
            return null;
        }
    }
}
