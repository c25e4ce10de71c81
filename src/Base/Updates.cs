using System;

namespace Base
{
    // What the Updater hands out about an available update.
    public interface Update
    {
        bool IsDownloaded { get; }
        bool IsInstalled { get; }
        Version Version { get; }
        UpdatePriority Priority { get; }
        UpdateType Type { get; }
        string Product { get; }
    }

    public enum UpdatePriority
    {
        Normal,
        High,
        Critical,
    }

    public enum UpdateType
    {
        Full,
        Patch,
    }

    public delegate void UpdateAvailableDelegate(Update update);
    public delegate void UpdateNotNeededDelegate();
    public delegate void ScanFailedDelegate(Exception e);
    public delegate bool GetApplicationInfoDelegate(out string serial, out string userid, out string product, out string branding, out string desired_branch, out Version version);
    public delegate void DownloadCompletedDelegate(Update update);
    public delegate void DownloadProgressChangedDelegate(Update update, int percent);
    public delegate void DownloadFailedDelegate(Update update, Exception e);
    public delegate void InstallCompletedDelegate(Update update);
    public delegate void InstallFailedDelegate(Update update, Exception e);
}
