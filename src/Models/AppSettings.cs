/*
 * Holds user preferences with defaults: a download folder under the profile's Downloads directory,
 * a home page, and two flags.
 */
using System;
using System.IO;
namespace RenraLio.Models;
public sealed class AppSettings
{
public string DownloadFolder{get;set;}=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),"Downloads","WELMERIA Downloader");
public bool AskBeforeDownload{get;set;}
public bool OpenFolderWhenComplete{get;set;}
public string HomePage{get;set;}="https://www.google.com/";
}
