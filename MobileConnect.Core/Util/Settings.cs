/*
 * Holds the program's settings as static fields that start at built-in defaults. loadSettings
 * overwrites each field whose element exists in res/settings.xml, and saveSettings writes every
 * field back as an element under one settings root. The settings window edits the fields, saves
 * them and then raises settingsChanged. The activation window raises activated after a successful
 * activation. isEvalActivated asks the shared licence provider whether the stored licence still
 * counts.
 */
using System.IO;
using System.Text;
using System.Xml;
using MobileConnect.Core;

namespace Util
{
	/// <summary>
	/// The program's settings, kept in res/settings.xml.
	/// </summary>
	public static class Settings
	{
		/// <summary>
		/// Both hooks are plain delegate fields, not events, so any code may assign or invoke them,
		/// and every caller checks for null first.
		/// </summary>
		public delegate void noParamHandler();

		/// <summary>
		/// Raised when the settings window saves.
		/// </summary>
		public static noParamHandler settingsChanged;
		/// <summary>
		/// Raised when a licence is activated.
		/// </summary>
		public static noParamHandler activated;

		public static string VERSION = "";

		public static bool autoStart = false;
		public static bool isEulaAccepted = false;
		public static bool firstStart = true;
		public static bool preventSleep = false;
		/// <summary>
		/// Idle minutes before a server kept awake is disabled.
		/// </summary>
		public static int sleepTimeout = 10;
		public static bool autoAcceptAll = false;
		public static bool autoAcceptWifi = false;
		public static bool autoRejectOthers = false;
		public static bool enableHttpServer = true;

		private static string FilePath
		{
			// The folder from AppPath joined with a forward-slash path; loading and saving both
			// use this same location.
			get { return AppPath.getAppPath() + "/res/settings.xml"; }
		}

		public static void loadSettings()
		{
			// Without the file every field keeps its default, so a first run needs no settings
			// file.
			if (!File.Exists(FilePath))
				return;
			XmlDocument doc = new XmlDocument();
			doc.Load(FilePath);
			XmlElement root = doc.DocumentElement;
			autoStart = read(root, "autoStart", autoStart);
			isEulaAccepted = read(root, "isEulaAccepted", isEulaAccepted);
			firstStart = read(root, "firstStart", firstStart);
			preventSleep = read(root, "preventSleep", preventSleep);
			// sleepTimeout is the only integer, so it is parsed here and not through read; a
			// non-numeric value makes int.Parse throw, leaving the fields after it unread.
			sleepTimeout = root["sleepTimeout"] == null ? sleepTimeout : int.Parse(root["sleepTimeout"].InnerText);
			autoAcceptAll = read(root, "autoAcceptAll", autoAcceptAll);
			autoAcceptWifi = read(root, "autoAcceptWifi", autoAcceptWifi);
			autoRejectOthers = read(root, "autoRejectOthers", autoRejectOthers);
			enableHttpServer = read(root, "enableHttpServer", enableHttpServer);
		}

		private static bool read(XmlElement root, string name, bool value)
		{
			// A missing element keeps the current value; bool.Parse ignores case, so the True and
			// False that ToString writes read back, and any other text throws.
			return root[name] == null ? value : bool.Parse(root[name].InnerText);
		}

		public static void saveSettings()
		{
			// The writer replaces the whole file, and only these nine elements are written, so any
			// other element stored there is lost on save.
			XmlTextWriter writer = new XmlTextWriter(FilePath, Encoding.UTF8);
			writer.Formatting = Formatting.Indented;
			writer.WriteStartElement("settings");
			writer.WriteElementString("autoStart", autoStart.ToString());
			writer.WriteElementString("isEulaAccepted", isEulaAccepted.ToString());
			writer.WriteElementString("firstStart", firstStart.ToString());
			writer.WriteElementString("preventSleep", preventSleep.ToString());
			writer.WriteElementString("sleepTimeout", sleepTimeout.ToString());
			writer.WriteElementString("autoAcceptAll", autoAcceptAll.ToString());
			writer.WriteElementString("autoAcceptWifi", autoAcceptWifi.ToString());
			writer.WriteElementString("autoRejectOthers", autoRejectOthers.ToString());
			writer.WriteElementString("enableHttpServer", enableHttpServer.ToString());
			writer.WriteEndElement();
			writer.Close();
		}

		/// <summary>
		/// True while the stored licence is not expired and is a demo or a valid one.
		/// </summary>
		public static bool isEvalActivated()
		{
			MobileConnectLicenseProvider provider = AppInstance.LicenseProvider;
			MobileConnectLicense license = provider.GetStoredLicense();
			// A null licence means none is stored; an expired licence fails even if it is a demo,
			// and otherwise either a demo or a valid licence is enough.
			return license != null && !provider.IsLicenseExpired(license)
				&& (provider.IsLicenseDemo(license) || provider.IsLicenseValid(license));
		}
	}
}
