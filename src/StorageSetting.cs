/*
 * Represents one queued server operation, either a write of an encoded value or a delete of a
 * named setting, saved as an XML file in a per-user ServerEnQueue folder until it is handled.
 * QueueForServer stores the entry under a new GUID file name and asks MainStorage to upload.
 * Process sends the command to the server through MainStorage, and DeleteFromDisk removes the
 * queue file. GetPendingItems and GetUploadCount read that same folder, which SpecEnqueue rebuilds
 * on each access.
 */
using System;
using System.Text;
using System.Reflection;
using System.Runtime.Serialization;
using sxs = System.Xml.Serialization;
using rz = Ixtelin.Emily.Common;
using System.IO;
using System.Collections.Generic;
using System.Linq;

namespace Ixtelin.Storage
{
  [DataContract(Name = "StorageSetting", Namespace = "")]
  public class StorageSetting : IxtelinStorable
  {
    [DataMember(Name = "StorageCommand")]
    public StorageCommand Command { get; set; }

    [DataMember(Name = "DateCreated")]
    public DateTime DateCreated { get; set; }

    [DataMember(Name = "StorageSpec")]
    public StorageSpecification StorageSpec { get; set; }

    [DataMember(Name = "SettingName")]
    public string SettingName { get; set; }

    [DataMember(Name = "SettingType")]
    public string SettingType { get; set; }

    /// <summary>
    /// Base64 text of the value; text values become UTF-8 bytes first, and null or empty values are
    /// stored as an empty string.
    /// </summary>
    [DataMember(Name = "SettingValue")]
    public string EncodedValue { get; set; }

    [DataMember(Name = "CurrentUser")]
    public IxtelinUser CurrentUser { get; set; }

    [DataMember(Name = "EnQueueName")]
    public string EnQueueName { get; set; }

    [DataMember(Name = "Encoding")]
    public SettingEncoding Encoding { get; set; }

    private static readonly rz.ILogger _logger = new rz.Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

    #region CTOR
    public StorageSetting()
      : base()
    {
    }

    /// <summary>
    /// Text write entry: for example "hi" becomes UTF-8 bytes 68 69 and then Base64 "aGk=", and
    /// SettingType records "System.String".
    /// </summary>
    public StorageSetting(StorageSpecification storageSpec, string settingName, string settingValue)
    {
      Command = StorageCommand.Write;
      DateCreated = DateTime.Now;
      CurrentUser = rz.Singleton<MainStorage>.Instance.CurrentUser;
      StorageSpec = storageSpec;
      SettingName = settingName;
      SettingType = typeof(string).ToString();
      if (string.IsNullOrEmpty(settingValue))
      {
        EncodedValue = string.Empty;
      }
      else
      {
        var textBytes = System.Text.Encoding.UTF8.GetBytes(settingValue);
        EncodedValue = Convert.ToBase64String(textBytes);
      }
      Encoding = SettingEncoding.Text;
    }

    /// <summary>
    /// Binary write entry; a null array is stored as an empty string, and SettingType records
    /// "System.Byte[]".
    /// </summary>
    public StorageSetting(StorageSpecification storageSpec, string settingName, byte[] settingValue)
    {
      Command = StorageCommand.Write;
      DateCreated = DateTime.Now;
      CurrentUser = rz.Singleton<MainStorage>.Instance.CurrentUser;
      StorageSpec = storageSpec;
      SettingName = settingName;
      SettingType = typeof(byte[]).ToString();
      EncodedValue = (settingValue == null) ? string.Empty : Convert.ToBase64String(settingValue);
      Encoding = SettingEncoding.Binary;
    }

    /// <summary>
    /// Builds a delete entry with no value; DataSyncer attaches such entries to matching server
    /// items as queued deletes.
    /// </summary>
    public static StorageSetting StorageDelete(StorageSpecification storageSpec, string settingName)
    {
      return new StorageSetting()
      {
        Command = StorageCommand.Delete,
        DateCreated = DateTime.Now,
        CurrentUser = rz.Singleton<MainStorage>.Instance.CurrentUser,
        StorageSpec = storageSpec,
        SettingName = settingName,
        SettingType = string.Empty,
        EncodedValue = string.Empty,
        Encoding = SettingEncoding.Text
      };
    }
    #endregion


    #region Private Properties
    /// <summary>
    /// Returns a new specification on every call, for the current project's ServerEnQueue folder,
    /// per user and local only, so queue files are never loaded from or saved to the server.
    /// </summary>
    private static StorageSpecification SpecEnqueue
    {
      get 
      {
        return  new StorageSpecification()
        {
          UserPreference = Storage_UserPreference.PerUser,
          Project = rz.Singleton<MainStorage>.Instance.Project,
          ProjectFolder = "ServerEnQueue",
          LoadPreference = Storage_LoadPreference.LocalOnly,
          SavePreference = Storage_SavePreference.LocalOnly
        };
      }
    }
    #endregion

    /// <summary>
    /// The GUID file name keeps entries from overwriting each other; EnQueueName must be set before
    /// DeleteFromDisk can find the file.
    /// </summary>
    public void QueueForServer()
    {
      EnQueueName = Guid.NewGuid().ToString() + ".xml";
      SaveStorage(SpecEnqueue, EnQueueName);
      rz.Singleton<MainStorage>.Instance.UploadSettings();
    }

    /// <summary>
    /// Errors while deleting are logged at debug level and not rethrown, so callers continue even
    /// if the file remains.
    /// </summary>
    public void DeleteFromDisk()
    {
      var filename = SpecEnqueue.GetFilename(EnQueueName);
      try
      {
        File.Delete(filename);
        _logger.Debug("Server{0,-6}, item deleted-{1}", Command, EnQueueName);
      }
      catch (Exception ex)
      {
        _logger.Debug(ex, "failed to delete queued entry [{0}]", filename);
      }
    }

    /// <summary>
    /// Returns Unknown without any server call when no user is signed in or the user is offline.
    /// Otherwise the write or delete goes through MainStorage, and the result is read from
    /// StorageSpec.SaveResultServer afterwards; any exception also yields Unknown. The queue file
    /// is not removed here.
    /// </summary>
    public Storage_SaveResult Process()
    {
      Storage_SaveResult result = Storage_SaveResult.Unknown;

      try
      {
        if (rz.Singleton<MainStorage>.Instance.CurrentUser == null)
        {
          return result;
        }

        if (rz.Singleton<MainStorage>.Instance.CurrentUser.OfflineMode)
        {
          return result;
        }

        var fldr = SpecEnqueue.FolderName;
        var file = SpecEnqueue.GetFilename(EnQueueName);

        var path = StorageSpec.ServerName;
        var name = SettingName;

        switch (Command)
        {
          case StorageCommand.Write:
            rz.Singleton<MainStorage>.Instance.writeServerData(StorageSpec, name, EncodedValue, Encoding);
            break;
          case StorageCommand.Delete:
            rz.Singleton<MainStorage>.Instance.DeleteServerSetting(StorageSpec, name);
            break;
        }

        _logger.Debug("Server{0,-6}, ansr={1}, path={2}, name={3}", Command, StorageSpec.SaveResultServer, path, name);
        result = StorageSpec.SaveResultServer;
      }
      catch (Exception ex)
      {
        _logger.Debug(ex, "ItemProcess");
        result = Storage_SaveResult.Unknown;
      }

      return result;
    }

    /// <summary>
    /// Counts only the XML files directly in the queue folder, not those in subfolders.
    /// </summary>
    public static int GetUploadCount()
    {
      var files = new FileInfo[0];
      var fldr = SpecEnqueue.FolderName;
      var info = new DirectoryInfo(fldr);
      if (info != null)
      {
        files = info.GetFiles("*.xml", SearchOption.TopDirectoryOnly);
      }
      return files.Length;
    }

    /// <summary>
    /// When a user is signed in, loads every queued file and keeps those whose user address matches
    /// emailAddress ignoring case and, unless spec is null, whose server name matches the spec's
    /// ignoring case. Matches come back oldest first by DateCreated; an empty result is returned as
    /// null, so callers must check for null.
    /// </summary>
    public static List<StorageSetting> GetPendingItems(string emailAddress, StorageSpecification spec)
    {
      var result = new List<StorageSetting>();
      if (rz.Singleton<MainStorage>.Instance.CurrentUser != null)
      {
        var fldr = SpecEnqueue.FolderName;
        var info = new DirectoryInfo(fldr);
        if (info != null)
        {
          var files = info.GetFiles("*.xml", SearchOption.TopDirectoryOnly);
          if (files.Length > 0)
          {
            var temp = new List<StorageSetting>();
            for (int i = 0; i < files.Length; i++)
            {
              var item = (StorageSetting)(IxtelinStorable.LoadObject(typeof(StorageSetting), SpecEnqueue, files[i].Name));
              if (string.Compare(item.CurrentUser.EMailAddress, emailAddress, true) == 0)
              {
                if (spec == null || string.Compare(item.StorageSpec.ServerName, spec.ServerName, true) == 0)
                {
                  temp.Add(item);
                }
              }
            }
            if(temp.Count > 0)
            {
              result = temp.OrderBy(p => p.DateCreated).ToList();
            }
          }
        }      
      }
      if (result.Count == 0)
      {
        result = null;
      }
      return result;
    }
  }
}
