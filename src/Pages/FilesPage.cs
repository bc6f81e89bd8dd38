/*
 * Lists the files in the configured download folder, newest first, and lets the user open, reveal
 * or delete the selected file. The list is a snapshot reloaded on page load, on refresh and after
 * each deletion.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RenraLio.Services;
namespace RenraLio.Pages;
public partial class FilesPage:Page
{
    public FilesPage(){InitializeComponent();Loaded+=(_,_)=>LoadFiles();}
    /// <summary>
    /// The folder is created first so that listing works even before anything has been downloaded
    /// into it.
    /// </summary>
    void LoadFiles(){string folder=AppDataService.Instance.Settings.DownloadFolder;Directory.CreateDirectory(folder);Files.ItemsSource=Directory.GetFiles(folder).OrderByDescending(File.GetLastWriteTime).ToList();}
    string? Sel=>Files.SelectedItem as string;
    void Refresh_Click(object s,RoutedEventArgs e)=>LoadFiles();
    void Open_Click(object s,RoutedEventArgs e){if(Sel!=null)Process.Start(new ProcessStartInfo(Sel){UseShellExecute=true});}
    /// <summary>
    /// With nothing selected, the download folder itself is opened; an existing file is opened with
    /// /select so that it is highlighted.
    /// </summary>
    void Folder_Click(object s,RoutedEventArgs e){string target=Sel??AppDataService.Instance.Settings.DownloadFolder;Process.Start(new ProcessStartInfo("explorer.exe",File.Exists(target)?$"/select,\"{target}\"":$"\"{target}\""){UseShellExecute=true});}
    void Delete_Click(object s,RoutedEventArgs e){if(Sel!=null&&MessageBox.Show($"Delete {Path.GetFileName(Sel)}?","WELMERIA Downloader",MessageBoxButton.YesNo)==MessageBoxResult.Yes){File.Delete(Sel);LoadFiles();}}
}
