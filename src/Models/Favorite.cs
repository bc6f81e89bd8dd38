using System;
namespace RenraLio.Models;
/// <summary>
/// Added takes local time when the object is made.
/// </summary>
public sealed class Favorite{public string Title{get;set;}="";public string Url{get;set;}="";public DateTime Added{get;set;}=DateTime.Now;}
