/*
 * Builds a feedback report from caller text, the logged-in user and details of the local machine,
 * and posts it as a multipart form, optionally with a zip of log files. SubmitFeedbackReport fills
 * a new Feedback and calls SubmitReport, which runs collectData, fillFields, copyLogs and
 * sendReport in that order. These steps share the formData collection and the zipFileName field.
 * fillFields must follow collectData so detected values reach the form, and copyLogs must precede
 * sendReport so the zip path is known when the file is attached.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using Ionic.Zip;
using Ixtelin.Emily.Common;
using Ixtelin.Storage;

namespace Ixtelin.Storage
{
	public class Feedback
	{
		public string IxtelinID { get; set; }

		public string Title { get; set; }

		public string Description { get; set; }

		public FeedbackProduct Product { get; set; }

		public FeedbackCategory Category { get; set; }

		public string PgmVersion { get; set; }

		public string Language { get; set; }

		public string ServerIP { get; set; }

		public string OSName { get; set; }

		public string OSVersion { get; set; }

		public string OSLanguage { get; set; }

		public string CPUSpeed { get; set; }

		public string CPUType { get; set; }

		public string GPUSpeed { get; set; }

		public string GPUType { get; set; }

		public string MemorySpeed { get; set; }

		public string MemoryType { get; set; }

		public string MemorySize { get; set; }

		public string LogPath { get; set; }

		/// <summary>
		/// The log folder is the parent directory of the current log file, and it is only set when
		/// that file exists; otherwise no zip is built and the report goes without attachment.
		/// </summary>
		public static void SubmitFeedbackReport(FeedbackProduct product, FeedbackCategory category, string title, string description,bool includeLogFiles)
		{
			var feedback = new Feedback();
			feedback.Product = product;
			feedback.Category = category;
			feedback.Title = title;
			feedback.Description = description;
			feedback.LogPath = null;
			if (includeLogFiles)
			{
				string logPath = Log4netLogger.LogFileName();
				if (File.Exists(logPath))
				{
					feedback.LogPath = Directory.GetParent(logPath).FullName;
				}
			}
			feedback.SubmitReport();
		}

		/// <summary>
		/// Text properties start empty so that setField substitutes its fallback for any value that
		/// neither the caller nor collectData supplies.
		/// </summary>
		public Feedback()
		{
			formData = new NameValueCollection();
			zipFileName = null;
			LogPath = null;
			Product = FeedbackProduct.Mel;
			Category = FeedbackCategory.BugReport;
			IxtelinID = string.Empty;
			Title = string.Empty;
			Description = string.Empty;
			PgmVersion = string.Empty;
			Language = string.Empty;
			ServerIP = string.Empty;
			OSName = string.Empty;
			OSVersion = string.Empty;
			OSLanguage = string.Empty;
			CPUSpeed = string.Empty;
			CPUType = string.Empty;
			GPUSpeed = string.Empty;
			GPUType = string.Empty;
			MemorySpeed = string.Empty;
			MemoryType = string.Empty;
			MemorySize = string.Empty;
		}

		/// <summary>
		/// Any exception in the steps below is logged at debug level and not rethrown; its message
		/// is then returned in place of "Submit OK".
		/// </summary>
		public string SubmitReport()
		{
			string result = "Submit OK";
			try
			{
				// Order matters: fields are read into formData only after collectData has filled
				// them, and the zip must exist before sendReport attaches it.
				collectData();
				fillFields();
				copyLogs();
				sendReport();
				_logger.Debug("SubmitReport::complete");
			}
			catch (Exception ex)
			{
				_logger.Debug(ex, "SubmitReport::failed");
				result = ex.Message;
			}
			finally
			{
				// The zip in the temp folder is only needed for the post.
				if (!string.IsNullOrEmpty(zipFileName))
					File.Delete(zipFileName);
			}
			return result;
		}

		private void collectData()
		{
			// Only runs when no ID was preset and a user is logged in. A preset IxtelinID therefore
			// also leaves ServerIP as the caller set it.
			if (string.IsNullOrEmpty(IxtelinID) && Singleton<MainStorage>.Instance.CurrentUser != null)
			{
				IxtelinID = Singleton<MainStorage>.Instance.CurrentUser.ServerID;
				ServerIP = Singleton<MainStorage>.Instance.CurrentUser.ServerIP;
			}
			// OSName is the PlatformID name, for example "Win32NT", and OSVersion is the dotted
			// version string.
			OperatingSystem osversion = Environment.OSVersion;
			CultureInfo cultureinfo = CultureInfo.InstalledUICulture;
			// This is the location of the assembly containing this class, so PgmVersion reports
			// that file's version.
			string exelocation = Assembly.GetExecutingAssembly().Location;
			FileVersionInfo verinfo = FileVersionInfo.GetVersionInfo(exelocation);
			OSName = osversion.Platform.ToString();
			OSVersion = osversion.Version.ToString();
			// Language and OSLanguage always receive the same code, chosen by the installed UI
			// culture's LCID. Any LCID not listed, such as 3082, falls back to "en", as does the
			// default branch.
			Language = OSLanguage = "en";
			switch (cultureinfo.LCID)
			{
			case 1028:
				Language = OSLanguage = "zh-TW";
				break;
			case 1031:
				Language = OSLanguage = "de";
				break;
			case 1034:
				OSLanguage = Language = "es";
				break;
			case 1036:
				Language = OSLanguage = "fr";
				break;
			case 1041:
				Language = OSLanguage = "ja";
				break;
			case 1042:
				Language = OSLanguage = "kr";
				break;
			case 1046:
				OSLanguage = Language = "pt-BR";
				break;
			case 1049:
				OSLanguage = Language = "ru";
				break;
			case 2052:
				OSLanguage = Language = "zh-CN";
				break;
			default:
				Language = OSLanguage = "en";
				break;
			}
			// A version preset by the caller is kept; only an empty one is replaced by the
			// assembly file version.
			if (string.IsNullOrEmpty(PgmVersion))
			{
				PgmVersion = verinfo.FileVersion;
			}
		}

		/// <summary>
		/// NameValueCollection.Add appends rather than replaces, so a second SubmitReport on the
		/// same instance would send comma-joined duplicate values; use one instance per report.
		/// </summary>
		private void fillFields()
		{
			setIxtelinID();
			setTitle();
			setDescription();
			setProduct();
			setCategory();
			setVersion();
			setLanguage();
			setServerIP();
			setOSName();
			setOSVersion();
			setOSLanguage();
			setCPUSpeed();
			setCPUType();
			setGPUSpeed();
			setGPUType();
			setMemorySpeed();
			setMemoryType();
			setMemorySize();
		}

		/// <summary>
		/// Errors here are logged and swallowed, so a failed zip still lets the report be posted
		/// without attachment. Logs go under "FeedbackLogs" in the archive, and each updater work
		/// list that exists goes under "ProductUpdates"; the temp name is a new GUID plus ".zip".
		/// </summary>
		private void copyLogs()
		{
			if (string.IsNullOrEmpty(LogPath) || !Directory.Exists(LogPath))
			{
				zipFileName = null;
				return;
			}
			try
			{
				string tmpdir = Path.GetTempPath();
				string tmpfilename = Guid.NewGuid().ToString() + ".zip";
				zipFileName = Path.Combine(tmpdir, tmpfilename);
				string productUpdatesFolder = Path.Combine(Singleton<MainStorage>.Instance.ProjectFolder(), "ProductUpdates");
				string currentWorkListFile = Path.Combine(productUpdatesFolder, "UpdaterWorkList.current.xml");
				string previousWorkListFile = Path.Combine(productUpdatesFolder, "UpdaterWorkList.previous.xml");
				using (ZipFile zip = new ZipFile(zipFileName))
				{
					zip.AddDirectory(LogPath, "FeedbackLogs");
					if (File.Exists(currentWorkListFile))
					{
						zip.AddFile(currentWorkListFile, "ProductUpdates");
					}
					if (File.Exists(previousWorkListFile))
					{
						zip.AddFile(previousWorkListFile, "ProductUpdates");
					}
					zip.Save();
				}
			}
			catch (Exception ex)
			{
				_logger.Debug(ex, "CreateZip failed");
				zipFileName = null;
			}
		}

		/// <summary>
		/// Posts to the configured FeedbackURL and attaches the zip as "zip_log" only when copyLogs
		/// left a name. A failure here propagates to SubmitReport's catch.
		/// </summary>
		private void sendReport()
		{
			var form = new HtmlMultiPartForm();
			form.URL = StorageSettings.Default.FeedbackURL;
			form.FormData = formData;
			if (!string.IsNullOrEmpty(zipFileName))
			{
				form.AddFile("zip_log", zipFileName);
			}
			form.Submit();
		}

		private void setIxtelinID()
		{
			setField("ixtelin_id", IxtelinID, "--notdefinded--");
		}

		private void setTitle()
		{
			setField("title", Title, "--notdefined");
		}

		private void setDescription()
		{
			setField("description", Description, "--notdefined");
		}

		/// <summary>
		/// A Product value outside the three named members keeps "--notdefined" as its code.
		/// </summary>
		private void setProduct()
		{
			string code = "--notdefined";
			switch (Product)
			{
			case FeedbackProduct.Emily:
				code = "0010";
				break;
			case FeedbackProduct.Heidi:
				code = "0020";
				break;
			case FeedbackProduct.Mel:
				code = "0070";
				break;
			}
			setField("product", code, "--notdefined");
		}

		private void setCategory()
		{
			// Sends the numeric value, so BugReport is posted as "3".
			setField("category", ((int)Category).ToString(), "--notdefined");
		}

		private void setVersion()
		{
			setField("version", PgmVersion, "--notdefined");
		}

		private void setLanguage()
		{
			setField("language", Language, "--notdefined");
		}

		private void setServerIP()
		{
			setField("server_ip", ServerIP, "192.168.1.1");
		}

		private void setOSName()
		{
			setField("os", OSName, "--notdefined");
		}

		private void setOSVersion()
		{
			setField("os_version", OSVersion, "--notdefined");
		}

		private void setOSLanguage()
		{
			setField("os_language", OSLanguage, "--notdefined");
		}

		private void setCPUSpeed()
		{
			setField("cpu_speed", CPUSpeed, "--notdefined");
		}

		private void setCPUType()
		{
			setField("cpu_type", CPUType, "--notdefined");
		}

		private void setGPUSpeed()
		{
			setField("gpu_speed", GPUSpeed, "--notdefined");
		}

		private void setGPUType()
		{
			setField("gpu_type", GPUType, "--notdefined");
		}

		private void setMemorySpeed()
		{
			setField("memory_speed", MemorySpeed, "--notdefined");
		}

		private void setMemoryType()
		{
			setField("memory_type", MemoryType, "--notdefined");
		}

		private void setMemorySize()
		{
			setField("memory_size", MemorySize, "--notdefined");
		}

		/// <summary>
		/// Null and empty values are both replaced by the field's default before being appended.
		/// </summary>
		private void setField(string fieldName, string fieldValue, string fieldDefault)
		{
			if (string.IsNullOrEmpty(fieldValue))
			{
				fieldValue = fieldDefault;
			}
			formData.Add(fieldName, fieldValue);
		}

		private NameValueCollection formData;

		/// <summary>
		/// Set by copyLogs, read by sendReport, and used by SubmitReport's finally block to delete
		/// the temp file.
		/// </summary>
		private string zipFileName;

		private static readonly ILogger _logger = new Log4netLogger(MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// Members start at 1, so an unset (zero) value of either enum is not a named member.
		/// </summary>
		public enum FeedbackCategory
		{
			General = 1,
			FeatureRequest,
			BugReport
		}

		public enum FeedbackProduct
		{
			Emily = 1,
			Heidi,
			Mel
		}
	}
}
