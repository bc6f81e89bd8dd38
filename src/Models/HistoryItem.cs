using System;
namespace RenraLio.Models;
/// <summary>
/// Visited is local time at creation.
/// </summary>
public sealed class HistoryItem{public string Url{get;set;}="";public DateTime Visited{get;set;}=DateTime.Now;}
