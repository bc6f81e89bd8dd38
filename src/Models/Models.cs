/*
 * Two bindable records, a saved favorite and a visited page; each raises PropertyChanged from
 * every property setter.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace RenraLio.Models;

public class Favorite : INotifyPropertyChanged
{
    /// <summary>
    /// Added defaults to the moment the object is created, so a deserialized favorite keeps this
    /// value only when the JSON lacks the property.
    /// </summary>
    private string _title = ""; private string _url = ""; private DateTime _added = DateTime.Now;
    public string Title { get=>_title; set{_title=value;P();} } public string Url { get=>_url; set{_url=value;P();} }
    public DateTime Added { get=>_added; set{_added=value;P();} }
    /// <summary>
    /// CallerMemberName fills n with the calling setter's property name, so each bare P() reports
    /// its own property; the event fires even if the value did not change.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged; private void P([CallerMemberName]string? n=null)=>PropertyChanged?.Invoke(this,new(n));
}
public class HistoryItem : INotifyPropertyChanged
{
    private string _url = ""; private DateTime _visited = DateTime.Now;
    public string Url { get=>_url; set{_url=value;P();} } public DateTime Visited { get=>_visited; set{_visited=value;P();} }
    public event PropertyChangedEventHandler? PropertyChanged; private void P([CallerMemberName]string? n=null)=>PropertyChanged?.Invoke(this,new(n));
}
