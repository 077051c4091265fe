/*
 * Synchronizes the files of one server namespace between the user's home folder and the server.
 * SyncThisData runs a sync only the first time a server name appears in MainStorage's SyncList.
 * syncData gathers local files, merges the server listing into the same DataSyncItem list,
 * attaches queued delete commands, and tallies per-item states and timestamps. It then either
 * processes every item directly or asks MainStorage's conflict callback whether to prefer local or
 * server copies. The steps share the item list and counters and must run in that order, because
 * each later step reads state set by an earlier one.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Diagnostics;
using System.IO;
using rz = Ixtelin.Emily.Common;
using System.Reflection;

namespace Ixtelin.Storage
{
  public class DataSyncer
  {
    #region Initialization
    /// <summary>
    /// Prefix put before every message the logger helpers write, both to log4net and to the sync
    /// log buffer.
    /// </summary>
    const string hdr = "DataSync::";
    /// <summary>
    /// Static, so one lock serializes SyncThisData across all instances and threads; the whole sync
    /// runs while it is held, so concurrent callers wait.
    /// </summary>
    static object dataSyncLock = new object();
    private static readonly rz.ILogger _logger = new rz.Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    /// <summary>
    /// Overall outcome of a run; within this class only Pending, SyncComplete and Failed are ever
    /// assigned.
    /// </summary>
    public enum DataSyncStatus { Pending, SyncComplete, NotLoggedIn, OfflineMode, Mismatch_LocalIsNewer
      , Mismatch_ServerIsNewer, Failed}
    public DataSyncStatus Status { get; set; }
    public StorageSpecification StorageSpec { get; set; }
    public DateTime SyncCompletion { get; set; }
    /// <summary>
    /// Per-state tallies filled by checkTimers; the constructor zeroes them and each instance syncs
    /// once, so they describe a single run.
    /// </summary>
    public int CountSameTime { get; set; }
    public int CountLocalIsNewer { get; set; }
    public int CountLocalOnly { get; set; }
    public int CountServerIsNewer { get; set; }
    public int CountServerOnly { get; set; }
    public int CountServerDelete { get; set; }
    /// <summary>
    /// Newest server and local timestamps seen by checkTimers; they start at construction time and
    /// are reset to DateTime.MinValue before the tally.
    /// </summary>
    public DateTime LastServerTime { get; set; }
    public DateTime LastLocalTime { get; set; }
    private string localRootFolder { get; set; }
    /// <summary>
    /// Every file known from either side: one entry per local file, with server entries merged into
    /// the matching local entry or appended when none matches.
    /// </summary>
    private List<DataSyncItem> DataSyncItems { get; set; }
    /// <summary>
    /// In-memory copy of all log lines for this run; flushLog may write it to disk and then
    /// replaces it.
    /// </summary>
    private StringBuilder syncLog;
    #endregion


    /// <summary>
    /// Looks up an existing syncer for the spec's server name, ignoring case via IsMatch. Only when
    /// none exists does it create one, run the full sync synchronously and add it to the list, so
    /// later calls for that name just log the earlier completion time. A run that ended Failed is
    /// cached the same way. SingleOrDefault throws if the list holds more than one matching entry.
    /// </summary>
    public static void SyncThisData(StorageSpecification spec)
    {
      DataSyncer result;
      lock (dataSyncLock)
      {
        _logger.Debug("DataSync::SPC={0}", spec.ServerName);

        var list = rz.Singleton<MainStorage>.Instance.SyncList;

        result = list.SingleOrDefault(p => p.IsMatch(spec));
        if (result == null)
        {
          result = new DataSyncer(spec);
          result.syncData();
          rz.Singleton<MainStorage>.Instance.SyncList.Add(result);
          _logger.Debug("DataSync::NEW={0} time={1}", spec.ServerName, result.SyncCompletion);
        }
        else
        {
          _logger.Debug("DataSync::old={0} time={1}", spec.ServerName, result.SyncCompletion);
        }
      }
    }

    #region CTOR
    private DataSyncer()
    {
    }

    /// <summary>
    /// Reads the home folder through MainStorage's CurrentUser, so a user must be signed in before
    /// a syncer is built; a null user makes this chain throw.
    /// </summary>
    private DataSyncer(StorageSpecification storageSpec)
    {
      syncLog = new StringBuilder();
      Status = DataSyncStatus.Pending;
      StorageSpec = storageSpec;
      localRootFolder = rz.Singleton<MainStorage>.Instance.CurrentUser.UserAccount.HomeFolder;
      DataSyncItems = new List<DataSyncItem>();
      CountSameTime = 0;
      CountLocalIsNewer = 0;
      CountLocalOnly = 0;
      CountServerIsNewer = 0;
      CountServerOnly = 0;
      CountServerDelete = 0;
      // Start values only; checkTimers overwrites both with DateTime.MinValue before tallying.
      LastServerTime = LastLocalTime = DateTime.Now;
      logger("CTOR::Spec={0}", storageSpec.ServerName);
    }

    /// <summary>
    /// Determines if syncronization is complete
    /// </summary>
    public bool IsSyncComplete()
    {
      if (Status == DataSyncStatus.SyncComplete) { return true; }
      return false;
    }

    /// <summary>
    /// Determines if this item is for the same server namespace
    /// </summary>
    public bool IsMatch(StorageSpecification storageSpec)
    {
      // Compares ServerName ignoring case, so "Abc" and "abc" share one syncer.
      if (string.Compare(StorageSpec.ServerName, storageSpec.ServerName, true) == 0)
      {
        return true;
      }

      return false;
    }
    #endregion Initialization
 
    #region Process

    /// <summary>
    /// Performs the actual synchronization
    /// </summary>
    private void syncData()
    {
      // Local files must be read first: getServer merges server entries into the local list, and
      // getPending and checkTimers work on those merged entries.
      logger("GetLocal");
      getLocal();
      logger("GetServer");
      // getServer returns false only when the server enumeration yields null; the run then skips
      // all processing but is still marked SyncComplete.
      var networkIssue = !getServer();

      if (networkIssue)
      {
        Status = DataSyncStatus.SyncComplete;    // just get out
      }
      else
      {
        logger("GetPending");
        getPending();
        logger("CheckTimers");
        checkTimers();

        //
        // check for sync flag
        //
        if (syncImmediate())
        {
          logger("SYNC IMMEDIATE");
          Status = processAllItems();
        }
        else
        {
          //
          // callback to see how to sync
          //
          logger("Conflict - callback");
          var dataOption = rz.Singleton<MainStorage>.Instance.OnDataSyncConflict(this);

          logger("Conflict - response = {0}", dataOption);
          // Only PreferLocal and PreferServer act; for any other answer no item is touched and
          // Status stays Pending. The returned status is not needed here because both methods also
          // store it in Status.
          switch (dataOption)
          {
            case DataSyncAction.PreferLocal:
              processUpload();
              break;

            case DataSyncAction.PreferServer:
              processDownload();
              break;
          }
        }
      }

      // Set on every path, including the network-failure exit, and logged later by SyncThisData.
      SyncCompletion = DateTime.Now;
      logger("DONE::Spec={0}, Status={1}", StorageSpec.ServerName, Status);
      flushLog();
    }

    /// <summary>
    /// Get local data
    /// </summary>
    private void getLocal()
    {
      // Local files live under HomeFolder\ServerName, e.g. home "C:\H" and server name "App" give
      // "C:\H\App". Every file in all its subfolders becomes a local-only item until getServer
      // pairs it; a missing folder yields no local items.
      var path = Path.Combine(localRootFolder, StorageSpec.ServerName);
      var root = new DirectoryInfo(path);
      if (root != null)
      {
        if (root.Exists)
        {
          var localfiles = root.GetFiles("*.*", SearchOption.AllDirectories);
          foreach (var lf in localfiles)
          {
            var item = new DataSyncItem(lf);
            DataSyncItems.Add(item);
            logger("LOCAL time={0:yyyy/MM/dd HH:mm:ss}, name={1}, path={2}", lf.LastWriteTime, lf.Name, lf.DirectoryName);
          }
        }
      }
    }

    /// <summary>
    /// Get server data
    /// </summary>
    private bool getServer()
    {
      // The listing is requested with the server name followed by '%' and an empty second
      // argument; a null answer is treated as a network failure.
      var path = StorageSpec.ServerName + "%";
      var serverFiles = rz.Singleton<MainStorage>.Instance.EnumerateServer(path, "");
      if (serverFiles == null)
      {
        logger("FAIL - network error, spec={0}", path);
        return false;
      }

      DataSyncItem item;
      string localFolder;

      foreach (var sf in serverFiles)
      {
        logger("SRVR time={0:yyyy/MM/dd HH:mm:ss}, name={1}, path={2}", sf.LocalTime, sf.Name, sf.Path);

        item = null;
        // Pairs by the local folder the server path maps to plus the file name, e.g. root "C:\H"
        // and sf.Path "App\Sub" give "C:\H\App\Sub" for IsLocalMatch. The first match receives the
        // server data; otherwise a server-only item is appended. The search is linear, so it costs
        // local count times server count comparisons.
        localFolder = Path.Combine(localRootFolder, sf.Path);
        foreach (var i in DataSyncItems)
        {
          if (i.IsLocalMatch(localFolder, sf.Name))
          {
            item = i;
            break;
          }
        }

        if (item != null)
        {
          item.ServerItem = new DataSyncSetting(sf);
        }
        else
        {
          item = new DataSyncItem(sf);
          DataSyncItems.Add(item);
        }
      }
      return true;
    }

    /// <summary>
    /// Get pending changes
    /// </summary>
    private void getPending()
    {
      // Pending queue entries are filtered to the signed-in user's address and this server name;
      // GetPendingItems returns null rather than an empty list when there are none.
      var emailaddress = rz.Singleton<MainStorage>.Instance.CurrentUser.EMailAddress;
      var pendings = StorageSetting.GetPendingItems(emailaddress, StorageSpec);
      if (pendings == null || pendings.Count == 0)
      {
        logger("Pending items empty");
        return;
      }

      string path, name;
      DateTime date;
      DataSyncItem item;

      // Every entry's queue file is deleted after it is examined, whatever its command and whether
      // or not a match was found, so queued writes are removed from the queue here too.
      foreach (var p in pendings)
      {
        path = p.StorageSpec.ServerName;
        name = p.SettingName;
        date = p.DateCreated;
        // Only Delete entries affect the sync: they are attached to the item whose server path and
        // name match, which checkTimers then counts as ServerDelete; other commands are just
        // logged.
        switch (p.Command)
        {
          default:
            logger("{0} time={1:yyyy/MM/dd HH:mm:ss}, path={2}, name={3}", p.Command, date, path, name);
            break;

          case StorageCommand.Delete:
            logger("QDELT time={0:yyyy/MM/dd HH:mm:ss}, path={1}, name={2}", date, path, name);
            item = null;
            foreach (var i in DataSyncItems)
            {
              if (i.IsServerMatch(path, p.SettingName))
              {
                item = i;
                break;
              }
            }

            if (item != null)
            {
              item.DeleteItem = new DataSyncSetting(p);
            }
            else
            {
              logger("SERVER item not found");
            }
            break;
        }

        //
        // clearout the queue
        //
        p.DeleteFromDisk();
      }
    }

    /// <summary>
    /// Count item states and track the latest local and server times
    /// </summary>
    private void checkTimers()
    {
      // Reset so the maxima come only from this run's items. Empty items are neither counted nor
      // timed, and the ServerDelete case feeds the delete record's time in as the local time.
      LastLocalTime = DateTime.MinValue;
      LastServerTime = DateTime.MinValue;

      foreach (var item in DataSyncItems)
      {
        var status = item.ItemStatus;
        switch (status)
        {
          case DataSyncItemStatus.SameTime:
            logger("Same = {0:yyyy/MM/dd HH:mm:ss} - {1:yyyy/MM/dd HH:mm:ss}, diff={2,10}  {3}\\{4}"
              , item.LocalItem.TimeStamp, item.ServerItem.TimeStamp, item.TimeDifference
              , item.LocalItem.Path, item.LocalItem.Name);
            CountSameTime++;
            updateTimers(item.LocalItem, item.ServerItem);
            break;

          case DataSyncItemStatus.LocalIsNewer:
            logger("LNew = {0:yyyy/MM/dd HH:mm:ss} - {1:yyyy/MM/dd HH:mm:ss}, diff={2,10}  {3}\\{4}"
              , item.LocalItem.TimeStamp, item.ServerItem.TimeStamp, item.TimeDifference
              , item.LocalItem.Path, item.LocalItem.Name);
            CountLocalIsNewer++;
            updateTimers(item.LocalItem, item.ServerItem);
            break;

          case DataSyncItemStatus.ServerIsNewer:
            logger("SNew = {0:yyyy/MM/dd HH:mm:ss} - {1:yyyy/MM/dd HH:mm:ss}, diff={2,10}  {3}\\{4}"
              , item.LocalItem.TimeStamp, item.ServerItem.TimeStamp, item.TimeDifference
              , item.LocalItem.Path, item.LocalItem.Name);
            CountServerIsNewer++;
            updateTimers(item.LocalItem, item.ServerItem);
            break;

          case DataSyncItemStatus.LocalOnly:
            logger("LOCL = {0:yyyy/MM/dd HH:mm:ss} - {1}\\{2}"
              , item.LocalItem.TimeStamp, item.LocalItem.Path, item.LocalItem.Name);
            CountLocalOnly++;
            updateTimers(item.LocalItem, null);
            break;

          case DataSyncItemStatus.ServerOnly:
            logger("SRVR = {0:yyyy/MM/dd HH:mm:ss} - {1}\\{2}"
              , item.ServerItem.TimeStamp, item.ServerItem.Path, item.ServerItem.Name);
            CountServerOnly++;
            updateTimers(null, item.ServerItem);
            break;

          case DataSyncItemStatus.ServerDelete:
            logger("XDEL = {0:yyyy/MM/dd HH:mm:ss} - {1}\\{2}"
              , item.DeleteItem.TimeStamp, item.DeleteItem.Path, item.DeleteItem.Name);
            CountServerDelete++;
            updateTimers(item.DeleteItem, item.ServerItem);
            break;
        }
      }
    }

    /// <summary>
    /// Update last local and last server timers
    /// </summary>
    private void updateTimers(DataSyncSetting local, DataSyncSetting server)
    {
      // Keeps running maxima and skips a null side; for example local stamps 10:00 then 09:00
      // leave LastLocalTime at 10:00.
      if (local != null && LastLocalTime < local.TimeStamp)
      {
        LastLocalTime = local.TimeStamp;
      }

      if (server != null && LastServerTime < server.TimeStamp)
      {
        LastServerTime = server.TimeStamp;
      }
    }

    /// <summary>
    /// Determines if the sync can run without asking how to resolve conflicts
    /// </summary>
    private bool syncImmediate()
    {
      logger("Counts = SAME:{0} LNEW:{1} SNEW:{2} LOCL:{3} SRVR:{4} XDEL:{5}"
        , CountSameTime, CountLocalIsNewer, CountServerIsNewer, CountLocalOnly, CountServerOnly, CountServerDelete);
      logger("LastLocalTime={0:yyyy/MM/dd HH:mm:ss}, LastServerTime={1:yyyy/MM/dd HH:mm:ss}"
        , LastLocalTime, LastServerTime);

      //
      // if mismatch double-new then prompt
      //
      if (CountServerIsNewer > 0 && CountLocalIsNewer > 0)
      {
        logger("Mismatch LNEW - SNEW");
        return false;
      }

      if (StorageSettings.Default.AutoDataSync) { return true; }
      return false;
    }

    /// <summary>
    /// Perform standard sync for all items
    /// </summary>
    private DataSyncStatus processAllItems()
    {
      // Each item follows its own state: newer or local-only items upload, newer or server-only
      // items download, and queued deletes remove the server copy. A false result from an item is
      // only logged; an exception stops the loop and sets Failed, leaving later items unprocessed.
      try
      {
        bool ok;
        foreach (var item in DataSyncItems)
        {
          ok = false;
          switch (item.ItemStatus)
          {
            case DataSyncItemStatus.Empty:
            case DataSyncItemStatus.SameTime:
              logger("ignore:: {0}, name={1}", "----", item.ItemName);
              break;

            case DataSyncItemStatus.LocalIsNewer:
            case DataSyncItemStatus.LocalOnly:
              ok = item.Upload(localRootFolder);
              logger("UPLOAD:: {0}, name={1}", ok ? "pass" : "fail", item.ItemName);
              break;

            case DataSyncItemStatus.ServerIsNewer:
            case DataSyncItemStatus.ServerOnly:
              ok = item.Download(localRootFolder);
              logger("DNLOAD:: {0}, name={1}", ok ? "pass" : "fail", item.ItemName);
              break;

            case DataSyncItemStatus.ServerDelete:
              ok = item.DeleteServer();
              logger("delSRV:: {0}, name={1}", ok ? "pass" : "fail", item.ItemName);
              break;
          }
        }

        Status = DataSyncStatus.SyncComplete;
      }
      catch (Exception ex)
      {
        logger(ex, "ProcessStandard failed");
        Status = DataSyncStatus.Failed;
      }

      return Status;
    }

    /// <summary>
    /// Perform upload sync
    /// </summary>
    private DataSyncStatus processUpload()
    {
      // Makes the server match the local side: server-newer copies are overwritten by upload, and
      // server-only items are deleted from the server along with queued deletes.
      try
      {
        bool ok = false;
        foreach (var item in DataSyncItems)
        {
          switch (item.ItemStatus)
          {
            case DataSyncItemStatus.Empty:
            case DataSyncItemStatus.SameTime:
              logger("ignore:: {0}, name={1}", "----", item.ItemName);
              break;

            case DataSyncItemStatus.LocalIsNewer:
            case DataSyncItemStatus.ServerIsNewer:
            case DataSyncItemStatus.LocalOnly:
              ok = item.Upload(localRootFolder);
              logger("UPLOAD:: {0}, name={1}", ok ? "pass" : "fail", item.ItemName);
              break;

            case DataSyncItemStatus.ServerOnly:
              ok = item.DeleteServer();
              logger("delSRV:: {0}, name={1}", ok ? "pass" : "fail", item.ItemName);
              break;

            case DataSyncItemStatus.ServerDelete:
              ok = item.DeleteServer();
              logger("delSRV:: {0}, name={1}", ok ? "pass" : "fail", item.ItemName);
              break;
          }
        }

        Status = DataSyncStatus.SyncComplete;
      }
      catch (Exception ex)
      {
        logger(ex, "ProcessUpload failed");
        Status = DataSyncStatus.Failed;
      }

      return Status;
    }

    /// <summary>
    /// Perform download sync
    /// </summary>
    private DataSyncStatus processDownload()
    {
      // Makes the local side match the server: local-newer copies are replaced by download,
      // local-only files are deleted locally, and queued server deletes are ignored.
      try
      {
        bool ok = false;
        foreach (var item in DataSyncItems)
        {
          switch (item.ItemStatus)
          {
            case DataSyncItemStatus.Empty:
            case DataSyncItemStatus.SameTime:
            case DataSyncItemStatus.ServerDelete:
              logger("ignore:: {0}, name={1}", "----", item.ItemName);
              break;

            case DataSyncItemStatus.LocalOnly:
              ok = item.DeleteLocal();
              logger("delLCL:: {0}, name={1}", ok ? "pass" : "fail", item.ItemName);
              break;

            case DataSyncItemStatus.LocalIsNewer:
            case DataSyncItemStatus.ServerIsNewer:
            case DataSyncItemStatus.ServerOnly:
              ok = item.Download(localRootFolder);
              logger("DNLOAD:: {0}, name={1}", ok ? "pass" : "fail", item.ItemName);
              break;
          }
        }

        Status = DataSyncStatus.SyncComplete;
      }
      catch (Exception ex)
      {
        logger(ex, "ProcessDownload failed");
        Status = DataSyncStatus.Failed;
      }

      return Status;
    }

    #endregion Process

    #region Local Logger  // so we can log only if enabled
    /// <summary>
    /// Exception overload: the message and exception go to log4net, and the buffer gets the
    /// timestamped message plus the exception message and stack trace. fmt follows string.Format,
    /// so a literal brace in a message must be doubled.
    /// </summary>
    private void logger(Exception ex, string fmt, params object[] args)
    {
      var msg = string.Format(fmt, args);
      _logger.Debug(ex, hdr + msg);
      syncLog.AppendLine(string.Format("{0}{1:yyyy/MM/dd HH:mm:ss.fff}-{2}", hdr, DateTime.Now, msg));
      syncLog.AppendLine(string.Format("{0}EXC::{1}\r\n{2}", hdr, ex.Message, ex.StackTrace));
    }

    /// <summary>
    /// Writes each message to log4net at debug level and a timestamped copy to syncLog.
    /// </summary>
    private void logger(string fmt, params object[] args)
    {
      var msg = string.Format(fmt, args);
      _logger.Debug(hdr + msg);
      syncLog.AppendLine(string.Format("{0}{1:yyyy/MM/dd HH:mm:ss.fff}-{2}", hdr, DateTime.Now, msg));
    }

    private void flushLog()
    {
      // The buffer is written only when LogDataSyncFiles is on, to Logs under the project folder,
      // with a file name built from the current time to the second. The folder is created if
      // missing, and the buffer is reset afterwards either way.
      if (StorageSettings.Default.LogDataSyncFiles)
      {
        var name = string.Format("DataSync_{0}.log", DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss"));
        var folder = Path.Combine(rz.Singleton<MainStorage>.Instance.ProjectFolder(), "Logs");
        var fullname = Path.Combine(folder, name);
        if (!Directory.Exists(folder)) { Directory.CreateDirectory(folder); }
        File.WriteAllText(fullname, syncLog.ToString());
      }

      syncLog = new StringBuilder("Flushed");
    }

    #endregion Local Logger

  }
}
