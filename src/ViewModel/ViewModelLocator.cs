/*
 * Sets MVVM Light's SimpleIoc as the service locator once, in the static constructor, and
 * registers the design-time or run-time IDataService depending on design mode. It also registers
 * MainViewModel.
 */
using CommonServiceLocator;
using Creative.MinecraftScan.Design;
using Creative.MinecraftScan.Model;
using GalaSoft.MvvmLight.Ioc;

namespace Creative.MinecraftScan.ViewModel
{
    public class ViewModelLocator
    {
        static ViewModelLocator()
        {
            ServiceLocator.SetLocatorProvider(() => SimpleIoc.Default);

            if (GalaSoft.MvvmLight.ViewModelBase.IsInDesignModeStatic)
            {
                // Create design time view services and models
                SimpleIoc.Default.Register<IDataService, DesignDataService>();
            }
            else
            {
                // Create run time view services and models
                SimpleIoc.Default.Register<IDataService, DataService>();
            }

            SimpleIoc.Default.Register<MainViewModel>();
        }

        /// <summary>
        /// Each read resolves through the service locator. SimpleIoc hands back one shared default
        /// instance, created on first request, so every binding to Main sees the same view model.
        /// </summary>
        public MainViewModel Main => ServiceLocator.Current.GetInstance<MainViewModel>();

        public static void Cleanup()
        {
        }
    }
}
