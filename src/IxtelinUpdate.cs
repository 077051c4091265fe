/*
 * Holds the metadata for one update module and builds it from manifest XML. ParseModuleList and
 * AddModules find the first ModuleList element and construct one instance for each Module element
 * beneath it. The XElement constructor first applies defaults through InitializeMembers, then
 * overwrites them property by property from the child elements. Once the instance is filled,
 * DownloadFile starts an asynchronous fetch of DownloadURL and returns the running WebClient to
 * the caller. A single static logger records parse and download failures at debug level, so one
 * bad value or a failed start does not throw out of the constructor or DownloadFile.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml.Linq;
using System.Net;
using System.ComponentModel;

using Ixtelin.Emily.Common;

namespace Ixtelin.Storage
{
    /// <summary>
    /// The properties are plain auto-properties with no validation, so any value parsed from XML or
    /// assigned by a caller is kept exactly as given.
    /// </summary>
    public class IxtelinUpdate : IxtelinStorable
    {
        public bool AdminPrivilegeRequired { get; set; }
        public string Checksum { get; set; }
        public string ChecksumAlgorithm { get; set; }
        public string CompressedType { get; set; }
        public string CompressedLaunchApp { get; set; }
        public string CompressedLaunchAppArguments { get; set; }
        public string CompressedExtractPath { get; set; }
        public string DeploymentAgent { get; set; }
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public string DownloadURL { get; set; }
        public string FileName { get; set; }
        public ulong FileSize { get; set; }
        public bool HideUpdateManager { get; set; }
        public InstallationFlagType InstallationFlag { get; set; }
        public ulong InstallationPriority { get; set; }
        public ulong InstallationRetryFrequency { get; set; }
        public InstallationRetryFrequencyUnitType InstallationRetryFrequencyUnit { get; set; }
        public string InstallerArguments { get; set; }
        public string InstallerRebootExitCode { get; set; }
        public string InstallerType { get; set; }
        public string Locale { get; set; }
        public string ModuleCategory { get; set; }
        public string ModuleID { get; set; }
        public ModuleReleaseStateType ModuleReleaseState { get; set; }
        public string ModuleType { get; set; }
        public string Name { get; set; }
        public string OriginalFileName { get; set; }
        public string OSName { get; set; }
        public string PackageVersion { get; set; }
        public bool PostProcessRequired { get; set; }
        public bool RebootRequired { get; set; }
        public string ReleaseNotes { get; set; }
        public string SKU { get; set; }
        public ulong USBProductID { get; set; }
        public ulong USBVendorID { get; set; }
        /// <summary>
        /// Filled from a vid_pid_list element or from a usbproductid value that is not a number;
        /// ParseVidPidList replaces the whole list rather than appending to it.
        /// </summary>
        public List<RzVidPid> USBVidPidList { get; set; }
        public string Version { get; set; }
        public string VersionValue { get; set; }

        /// <summary>
        /// Copies each of the 39 properties declared here, one assignment per property, without
        /// calling InitializeMembers. Strings and enums are values in practice, but USBVidPidList
        /// is the same list instance as in _ru, so adding to one copy's list changes the other's. A
        /// null _ru throws NullReferenceException at the first assignment.
        /// </summary>
        public IxtelinUpdate(IxtelinUpdate _ru)
        {
            this.AdminPrivilegeRequired = _ru.AdminPrivilegeRequired;
            this.Checksum = _ru.Checksum;
            this.ChecksumAlgorithm = _ru.ChecksumAlgorithm;
            this.CompressedType = _ru.CompressedType;
            this.CompressedLaunchApp = _ru.CompressedLaunchApp;
            this.CompressedLaunchAppArguments = _ru.CompressedLaunchAppArguments;
            this.CompressedExtractPath = _ru.CompressedExtractPath;
            this.DeploymentAgent = _ru.DeploymentAgent;
            this.Description = _ru.Description;
            this.DisplayName = _ru.DisplayName;
            this.DownloadURL = _ru.DownloadURL;
            this.FileName = _ru.FileName;
            this.FileSize = _ru.FileSize;
            this.HideUpdateManager = _ru.HideUpdateManager;
            this.InstallationFlag = _ru.InstallationFlag;
            this.InstallationPriority = _ru.InstallationPriority;
            this.InstallationRetryFrequency = _ru.InstallationRetryFrequency;
            this.InstallationRetryFrequencyUnit = _ru.InstallationRetryFrequencyUnit;
            this.InstallerArguments = _ru.InstallerArguments;
            this.InstallerRebootExitCode = _ru.InstallerRebootExitCode;
            this.InstallerType = _ru.InstallerType;
            this.Locale = _ru.Locale;
            this.ModuleCategory = _ru.ModuleCategory;
            this.ModuleID = _ru.ModuleID;
            this.ModuleReleaseState = _ru.ModuleReleaseState;
            this.ModuleType = _ru.ModuleType;
            this.Name = _ru.Name;
            this.OriginalFileName = _ru.OriginalFileName;
            this.OSName = _ru.OSName;
            this.PackageVersion = _ru.PackageVersion;
            this.PostProcessRequired = _ru.PostProcessRequired;
            this.RebootRequired = _ru.RebootRequired;
            this.ReleaseNotes = _ru.ReleaseNotes;
            this.SKU = _ru.SKU;
            this.USBProductID = _ru.USBProductID;
            this.USBVendorID = _ru.USBVendorID;
            this.USBVidPidList = _ru.USBVidPidList;
            this.Version = _ru.Version;
            this.VersionValue = _ru.VersionValue;
        }

        public IxtelinUpdate()
        {
            InitializeMembers();
        }

        /// <summary>
        /// Gives every property its starting value; the XML constructor calls this first, so any
        /// element that is absent, empty or fails to parse keeps the value set here. Strings start
        /// empty rather than null, so callers can read them without null checks unless a caller
        /// later assigns null.
        /// </summary>
        private void InitializeMembers()
        {
            this.AdminPrivilegeRequired = false;
            this.Checksum = "";
            this.ChecksumAlgorithm = "";
            // CompressedType is the one string that starts with a non-empty value.
            this.CompressedType = "zip";
            this.CompressedLaunchApp = "";
            this.CompressedLaunchAppArguments = "";
            this.CompressedExtractPath = "";
            this.DeploymentAgent = "";
            this.Description = "";
            this.DisplayName = "";
            this.DownloadURL = "";
            this.FileName = "";
            this.FileSize = 0;
            this.HideUpdateManager = false;

            // With Normal, UpdaterWorkItem.IsNewer counts any version difference as newer, not
            // only a higher one.
            this.InstallationFlag = InstallationFlagType.Normal;
            this.InstallationPriority = 32767;
            this.InstallationRetryFrequency = 1;
            // The default retry interval is 1 Day, but the XML parser falls back to Hours, not
            // Days, when it meets a unit name it does not know.
            this.InstallationRetryFrequencyUnit = InstallationRetryFrequencyUnitType.Days;
            this.InstallerArguments = "";
            this.InstallerRebootExitCode = "0xB007";
            this.InstallerType = "";
            this.Locale = "";
            this.ModuleCategory = "";
            this.ModuleID = "";
            this.ModuleReleaseState = ModuleReleaseStateType.Release;
            this.ModuleType = "";
            this.Name = "";
            this.OriginalFileName = "";
            this.OSName = "";
            this.PackageVersion = "";
            this.PostProcessRequired = false;
            this.RebootRequired = false;
            this.ReleaseNotes = "";
            this.SKU = "";
            this.USBProductID = 0;
            this.USBVendorID = 0x1532;
            // A fresh list for each instance, so default-constructed updates never share one.
            this.USBVidPidList = new List<RzVidPid>();
            this.Version = "";
            this.VersionValue = "";
        }

        /// <summary>
        /// Walks the direct children of updateItem once, in document order, and maps each
        /// recognised element name onto a property. If an element name appears twice, the later
        /// non-empty, parseable value wins. Nested Module content is not searched, because only
        /// Elements(), not Descendants(), is read.
        /// </summary>
        public IxtelinUpdate(XElement updateItem)
        {
            InitializeMembers();

            foreach (XElement e in updateItem.Elements())
            {
                try
                {
                    // An element with no text, such as an empty FileName, is skipped, so the
                    // default from InitializeMembers stays in place.
                    if (String.IsNullOrEmpty(e.Value))
                        continue;

                    string name = e.Name.LocalName;

                    // Matching is case-insensitive: DownloadURL, downloadurl and DOWNLOADURL all
                    // land in the same case. The original-cased name is kept for logging and for
                    // ParseVidPidList.
                    switch (name.ToLower())
                    {
                        case "adminprivilegerequired":
                            // Boolean.Parse accepts only true or false, in any case and with
                            // surrounding whitespace. A value such as 1 or yes throws, the catch
                            // below logs it, and the property keeps its default.
                            this.AdminPrivilegeRequired = Boolean.Parse(e.Value);
                            break;
                        case "checksum":
                            this.Checksum = e.Value;
                            break;
                        case "checksumalgorithm":
                            this.ChecksumAlgorithm = e.Value;
                            break;
                        case "compressedtype":
                            this.CompressedType = e.Value;
                            break;
                        case "compressedlaunchapp":
                            this.CompressedLaunchApp = e.Value;
                            break;
                        case "compressedlaunchapparguments":
                            this.CompressedLaunchAppArguments = e.Value;
                            break;
                        case "compressedextractpath":
                            this.CompressedExtractPath = e.Value;
                            break;
                        case "deploymentagent":
                            this.DeploymentAgent = e.Value;
                            break;
                        case "description":
                            this.Description = e.Value;
                            break;
                        case "displayname":
                            this.DisplayName = e.Value;
                            break;
                        case "downloadurl":
                            this.DownloadURL = e.Value;
                            break;
                        case "filename":
                            this.FileName = e.Value;
                            break;
                        case "filesize":
                            // UInt64.Parse rejects negative, fractional or non-numeric text and
                            // values above ulong's range; each of these falls through to the catch
                            // and leaves FileSize at its prior value.
                            this.FileSize = UInt64.Parse(e.Value);
                            break;
                        case "hideupdatemanager":
                            this.HideUpdateManager = Boolean.Parse(e.Value);
                            break;
                        case "installationflag":
                            // Only forced, in any letter case, selects Forced; every other
                            // non-empty value, including typos, silently becomes Normal.
                            switch (e.Value.ToLower())
                            {
                                case "forced":
                                    this.InstallationFlag = InstallationFlagType.Forced;
                                    break;
                                default:
                                    this.InstallationFlag = InstallationFlagType.Normal;
                                    break;
                            }
                            break;
                        case "installationretryfrequency":
                            this.InstallationRetryFrequency = UInt64.Parse(e.Value);
                            break;
                        case "installationretryfrequencyunit":
                            // Six unit names are recognised, in any case. Anything else is logged
                            // and mapped to Hours; for example, day (singular) yields Hours, not
                            // Days.
                            switch (e.Value.ToLower())
                            {
                                case "days":
                                    this.InstallationRetryFrequencyUnit = InstallationRetryFrequencyUnitType.Days;
                                    break;
                                case "hours":
                                    this.InstallationRetryFrequencyUnit = InstallationRetryFrequencyUnitType.Hours;
                                    break;
                                case "minutes":
                                    this.InstallationRetryFrequencyUnit = InstallationRetryFrequencyUnitType.Minutes;
                                    break;
                                case "months":
                                    this.InstallationRetryFrequencyUnit = InstallationRetryFrequencyUnitType.Months;
                                    break;
                                case "weeks":
                                    this.InstallationRetryFrequencyUnit = InstallationRetryFrequencyUnitType.Weeks;
                                    break;
                                case "years":
                                    this.InstallationRetryFrequencyUnit = InstallationRetryFrequencyUnitType.Years;
                                    break;
                                default:
                                    _logger.Debug("{0}: Unrecognized frequency unit: [{1}]; defaulting to \"Hours\"", System.Reflection.MethodBase.GetCurrentMethod().Name, e.Value);
                                    this.InstallationRetryFrequencyUnit = InstallationRetryFrequencyUnitType.Hours;
                                    break;
                            }
                            break;
                        case "installationpriority":
                            this.InstallationPriority = UInt64.Parse(e.Value);
                            break;
                        case "installerarguments":
                            this.InstallerArguments = e.Value;
                            break;
                        case "installerrebootexitcode":
                            this.InstallerRebootExitCode = e.Value;
                            break;
                        case "installertype":
                            this.InstallerType = e.Value;
                            break;
                        case "locale":
                            this.Locale = e.Value;
                            break;
                        case "modulecategory":
                            this.ModuleCategory = e.Value;
                            break;
                        case "moduleid":
                            this.ModuleID = e.Value;
                            break;
                        case "modulereleasestate":
                            // Only beta, in any case, selects Beta; every other value becomes
                            // Release without logging.
                            switch (e.Value.ToLower())
                            {
                                case "beta":
                                    this.ModuleReleaseState = ModuleReleaseStateType.Beta;
                                    break;
                                default:
                                    this.ModuleReleaseState = ModuleReleaseStateType.Release;
                                    break;
                            }
                            break;
                        case "moduletype":
                            this.ModuleType = e.Value;
                            break;
                        case "name":
                            this.Name = e.Value;
                            break;
                        case "originalfilename":
                            this.OriginalFileName = e.Value;
                            break;
                        case "osname":
                            this.OSName = e.Value;
                            break;
                        case "postprocessrequired":
                            this.PostProcessRequired = Boolean.Parse(e.Value);
                            break;
                        case "packageversion":
                            this.PackageVersion = e.Value;
                            break;
                        case "rebootrequired":
                            this.RebootRequired = Boolean.Parse(e.Value);
                            break;
                        case "releasenotes":
                            this.ReleaseNotes = e.Value;
                            break;
                        case "sku":
                            this.SKU = e.Value;
                            break;
                        case "usbproductid":
                            // A numeric value is stored directly. Otherwise the text is treated as
                            // a VID/PID list: for example, 12/34;56/78 fails UInt64.Parse, is
                            // parsed into two pairs, and USBProductID is set to 0. If the list
                            // parse also fails, the list is left unchanged but USBProductID is
                            // still 0.
                            try
                            {
                                this.USBProductID = UInt64.Parse(e.Value);
                            }
                            catch
                            {
                                ParseVidPidList(name, e.Value);   // usbproductid embedded with Vid_Pid list
                                this.USBProductID = 0;
                            }
                            break;
                        case "usbvendorid":
                            this.USBVendorID = UInt64.Parse(e.Value);
                            break;
                        // Replaces USBVidPidList outright, so when both this element and a
                        // non-numeric usbproductid are present, whichever appears later in the XML
                        // decides the list.
                        case "vid_pid_list":
                            ParseVidPidList(name, e.Value);
                            break;
                        case "version":
                            this.Version = e.Value;
                            break;
                        case "versionvalue":
                            this.VersionValue = e.Value;
                            break;
                        // Unrecognised element names are only logged; they never abort parsing or
                        // change any property.
                        default:
                            _logger.Debug("{0}: Unknown element/value: {1} / {2}", System.Reflection.MethodBase.GetCurrentMethod().Name, e.Name.LocalName, e.Value);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // An exception from one element is logged together with the whole element, and
                    // the loop moves on to the next one. A single malformed value therefore does
                    // not abort the module, and the affected property keeps whatever value it had
                    // before.
                    _logger.Debug(ex, "{0}: {1}", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
                }
            }
        }

        /// <summary>
        /// Parses text of the form vid/pid;vid/pid into a new list and assigns it only after every
        /// entry has succeeded. Any failure leaves USBVidPidList exactly as it was and is logged
        /// with the element name passed in.
        /// </summary>
        private void ParseVidPidList(string name, string vidPidListString)
        {
            try
            {
                // parse Vid_Pid list
                List<RzVidPid> usbVidPidList = new List<RzVidPid>();
                // Each ;-separated entry becomes one pair, in order, so duplicates are kept as
                // separate entries.
                string[] usbVidPidStrings = vidPidListString.Split(';');

                foreach (string vidPidString in usbVidPidStrings)
                {
                    // Only the first two /-separated parts are used and trimmed: " 12 / 34 " gives
                    // 12 and 34, and 1/2/3 gives 1 and 2. An entry without a slash throws on index
                    // 1 and discards the whole list.
                    string vid = vidPidString.Split('/')[0].Trim();
                    string pid = vidPidString.Split('/')[1].Trim();
                    usbVidPidList.Add(new RzVidPid(vid, pid));
                }

                // Assigning only after the loop means a failure part-way through never leaves a
                // half-filled list behind.
                this.USBVidPidList = usbVidPidList;
            }
            catch (Exception e)
            {
                _logger.Debug("{0}: Failed to parse {1}: [{2}]", System.Reflection.MethodBase.GetCurrentMethod().Name, name, e.Message);
            }
        }

        /// <summary>
        /// Starts an asynchronous download of DownloadURL to the local path downloadAs and returns
        /// at once. The caller owns the returned WebClient: it can cancel through it and should
        /// dispose it once the completion handler has run. A null return means the download was
        /// never started.
        /// </summary>
        public WebClient DownloadFile(string downloadAs, AsyncCompletedEventHandler downloadComplete, DownloadProgressChangedEventHandler downloadProgress)
        {
            WebClient client = null;

            try
            {
                client = new System.Net.WebClient();
                _logger.Debug("Download from {0}", this.DownloadURL);

                // Handlers are attached before DownloadFileAsync is called, so no progress or
                // completion event can fire before they are in place; either handler may be null
                // and is then skipped.
                if (downloadComplete != null)
                    client.DownloadFileCompleted += downloadComplete;

                if (downloadProgress != null)
                    client.DownloadProgressChanged += downloadProgress;

                // The Uri constructor throws for a null, empty, relative or malformed DownloadURL.
                // That exception lands in the catch below, so callers see null rather than an
                // exception.
                Uri uri = new System.Uri(this.DownloadURL);
                // Errors that occur after the transfer has started are not caught here; they reach
                // the caller through the completion handler's event arguments.
                client.DownloadFileAsync(uri, downloadAs);
            }
            catch (Exception e)
            {
                _logger.Debug(e, "DNLOAD ASync failed");
                // On failure the partly set-up client is disposed before null is returned, so the
                // caller is never handed a client it did not receive.
                if (client != null)
                    client.Dispose();
                client = null;
            }

            return client;
        }

        /// <summary>
        /// Appends to the caller's list instead of creating one, so modules from several manifests
        /// can be gathered into one list.
        /// </summary>
        public static void AddModules(List<IxtelinUpdate> result, XDocument manifest)
        {
            // Only the first ModuleList found anywhere in the document is used; any later
            // ModuleList elements are ignored. Without one, nothing is added.
            XElement m = manifest.Descendants("ModuleList").FirstOrDefault();

            if (m != null)
            {
                // Descendants finds Module elements at any depth under the list, in document
                // order, and each one becomes a separately parsed IxtelinUpdate.
                foreach (XElement e in m.Descendants("Module"))
                {
                    IxtelinUpdate item = new IxtelinUpdate(e);
                    result.Add(item);
                }
            }
        }

        /// <summary>
        /// Convenience wrapper that returns a new list holding the modules of one manifest, or an
        /// empty list if it has none.
        /// </summary>
        public static List<IxtelinUpdate> ParseModuleList(XDocument manifest)
        {
            List<IxtelinUpdate> l = new List<IxtelinUpdate>();
            AddModules(l, manifest);
            return l;
        }

        /// <summary>
        /// Initialised in the static field initializer, where GetCurrentMethod().DeclaringType
        /// resolves to this class. It is therefore ready before any constructor runs and logs under
        /// this class's name.
        /// </summary>
        private static readonly ILogger _logger = new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
