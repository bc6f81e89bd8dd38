/*
 * Hosts every page in one frame, starting on the home page and switching pages when a navigation
 * button is clicked. Home, favorites and history pages get NavigateBrowser as a callback, so
 * choosing an address there opens a new browser page for that address in the same frame.
 */
using System.Windows;
using System.Windows.Controls;
using RenraLio.Pages;

namespace RenraLio
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            MainFrame.Navigate(new HomePage(NavigateBrowser));
        }

        void NavigateBrowser(string u)
        {
            MainFrame.Navigate(new BrowserPage(u));
        }

        void Nav_Click(object s, RoutedEventArgs e)
        {
            var tag = (s as Button)?.Tag?.ToString();
            // A sender that is not a Button, or a tag matching no case, leaves the frame as it is,
            // and each match builds a new page instance.
            switch (tag)
            {
                case "Home":
                    MainFrame.Navigate(new HomePage(NavigateBrowser));
                    break;
                case "Browser":
                    MainFrame.Navigate(new BrowserPage());
                    break;
                case "Downloads":
                    MainFrame.Navigate(new DownloadsPage());
                    break;
                case "Files":
                    MainFrame.Navigate(new FilesPage());
                    break;
                case "Favorites":
                    MainFrame.Navigate(new FavoritesPage(NavigateBrowser));
                    break;
                case "History":
                    MainFrame.Navigate(new HistoryPage(NavigateBrowser));
                    break;
                case "Settings":
                    MainFrame.Navigate(new SettingsPage());
                    break;
                // The dialog is modal and owned by this window, and the frame keeps its current
                // page.
                case "About":
                    var about = new AboutWindow { Owner = this };
                    about.ShowDialog();
                    break;
            }
        }

    }
}
