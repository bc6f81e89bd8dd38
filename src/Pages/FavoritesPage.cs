/*
 * Lists saved favorites, opens the selected one through the navigation callback supplied by the
 * caller, and deletes entries with an immediate save.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RenraLio.Models;
using RenraLio.Services;
namespace RenraLio.Pages;
public partial class FavoritesPage:Page
{
    private readonly Action<string> nav;
    public FavoritesPage(Action<string> n){InitializeComponent();nav=n;Loaded+=(_,_)=>Refresh();}
    /// <summary>
    /// The grid gets a copy made by ToList, so it changes only when Refresh runs again, as it does
    /// after each removal.
    /// </summary>
    void Refresh()=>Grid.ItemsSource=AppDataService.Instance.Favorites.ToList();
    Favorite?Sel=>Grid.SelectedItem as Favorite;
    void Open_Click(object s,RoutedEventArgs e){if(Sel!=null)nav(Sel.Url);} 
    void Remove_Click(object s,RoutedEventArgs e){if(Sel==null)return;AppDataService.Instance.Favorites.Remove(Sel);AppDataService.Instance.SaveFavorites();Refresh();}
}
