using System.IO;
using System.Reflection;

namespace Util
{
	public static class AppPath
	{
		/// <summary>
		/// The program's folder as a plain path (res/ is under it).
		/// </summary>
		public static string getAppPath()
		{
			return Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
		}
	}
}
