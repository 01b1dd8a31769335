// Stand-in for Windows Script Host's WScript.Shell (a host program; see README). The installer
// creates it by ProgId through Interaction.CreateObject; only the members the installer calls are
// here, and a saved shortcut is a plain file that holds its target.
using System.IO;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    [ProgId("WScript.Shell")]
    public class WshShell
    {
        public IWshShortcut CreateShortcut(string pathLink)
        {
            return new WshShortcut(pathLink);
        }
    }

    public class WshShortcut : IWshShortcut
    {
        private readonly string fullName;

        public WshShortcut(string fullName)
        {
            this.fullName = fullName;
        }

        public string FullName
        {
            get { return fullName; }
        }

        public string TargetPath { get; set; }

        void IWshShortcut._VtblGap1_9() { }

        void IWshShortcut._VtblGap2_5() { }

        public void Save()
        {
            File.WriteAllText(fullName, TargetPath);
        }
    }
}
