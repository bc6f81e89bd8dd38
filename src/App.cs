/*
 * Starts the WPF application after creating a WebView2 environment whose user data folder lies
 * under the user's local app-data directory.
 */
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace RenraLio;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        var env = await CoreWebView2Environment.CreateAsync(null,
            System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RenraLio", "WebView2"));
        base.OnStartup(e);
    }
}
