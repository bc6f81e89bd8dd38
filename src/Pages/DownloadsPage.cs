/*
 * Shows the shared download collection in a grid and narrows it with a status dropdown and five
 * text filters. RefreshFilter combines these into one predicate and rebuilds it whenever a filter
 * control or the collection changes. Toolbar actions act on the selected row, or, for
 * reverify-all, on every completed entry whose file still exists, and leave the actual work to the
 * download manager. Each action checks for a selection and for the file on disk before acting.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using RenraLio.Models;
using RenraLio.Services;
namespace RenraLio.Pages;
public partial class DownloadsPage : Page
{
    /// <summary>
    /// The grid shows the shared download list directly; while the page is shown, any add or remove
    /// reapplies the current filters, and showing it again catches up on what it missed.
    /// </summary>
    public DownloadsPage(){InitializeComponent();Grid.ItemsSource=DownloadManager.Instance.Items;Loaded+=(_,_)=>{DownloadManager.Instance.Items.CollectionChanged+=ItemsChanged;RefreshFilter();};Unloaded+=(_,_)=>DownloadManager.Instance.Items.CollectionChanged-=ItemsChanged;}
    /// <summary>
    /// Any add, remove or reset in the shared list reapplies the current filters.
    /// </summary>
    void ItemsChanged(object? s,System.Collections.Specialized.NotifyCollectionChangedEventArgs e)=>RefreshFilter();
    /// <summary>
    /// Null when no row is selected; every row action checks this before acting.
    /// </summary>
    DownloadItem?Sel=>Grid.SelectedItem as DownloadItem;
    private void FilterBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        RefreshFilter();
    }
    private void MetadataFilter_TextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshFilter();
    }
    private void ClearFilters_Click(object sender, RoutedEventArgs e)
    {
        FilterBox.SelectedIndex = 0;
        PackageFilterBox.Text = "";
        LabelFilterBox.Text = "";
        VersionFilterBox.Text = "";
        MinSdkFilterBox.Text = "";
        TargetSdkFilterBox.Text = "";
        RefreshFilter();
    }
    private void RefreshFilter()
    {
        // Filter controls can raise change events while InitializeComponent is still building the
        // page, before these elements are set; this guard makes those early calls do nothing.
        if (Grid == null || FilterBox == null) return;
        var view = CollectionViewSource.GetDefaultView(Grid.ItemsSource);
        if (view == null) return;

        // The selected item's Tag names the status filter; with no selection or no Tag, "All" is
        // used and every status passes.
        string filter = (FilterBox.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "All";
        // The box values are captured once here, so the predicate keeps using these snapshots
        // until the next RefreshFilter call.
        string package = PackageFilterBox?.Text?.Trim() ?? "";
        string label = LabelFilterBox?.Text?.Trim() ?? "";
        string version = VersionFilterBox?.Text?.Trim() ?? "";
        string minSdk = MinSdkFilterBox?.Text?.Trim() ?? "";
        string targetSdk = TargetSdkFilterBox?.Text?.Trim() ?? "";

        // A row is shown only if it passes every condition; a blank filter box always passes.
        view.Filter = obj =>
            obj is DownloadItem item
            && MatchesFilter(item, filter)
            && Contains(item.PackageName, package)
            && Contains(item.AppLabel, label)
            && Contains(item.VersionName, version)
            && MatchesSdk(item.MinSdk, minSdk)
            && MatchesSdk(item.TargetSdk, targetSdk);

        view.Refresh();
    }
    /// <summary>
    /// A null field counts as empty, so it fails any non-blank filter. Matching is a
    /// case-insensitive substring test: "EXAMPLE" matches "com.example.app".
    /// </summary>
    private static bool Contains(string? value, string filter)
    {
        return string.IsNullOrWhiteSpace(filter) || (value ?? "").Contains(filter, StringComparison.OrdinalIgnoreCase);
    }
    private static bool MatchesSdk(string? value, string filter)
    {
        if (string.IsNullOrWhiteSpace(filter)) return true;
        // A numeric filter acts as a minimum: "26" matches "26" and "28" but not "24", and not a
        // value that isn't a number. A non-numeric filter falls back to a substring match.
        if (!int.TryParse(filter, out int wanted)) return Contains(value, filter);
        return int.TryParse(value, out int actual) && actual >= wanted;
    }
    private static bool MatchesFilter(DownloadItem item, string filter)
    {
        // A null status counts as blank and therefore as unverified.
        string status = item.VerificationStatus ?? "";
        return filter switch
        {
            "Valid" => status.Equals("VALID APK", StringComparison.OrdinalIgnoreCase),
            "Invalid" => !string.IsNullOrWhiteSpace(status) && !status.Equals("VALID APK", StringComparison.OrdinalIgnoreCase),
            "Unverified" => string.IsNullOrWhiteSpace(status),
            _ => true
        };
    }
    async void ReverifyAll_Click(object s, RoutedEventArgs e)
    {
        // Taken as a separate list so changes to the shared collection during the awaits below
        // don't affect the loop.
        var candidates = DownloadManager.Instance.Items.Where(x => x.State == DownloadState.Completed && File.Exists(x.FilePath)).ToList();

        if (candidates.Count == 0)
        {
            MessageBox.Show("There are no completed download-history files available to reverify.", "WELMERIA Downloader", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // The button is disabled so a second run can't start while this one is in progress; its
        // content is saved so it can be restored afterwards.
        ReverifyAllButton.IsEnabled = false;
        object originalText = ReverifyAllButton.Content;

        try
        {
            for (int i = 0; i < candidates.Count; i++)
            {
                ReverifyAllButton.Content = $"Reverifying {i + 1}/{candidates.Count}...";
                // Items are verified one at a time, in list order.
                await DownloadManager.Instance.VerifyAsync(candidates[i]);

                // Keep the table and filter counts current while work is still running.
                RefreshFilter();
            }

            // Counted across the whole list after the loop, including entries whose files vanished
            // during the run.
            int missing = DownloadManager.Instance.Items.Count(x => x.State == DownloadState.Completed && !File.Exists(x.FilePath));
            // Chooses the plural form: 1 gives "entry", 3 gives "entries".
            string msg = $"Reverified {candidates.Count:N0} download history entr{(candidates.Count == 1 ? "y" : "ies")}.";
            if (missing > 0)
                msg += $"\n\nSkipped {missing:N0} entr{(missing == 1 ? "y" : "ies")} because the downloaded file no longer exists.";
            msg += "\n\nNo downloaded files were changed or deleted.";
            MessageBox.Show(msg, "WELMERIA Downloader", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        finally
        {
            // In finally, so the button comes back even when a verification throws.
            ReverifyAllButton.Content = originalText;
            ReverifyAllButton.IsEnabled = true;
            RefreshFilter();
        }
    }
    void Cancel_Click(object s,RoutedEventArgs e){if(Sel!=null)DownloadManager.Instance.Cancel(Sel);} 
    async void Retry_Click(object s,RoutedEventArgs e){if(Sel!=null)await DownloadManager.Instance.RetryAsync(Sel);} 
    /// <summary>
    /// A missing file gets a message instead of being passed to verification.
    /// </summary>
    async void Verify_Click(object s,RoutedEventArgs e){if(Sel==null)return;if(!File.Exists(Sel.FilePath)){MessageBox.Show("The downloaded file no longer exists.","WELMERIA Downloader",MessageBoxButton.OK,MessageBoxImage.Information);return;}await DownloadManager.Instance.VerifyAsync(Sel);} 
    void Open_Click(object s,RoutedEventArgs e){ if(Sel!=null&&File.Exists(Sel.FilePath))System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Sel.FilePath){UseShellExecute=true}); }
    /// <summary>
    /// explorer's /select opens the folder with the file highlighted; the path is quoted so spaces
    /// don't split the argument.
    /// </summary>
    void Folder_Click(object s,RoutedEventArgs e){ if(Sel!=null && File.Exists(Sel.FilePath))System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("explorer.exe",$"/select,\"{Sel.FilePath}\""){UseShellExecute=true}); }
    void Remove_Click(object s,RoutedEventArgs e)
    {
        if(Sel==null)return;
        // An entry still in the Downloading state has to be cancelled before it can be removed.
        if(Sel.State==DownloadState.Downloading){MessageBox.Show("Cancel the active download before removing it from the list.","WELMERIA Downloader",MessageBoxButton.OK,MessageBoxImage.Information);return;}
        DownloadManager.Instance.RemoveFromList(Sel);
    }
    void Clear_Click(object s,RoutedEventArgs e){ if(MessageBox.Show("Clear download history?\n\nDownloaded APK and other files will NOT be deleted.","WELMERIA Downloader",MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes)DownloadManager.Instance.ClearHistory(); }
}
