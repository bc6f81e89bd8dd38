/*
 * Start page with one address box. UrlService.Normalize turns the typed text into a URL, which is
 * added to history and then either browsed through the navigation callback or handed to
 * DownloadManager.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenraLio.Services;
namespace RenraLio.Pages;
public partial class HomePage:Page{readonly Action<string> nav;public HomePage(Action<string> n){InitializeComponent();nav=n;}
void Go(){var u=UrlService.Normalize(Input.Text);AppDataService.Instance.AddHistory(u);nav(u);}void Go_Click(object s,RoutedEventArgs e)=>Go();void Input_KeyDown(object s,KeyEventArgs e){if(e.Key==Key.Enter)Go();}
/// <summary>
/// The confirmation appears only after StartAsync returns, and the download's status is shown on
/// the Downloads page.
/// </summary>
async void Download_Click(object s,RoutedEventArgs e){var u=UrlService.Normalize(Input.Text);AppDataService.Instance.AddHistory(u);await DownloadManager.Instance.StartAsync(u);MessageBox.Show("Download added. Open Downloads to view its status.","WELMERIA Downloader");}
void Downloads_Click(object s,RoutedEventArgs e)=>NavigationService.Navigate(new DownloadsPage());
}
