/*
 * Keeps saved login credentials in an XML file in the Windows user's Accounts folder, written with
 * DataContractSerializer. Static entry points load the file, change it under one shared lock and
 * save it back, so each call works on a fresh copy rather than cached state. Load writes a default
 * file whenever none can be read. When the current project has no usable last login, LastLogin
 * falls back to GetSharedCredentials, which, if sharing is enabled in settings, scans every
 * project's login file, newest first, for an account with a stored password.
 */
using Ixtelin.Emily.Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;

namespace Ixtelin.Storage
{
	/// <summary>
	/// Login Credentials set for a particular user
	/// </summary>
	[DataContract(Name = "IxtelinLogins", Namespace = "")]
	public class IxtelinLogins : IxtelinStorable
	{
		const string _loginDataFolder   = "Accounts";
		const string _loginDataFilename = "IxtelinLoginData.xml";

		static readonly ILogger _logger = new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

		/// <summary>
		/// The DataContract names and these Order numbers fix the saved XML's element names and
		/// order; renaming them means files saved earlier no longer fill those members.
		/// </summary>
		[DataMember(Name = "StayLoggedIn", Order=11)]
		public bool StayLoggedIn { get; set; }

		/// <summary>
		/// The field, not the property, is the data member, so deserialization sets it directly and
		/// skips the SavedCredentials.AccountName call in the setter.
		/// </summary>
		[DataMember(Name = "LastLoginAccount", Order=12)]
		private String _lastLoginAccount;
		public String LastLoginAccount
		{
			get
			{
				return _lastLoginAccount;
			}
			set
			{
				// Every assignment, including null from ResetLastLogin and the empty string from
				// DefaultValue, passes through SavedCredentials.AccountName before it is stored.
				_lastLoginAccount = SavedCredentials.AccountName(value);
			}
		}			

		[DataMember(Name = "AllLogins", Order = 13)]
		public List<SavedCredentials> AllLogins { get; set; }

		/// <summary>
		/// One static lock for all instances; the load-modify-save sequences that take it cannot
		/// interleave and overwrite each other's changes to the file.
		/// </summary>
		static object classLock = new object();

		// Public methods
		public static bool IsValidLogin(String username, String password)
		{
			if (string.IsNullOrEmpty(username)) return (false);
			if (string.IsNullOrEmpty(password)) return (false);

			// Check our password against the known accounts in our file.
			//
			bool found = false;
			// The typed password goes through the SavedCredentials constructor before it is
			// compared with the stored Password, and the user lookup ignores case.
			SavedCredentials inputCreds = new SavedCredentials(username, password);
			IxtelinLogins emLogins = IxtelinLogins.Load();
			SavedCredentials emCreds = emLogins.findUser(inputCreds.UserName);
			if (emCreds != null && emCreds.Password == inputCreds.Password)
			{
				found = true;
			}

			return (found);
		}

		/// <summary>
		/// Returns the entry named by LastLoginAccount, else shared credentials, else null. A
		/// LastLoginAccount with no matching entry is cleared and saved, so later calls go straight
		/// to the shared lookup.
		/// </summary>
		public SavedCredentials LastLogin()
		{
			SavedCredentials creds = null;

			lock (classLock)
			{
				if (AllLogins.Count > 0 && !string.IsNullOrEmpty(LastLoginAccount))
				{
					creds = findUser(LastLoginAccount);
					if (creds == null)
					{
						// cleanup stale last login
						LastLoginAccount = null;
						Save();
					}
				}

				if (creds == null)
				{
					creds = GetSharedCredentials();
				}
			}

			return creds;
		}

		// Public Static methods
		// ex:  if(IxtelinLogins.IsValidLogin(user, pass)) IxtelinLogins.AddLogin(user, pass, stayLoggedIn);
		public static void AddLogin(String username, String password, bool stayLoggedIn)
		{
			_addLogin(username, password, stayLoggedIn);
		}

		/// <summary>
		/// Passes null, which leaves the saved StayLoggedIn flag as it is.
		/// </summary>
		public static void AddLogin(String username, String password)
		{
			_addLogin(username, password, null);
		}

		/// <summary>
		/// Case-insensitive match on UserName where the first entry wins; a null or empty name
		/// returns null.
		/// </summary>
		SavedCredentials findUser(string username)
		{
			// Walk the list
			SavedCredentials retVal = null;

			if (!string.IsNullOrEmpty(username))
			{
				retVal = AllLogins.FirstOrDefault(p => (string.Compare(username, p.UserName, true) == 0));
			}

			return (retVal);
		}

		public static SavedCredentials FindCredentials(IxtelinUser currentUser)
		{
			// Walk the list
			SavedCredentials retVal = null;
			// A null user returns null without loading; otherwise the user's EMailAddress is the
			// name looked up.
			if (currentUser != null)
			{
				lock (classLock)
				{
					IxtelinLogins emLogins = IxtelinLogins.Load();
					retVal = emLogins.findUser(currentUser.EMailAddress);
				}
			}

			return (retVal);
		}

		/// <summary>
		/// Runs only when StorageSettings.Default.ShareCredentials is true; the first file in
		/// newest-first order that has any entry with a password supplies the result. An exception
		/// is logged and yields null, because creds only holds a value once a match ends the loop.
		/// </summary>
		public static SavedCredentials GetSharedCredentials()
		{
			SavedCredentials creds = null;

			try
			{
				if (StorageSettings.Default.ShareCredentials)
				{
					var allLogins = getAllLoginData();
					foreach (var logins in allLogins)
					{
						creds = bestCredential(logins);
						if (creds != null)
						{
							_logger.Debug("GetSharedCredentials, username = {0}", creds.UserName);
							break;
						}
					}
				}
			}
			catch (Exception ex)
			{
				_logger.Debug(ex, "GetSharedCredentials failed");
			}

			if (creds != null)
			{
				creds.ResetPassword();
			}

			return creds;
		}

		/// <summary>
		/// Prefers the entry matching LastLoginAccount, ignoring case, that has a non-empty
		/// password, then the first entry in list order with one. Example: entries A (no password),
		/// B and C with LastLoginAccount C gives C; with LastLoginAccount empty it gives B.
		/// </summary>
		static SavedCredentials bestCredential(IxtelinLogins logins)
		{
			if (!string.IsNullOrEmpty(logins.LastLoginAccount))
			{
				var creds = logins.AllLogins.FirstOrDefault(p => (!string.IsNullOrEmpty(p.Password) && string.Compare(p.UserName, logins.LastLoginAccount, true) == 0));
				if (creds != null) return (creds);
			}

			foreach (var cred in logins.AllLogins)
			{
				if (!string.IsNullOrEmpty(cred.Password)) return (cred);
			}

			return null;
		}

		/// <summary>
		/// Checks WindowsUserRoot / project name / Accounts / IxtelinLoginData.xml for every
		/// Storage_Project value, skipping folders and files that are missing. Sorting puts the
		/// most recently saved file first; a file that has no saved date keeps DateTime.MinValue
		/// and sorts last.
		/// </summary>
		static List<IxtelinLogins> getAllLoginData()
		{
			List<IxtelinLogins> loginDataProjects = new List<IxtelinLogins>();

			string winUserRoot = Singleton<MainStorage>.Instance.WindowsUserRoot();

			foreach (Storage_Project project in Enum.GetValues(typeof(Storage_Project)))
			{
				string projName = Singleton<MainStorage>.Instance.ProjectNameString(project);
				string projFolder = Path.Combine(winUserRoot, projName);

				if (!Directory.Exists(projFolder)) continue;

				string loginDataPath = Path.Combine(projFolder, _loginDataFolder, _loginDataFilename);

				if (!File.Exists(loginDataPath)) continue;

				// Load(string) returns null when a file is empty or unreadable; such a file is
				// skipped.
				var logins = Load(loginDataPath);
				if (logins != null) loginDataProjects.Add(logins);
			}

			if (loginDataProjects != null) return (loginDataProjects.OrderByDescending(p => p.LastLoginDate).ToList());

			return (null);
		}

		/// <summary>
		/// Set only when _addLogin saves, and used to order the project files in the shared search.
		/// </summary>
		[DataMember(Name = "LastLoginDate", Order = 21)]
		public DateTime LastLoginDate { get; set; }

		/// <summary>
		/// A new name is appended, and a known name with a different password is removed and
		/// appended again. LastLoginAccount is compared with a case-sensitive !=, so a change of
		/// letter case alone counts. Nothing is written unless something changed, so repeating the
		/// last login with the same password and flag leaves the file and LastLoginDate untouched.
		/// </summary>
		static void _addLogin(String username, String password, bool? stayLoggedIn)
		{
			if (string.IsNullOrEmpty(username)) return;

			lock (classLock)
			{
				bool save = false;

				SavedCredentials newLogin = new SavedCredentials(username, password);
				IxtelinLogins emLogins = IxtelinLogins.Load();

				// Add this to our accounts
				//
				SavedCredentials existingLogin = emLogins.findUser(newLogin.UserName);
				if (existingLogin == null)
				{
					_logger.Debug("IxtelinLogins::added new={0}", newLogin.UserName);
					emLogins.AllLogins.Add(newLogin);
					save = true;
				}
				else if (existingLogin.Password != newLogin.Password)
				{
					_logger.Debug("IxtelinLogins::replaced={0}", newLogin.UserName);
					emLogins.AllLogins.Remove(existingLogin);
					emLogins.AllLogins.Add(newLogin);
					save = true;
				}

				// last login
				if (emLogins.LastLoginAccount != newLogin.UserName)
				{
					_logger.Debug("IxtelinLogins::last login changed={0}", newLogin.UserName);
					emLogins.LastLoginAccount = newLogin.UserName;
					save = true;
				}

				// StayLoggedIn
				if (stayLoggedIn != null && emLogins.StayLoggedIn != stayLoggedIn)
				{
					_logger.Debug("IxtelinLogins::StayLoggedIn changed={0}", stayLoggedIn);
					emLogins.StayLoggedIn = stayLoggedIn.Value;
					save = true;
				}

				if (save)
				{
					emLogins.LastLoginDate = DateTime.Now;
					emLogins.Save();
				}
			}
		}

		/// <summary>
		/// Builds a new instance on every read, with an empty list and StayLoggedIn set to true.
		/// </summary>
		static IxtelinLogins DefaultValue
		{
			get
			{
				IxtelinLogins myLogins = new IxtelinLogins();

				myLogins.AllLogins = new List<SavedCredentials>();
				myLogins.StayLoggedIn = true;			// stay logged in by default
				myLogins.LastLoginAccount = string.Empty;
				return (myLogins);
			}
		}

		static string LoginDataFolder { get { return (Singleton<MainStorage>.Instance.WindowsUserFolder(_loginDataFolder)); } }
		static string LoginDataFileName { get { return (Path.Combine(LoginDataFolder, _loginDataFilename)); } }

		/// <summary>
		/// Serializes by the runtime type into memory, reads that back as text and overwrites
		/// LoginDataFileName, the current project's file, whatever path the instance was loaded
		/// from.
		/// </summary>
		public void Save()
		{
			string data = null;
			Type myType = this.GetType();

			using (MemoryStream stream = new MemoryStream())
			{
				DataContractSerializer ser = new DataContractSerializer(myType);
				ser.WriteObject(stream, this);
				stream.Position = 0;
				StreamReader reader = new StreamReader(stream);
				data = reader.ReadToEnd();
			}

			File.WriteAllText(LoginDataFileName, data);
		}

		/// <summary>
		/// Reads a freshly loaded file each time; with no readable file, Load writes the default
		/// and the result is true.
		/// </summary>
		public static bool AutoLoginEnabled
		{
			get
			{
				bool stayLoggedIn;

				lock (classLock)
				{
					var logins = Load();
					stayLoggedIn = logins.StayLoggedIn;
				}

				return (stayLoggedIn);
			}
		}

		/// <summary>
		/// With LastLoginAccount cleared, LastLogin falls back to shared credentials; LastLoginDate
		/// is left unchanged.
		/// </summary>
		public static void ResetLastLogin()
		{
			lock (classLock)
			{
				var logins = Load();
				logins.LastLoginAccount = null;
				logins.Save();
			}
		}

		public static void ResetStayLoggedIn()
		{
			lock (classLock)
			{
				var logins = Load();
				logins.StayLoggedIn = false;
				logins.Save();
			}
		}

		/// <summary>
		/// Unlike _addLogin, this always saves and appends the entry even when no account matched,
		/// and it leaves LastLoginAccount, StayLoggedIn and LastLoginDate unchanged.
		/// </summary>
		public static void ChangePassword(string username, string password)
		{
			lock (classLock)
			{
				SavedCredentials newLogin = new SavedCredentials(username, password);

				IxtelinLogins logins = Load();
				var oldLogin = logins.AllLogins.FirstOrDefault(p => (string.Compare(p.UserName, newLogin.UserName, true) == 0));
				if (oldLogin != null)
				{
					// remove & add (vs replace) so that when we save, we save Last Login Date
					_logger.Debug("IxtelinLogins::Remove={0}", newLogin.UserName);
					logins.AllLogins.Remove(oldLogin);
				}
				logins.AllLogins.Add(newLogin);

				_logger.Debug("IxtelinLogins::Added={0}", newLogin.UserName);
				logins.Save();
			}
		}

		static StorageSpecification saveAs = new StorageSpecification()
		{
			UserPreference = Storage_UserPreference.AllUsers,
			Project = Storage_Project.Emily
		};

		/// <summary>
		/// Never returns null: a missing or unreadable file is replaced by DefaultValue, which is
		/// saved at once so later loads find it.
		/// </summary>
		public static IxtelinLogins Load()
		{
			IxtelinLogins retVal = Load(LoginDataFileName);
			if (retVal == null)
			{
				retVal = DefaultValue;
				retVal.Save();
			}

			return retVal;
		}

		/// <summary>
		/// Returns null for a missing or empty file and for any read or parse exception, which is
		/// logged. A null XmlResolver stops the reader from resolving external references in the
		/// file.
		/// </summary>
		public static IxtelinLogins Load(string filename)
		{
			IxtelinLogins retVal = null;
			try
			{
				string data = string.Empty;
				if (File.Exists(filename))
				{
					data = File.ReadAllText(filename);
				}

				if (!string.IsNullOrEmpty(data))
				{
					DataContractSerializer ser = new DataContractSerializer(typeof(IxtelinLogins));
					using (StringReader stringReader = new StringReader(data))
					{
						XmlTextReader xmlReader = new XmlTextReader(stringReader);
						xmlReader.XmlResolver = null;
						retVal = ser.ReadObject(xmlReader) as IxtelinLogins;
						xmlReader.Close();
					}
				}
			}
			catch (System.Exception ex)
			{
				_logger.Debug(ex, "Load-{0}", filename);
			}
			return retVal;
		}
	}
}
