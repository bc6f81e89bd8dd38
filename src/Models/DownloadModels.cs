/*
 * Two shapes of a download record are defined here. DownloadHistoryItem is a plain property bag
 * with defaults. DownloadItem raises PropertyChanged from every setter so bound views update. Its
 * ProgressText and FileSizeText are computed, so the setters of the values they read also announce
 * them. Both text properties format byte counts through Format, which scales by 1024 up to GB.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
namespace RenraLio.Models;
public sealed class DownloadHistoryItem
{
public Guid Id { get; set; } = Guid.NewGuid();
public string Url { get; set; } = "";
public string FileName { get; set; } = "";
public string FilePath { get; set; } = "";
public DateTime Started { get; set; } = DateTime.Now;
public DateTime? Finished { get; set; }
public long BytesReceived { get; set; }
public long? TotalBytes { get; set; }
/// <summary>
/// Defaults to Completed. A DownloadItem instead starts at Queued, because its backing field has no
/// initializer.
/// </summary>
public DownloadState State { get; set; } = DownloadState.Completed;
public string Status { get; set; } = "Completed";
public string VerificationStatus { get; set; } = "";
public string VerificationDetails { get; set; } = "";
public long? VerifiedFileSize { get; set; }
public string Sha256 { get; set; } = "";
public string PackageName { get; set; } = "";
public string VersionName { get; set; } = "";
public string VersionCode { get; set; } = "";
public string MinSdk { get; set; } = "";
public string TargetSdk { get; set; } = "";
public string AppLabel { get; set; } = "";
public string AppIconPath { get; set; } = "";
}

public sealed class DownloadItem:INotifyPropertyChanged{
private string _status="Queued",_verificationStatus="",_verificationDetails="";
/// <summary>
/// _state is left at default(DownloadState), which is Queued, the enum's first value.
/// </summary>
private DownloadState _state;private double _progress;private long _bytes;private long? _total,_verifiedFileSize;private double _speed;private string _sha256="",_packageName="",_versionName="",_versionCode="",_minSdk="",_targetSdk="",_appLabel="",_appIconPath="";public Guid Id{get;set;}=Guid.NewGuid();public string Url{get;set;}="";public string FileName{get;set;}="";public string FilePath{get;set;}="";public DateTime Started{get;set;}=DateTime.Now;public DownloadState State{get=>_state;set{_state=value;On();}}
public string Status { get => _status; set { _status = value; On(); } }
public string VerificationStatus { get => _verificationStatus; set { _verificationStatus = value; On(); } }
public string VerificationDetails { get => _verificationDetails; set { _verificationDetails = value; On(); } }
/// <summary>
/// Also announces FileSizeText, which reads this value and has no setter of its own to raise the
/// event.
/// </summary>
public long? VerifiedFileSize { get => _verifiedFileSize; set { _verifiedFileSize = value; On(); On(nameof(FileSizeText)); } }
public string FileSizeText => VerifiedFileSize is null ? "" : Format(VerifiedFileSize.Value);
public string Sha256 { get => _sha256; set { _sha256 = value; On(); } }
public string PackageName { get => _packageName; set { _packageName = value; On(); } }
public string VersionName { get => _versionName; set { _versionName = value; On(); } }
public string VersionCode { get => _versionCode; set { _versionCode = value; On(); } }
public string MinSdk { get => _minSdk; set { _minSdk = value; On(); } }
public string TargetSdk { get => _targetSdk; set { _targetSdk = value; On(); } }
public string AppLabel { get => _appLabel; set { _appLabel = value; On(); } }
public string AppIconPath { get => _appIconPath; set { _appIconPath = value; On(); } }
public double Progress{get=>_progress;set{_progress=value;On();}}public long BytesReceived{get=>_bytes;set{_bytes=value;On();}}public long? TotalBytes{get=>_total;set{_total=value;On();}}public double SpeedBytesPerSecond{get=>_speed;set{_speed=value;On();}}
/// <summary>
/// A known positive total gives percent, received/total and speed. A null or zero total fails the
/// lifted comparison and shows only received and speed. Speed is cast to long, dropping fractions.
/// For example, Progress 50 with 524288 of 1048576 bytes at 2048 B/s gives "50.0%  512 KB / 1 MB  2
/// KB/s".
/// </summary>
public string ProgressText=>TotalBytes>0?$"{Progress:0.0}%  {Format(BytesReceived)} / {Format(TotalBytes.Value)}  {Format((long)SpeedBytesPerSecond)}/s":Format(BytesReceived)+"  "+Format((long)SpeedBytesPerSecond)+"/s";
/// <summary>
/// CallerMemberName fills n with the calling property's name. The four progress inputs raise a
/// second event for ProgressText, since that computed property is never set itself.
/// </summary>
public event PropertyChangedEventHandler? PropertyChanged;void On([CallerMemberName] string? n=null){PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(n));if(n is "Progress"or "BytesReceived"or "TotalBytes"or "SpeedBytesPerSecond")PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(nameof(ProgressText)));}
/// <summary>
/// Divides by 1024 until the value is under 1024 or GB is reached, so larger sizes stay in GB. For
/// example, 1536 gives "1.5 KB" and 5 TiB gives "5120 GB".
/// </summary>
static string Format(long n){string[] u={"B","KB","MB","GB"};double d=n;int i=0;while(d>=1024 && i<u.Length-1){d/=1024;i++;}return $"{d:0.##} {u[i]}";}}
public enum DownloadState{Queued,Downloading,Completed,Cancelled,Failed}
