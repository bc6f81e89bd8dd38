using System.IO;
using System.Windows;
using Microsoft.Win32;
using RenraLio.Models;
using RenraLio.Services;
namespace RenraLio.Pages;
public partial class SettingsPage:System.Windows.Controls.Page{public SettingsPage(){InitializeComponent();Loaded+=(_,_)=>{var s=AppDataService.Instance.Settings;Folder.Text=s.DownloadFolder;Home.Text=s.HomePage;OpenFolder.IsChecked=s.OpenFolderWhenComplete;};}
/// <summary>
/// The dialog starts in whatever the folder box holds, even if it was typed and not yet saved.
/// </summary>
void Browse_Click(object s,RoutedEventArgs e){var d=new OpenFolderDialog{Title="Choose download folder",InitialDirectory=Folder.Text};if(d.ShowDialog()==true)Folder.Text=d.FolderName;}
/// <summary>
/// The folder is created before the settings change, so an invalid path throws here and the settings
/// are left unchanged and unsaved.
/// </summary>
void Save_Click(object s,RoutedEventArgs e){var x=AppDataService.Instance.Settings;var f=Folder.Text.Trim();Directory.CreateDirectory(f);x.DownloadFolder=f;x.HomePage=Home.Text.Trim();x.OpenFolderWhenComplete=OpenFolder.IsChecked==true;AppDataService.Instance.SaveSettings();MessageBox.Show("Settings saved.");}
}
