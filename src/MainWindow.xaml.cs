using DiskWise.Pages;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace DiskWise
{
    public sealed partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            NavView.SelectedItem = HomeItem;
            ContentFrame.Navigate(typeof(HomePage));
        }

        /// <summary>
        /// Locks or unlocks the navigation items during a clean-up; the page in the frame handles
        /// its own controls.
        /// </summary>
        public void SetNavigationEnabled(bool enabled)
        {
            HomeItem.IsEnabled = enabled;
            if (NavView.SettingsItem is NavigationViewItem settings)
                settings.IsEnabled = enabled;
        }

        private void NavView_ItemInvoked(NavigationView sender, NavigationViewItemInvokedEventArgs args)
        {
            // Invoking the section already shown keeps its page, and with it any scan in progress.
            var page = args.IsSettingsInvoked ? typeof(PlaceholderPage) : typeof(HomePage);
            if (ContentFrame.CurrentSourcePageType != page)
                ContentFrame.Navigate(page, args.IsSettingsInvoked ? "Settings" : null);
        }
    }
}
