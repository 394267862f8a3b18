using System.IO;
using System.Timers;
using System.Windows;

namespace PhotoManage;

public sealed class Updater
{
  public const string DefaultFeed = "https://updates.example/apps/photo";
  readonly Velopack.UpdateManager _mgr;
  Velopack.UpdateInfo _ready;

  public Updater()
  {
    // An empty PHOTOMANAGE_FEED counts as unset, so the default feed is used.
    var src = Environment.GetEnvironmentVariable("PHOTOMANAGE_FEED") is {Length: > 0} e ? e : DefaultFeed;
    // A fully qualified path is read as a local release folder; anything else, including a
    // relative path, is treated as a URL.
    Velopack.Sources.IUpdateSource feed = Path.IsPathFullyQualified(src)
      ? new Velopack.Sources.SimpleFileSource(new DirectoryInfo(src))
      : new Velopack.Sources.SimpleWebSource(src);
    _mgr = new(feed);
  }

  // False in dev runs (not from a Velopack-installed copy)
  public bool IsInstalled => _mgr.IsInstalled;
  public string CurrentVersion => _mgr.CurrentVersion?.ToString();

  // Downloads to local packages dir; returns new version or null
  public async Task<string> CheckAndDownloadAsync()
  {
    if (!_mgr.IsInstalled) return null;  // dev run — no install dir to patch
    try
    {
      var u = await _mgr.CheckForUpdatesAsync();
      if (u == null) return null;
      await _mgr.DownloadUpdatesAsync(u);
      // Kept only after the download succeeds, so the apply methods never act on an undownloaded
      // release.
      _ready = u;
      return u.TargetFullRelease.Version.ToString();
    }
    catch (Exception e) { Db.Log("update check failed: " + e.Message); return null; }
  }

  // User clicked "Atnaujinti dabar": swap + restart now
  public void ApplyAndRestart()
  {
    if (_ready == null) return;
    // Cleared before applying so a second click does nothing.
    var u = _ready; _ready = null;
    _mgr.ApplyUpdatesAndRestart(u.TargetFullRelease);
  }

  // Plain close: Updater.exe waits for us to exit, then swaps silently. Next launch is new.
  public void ApplyOnExit()
  {
    if (_ready == null) return;
    // Skipped when nothing was downloaded, so a normal close never starts the updater.
    try { _mgr.WaitExitThenApplyUpdates(_ready.TargetFullRelease, true, false); }
    catch (Exception e) { Db.Log("update on exit failed: " + e.Message); }
  }
}
