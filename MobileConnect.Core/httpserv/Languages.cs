using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Util;

namespace httpserv {
	/// <summary>
	/// Translations
	/// </summary>
	public class Languages
	{
		public static Dictionary<string, string> currentLanguage;
		public static string lastError = null;

		static bool showDuplicatesError = true;
		static bool loadedEn = false;
		 
		/// <summary>
		/// Picks the file named by the system's two-letter culture name, else "en". loadedEn
		/// records that English is already in the table, so getText never loads it a second time.
		/// </summary>
		static Languages()
		{
			currentLanguage = new Dictionary<string, string>();
			// Find out path of res folder (according to current platform)

			string strRootFolder = AppPath.getAppPath();
			string languages = strRootFolder + "/res/public/languages/";

			// Find out current language and load existing translations from files
			string sys = CultureInfo.CurrentCulture.TwoLetterISOLanguageName;
			string sysfile = languages + sys;

			if (File.Exists(sysfile))
			{
				languages = sysfile;
			}
			else
			{
				languages += "en";
				loadedEn = true;
			}
			if (sys == "en")
				loadedEn = true;
			LoadLang(languages);
		}

		private static void LoadLang(string languageFile)
		{
			StreamReader sr = File.OpenText(languageFile);
			while (!sr.EndOfStream)
			{
				string line = sr.ReadLine();
				// Lines without '=' are skipped. The value is everything after the first '=', so
				// it may itself contain '='.
				int eq = line.IndexOf('=');
				if (eq != -1)
				{
					// Keys are upper-cased to match getText, and the first definition of a key
					// wins.
					string key = line.Substring(0, eq).ToUpper();
					if (!currentLanguage.ContainsKey(key))
					{
						currentLanguage.Add(key, line.Substring(eq + 1));
					}
					else
					{
						if (showDuplicatesError)
							lastError = "\"" + key + "\" is defined more than once in translation file : " + languageFile;
					}
				}
			}
			sr.Close();
		}

		public static string getText(string id)
		{
			id = id.ToUpper();
			if (currentLanguage.ContainsKey(id))
			{
				return currentLanguage[id];
			}
			/* Fall back with english, as there is it a missing translation */
			else
			{
				/* Load english only when there is a missing translation */
				if (!loadedEn)
				{
					/* At this stage, we can't know if language string is present or not, but in any case, errors must not be shown anymore */
					showDuplicatesError = false;
					loadedEn = true;

					/* Find out path of res folder (according to current platform) */
					string strRootFolder = AppPath.getAppPath();
					string enfile = strRootFolder + "/res/public/languages/en";

					// English goes into the same table. Keys already translated keep their
					// translation, so only missing ones are filled.
					LoadLang(enfile);

					/* Check language string presence in English*/
					if (currentLanguage.ContainsKey(id))
					{
						return currentLanguage[id];
					}
				}
			}

			// An untranslated id comes back upper-cased, e.g. "incorrectpassword" becomes
			// "INCORRECTPASSWORD".
			return id;
		}
	}
}
