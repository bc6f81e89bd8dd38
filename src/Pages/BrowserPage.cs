/*
 * Hosts an embedded WebView2 browser whose setup waits for the page's Loaded event. Setup creates
 * the browser environment in a per-user data folder, wires navigation and download events, and
 * then opens the start address or the saved home page. The address box and toolbar buttons go
 * through Navigate, which normalizes the text before loading it. Each completed navigation is
 * added to history. Downloads that the browser starts are redirected to a prepared path and handed
 * to the shared download manager.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RenraLio.Services;
namespace RenraLio.Pages;
public partial class BrowserPage : Page
{
    /// <summary>
    /// Address passed to the constructor; when it is null, the saved home page is opened once the
    /// browser is ready.
    /// </summary>
    readonly string? initial;
    public BrowserPage(string? u = null) { InitializeComponent(); initial=u; Loaded += LoadedPage; }
    async void LoadedPage(object s, RoutedEventArgs e) {
        try {
            string dataFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RenraLio","WebView2");
            Directory.CreateDirectory(dataFolder);
            // A blank version string stops setup with an error message, so the page stays without
            // a working browser.
            string runtimeVersion=CoreWebView2Environment.GetAvailableBrowserVersionString();
            if(string.IsNullOrWhiteSpace(runtimeVersion)) {
                MessageBox.Show("Microsoft Edge WebView2 Runtime could not be found.\n\nPlease run the WELMERIA Downloader installer again.","WELMERIA Downloader",MessageBoxButton.OK,MessageBoxImage.Error);
                return;
            }
            // CoreWebView2 exists only after EnsureCoreWebView2Async completes with this
            // environment, so all event wiring has to come after this await.
            var env=await CoreWebView2Environment.CreateAsync(null,dataFolder);await Web.EnsureCoreWebView2Async(env);
            Web.CoreWebView2.Settings.AreDevToolsEnabled=true; Web.CoreWebView2.NavigationStarting+=(_,a)=>Dispatcher.Invoke(()=>Address.Text=a.Uri);
            // Reads Web.Source rather than the typed text, so history records the address the page
            // ended on after any redirects.
            Web.CoreWebView2.NavigationCompleted+=(_,_)=>{if(Web.Source!=null){ Address.Text=Web.Source.ToString(); AppDataService.Instance.AddHistory(Address.Text);} };
            Web.CoreWebView2.DownloadStarting+=DownloadStarting;
            // Runs only after the events are attached, so the first navigation also updates the
            // address box and history.
            Navigate(initial??AppDataService.Instance.Settings.HomePage);
        } catch(Exception ex) {
            // The path is built again here because the variable declared in the try block is out
            // of scope.
            string dataFolder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"RenraLio","WebView2");
            MessageBox.Show("WELMERIA Downloader could not initialize its web browser.\n\n"+ex.Message+"\n\nWebView2 data folder:\n"+dataFolder,"WELMERIA Downloader - WebView2 Error",MessageBoxButton.OK,MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// Before setup finishes, CoreWebView2 is null, so only the address box changes and nothing
    /// loads.
    /// </summary>
    void Navigate(string t) { string u=UrlService.Normalize(t); Address.Text=u; Web.CoreWebView2?.Navigate(u); }
    void Go_Click(object s,RoutedEventArgs e)=>Navigate(Address.Text); void Address_KeyDown(object s,KeyEventArgs e){if(e.Key==Key.Enter)Navigate(Address.Text);}
    void Back_Click(object s,RoutedEventArgs e){if(Web.CanGoBack)Web.GoBack();} void Forward_Click(object s,RoutedEventArgs e){if(Web.CanGoForward)Web.GoForward();} void Refresh_Click(object s,RoutedEventArgs e)=>Web.Reload();
    /// <summary>
    /// Sends the normalized address straight to the download manager without using the browser.
    /// </summary>
    async void Download_Click(object s,RoutedEventArgs e)=>await DownloadManager.Instance.StartAsync(UrlService.Normalize(Address.Text));
    /// <summary>
    /// Newest favorite goes first; the page title is used when available, otherwise the URL.
    /// </summary>
    void Favorite_Click(object s,RoutedEventArgs e){var u=Address.Text;if(string.IsNullOrWhiteSpace(u))return;AppDataService.Instance.Favorites.Insert(0,new(){Title=Web.CoreWebView2?.DocumentTitle??u,Url=u});AppDataService.Instance.SaveFavorites();MessageBox.Show("Added to Favorites.");}
    void DownloadStarting(object? s, CoreWebView2DownloadStartingEventArgs e) {
        // The prepared path replaces the browser's suggested path. Setting Handled hides the
        // browser's own download UI, and the operation is then tracked by the download manager.
        string resultFilePath = DownloadManager.PrepareWebViewTarget(e.ResultFilePath);
        e.ResultFilePath = resultFilePath;
        e.Handled = true;
        e.Cancel = false;
        DownloadManager.Instance.TrackWebViewDownload(e.DownloadOperation, resultFilePath);
    }
}
