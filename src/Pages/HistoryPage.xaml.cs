/*
 * Shows AppDataService's browsing history in a grid, reloaded on each page load. Open passes the
 * selected URL to the navigation callback, and Clear confirms, empties, saves and reloads.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RenraLio.Models;
using RenraLio.Services;
namespace RenraLio.Pages;
public partial class HistoryPage:Page{readonly Action<string> nav;public HistoryPage(Action<string> n){InitializeComponent();nav=n;Loaded+=(_,_)=>Refresh();}
/// <summary>
/// ToList hands the grid a snapshot, so later History changes appear only after Refresh.
/// </summary>
void Refresh()=>Grid.ItemsSource=AppDataService.Instance.History.ToList();HistoryItem? Sel=>Grid.SelectedItem as HistoryItem;
void Open_Click(object s,RoutedEventArgs e){if(Sel!=null)nav(Sel.Url);}void Clear_Click(object s,RoutedEventArgs e){if(MessageBox.Show("Clear browsing history?","WELMERIA Downloader",MessageBoxButton.YesNo)==MessageBoxResult.Yes){AppDataService.Instance.History.Clear();AppDataService.Instance.SaveHistory();Refresh();}}
}
