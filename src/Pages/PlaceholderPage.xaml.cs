/*
 * Shows a page whose title comes from the navigation parameter. A blank or non-string parameter
 * keeps the title set in the XAML.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;

namespace DiskWise.Pages
{
    public sealed partial class PlaceholderPage : Page
    {
        public PlaceholderPage()
        {
            InitializeComponent();
        }

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            base.OnNavigatedTo(e);
            if (e.Parameter is string title && !string.IsNullOrWhiteSpace(title))
                TitleText.Text = title;
        }
    }
}
