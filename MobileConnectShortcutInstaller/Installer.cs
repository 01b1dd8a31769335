using System;
using System.IO;
using IWshRuntimeLibrary;

namespace MobileConnectShortcutInstaller
{
    internal class Program
    {
        // Modify these to change the shortcut
        private static string ShortcutName = "My Mobile Device";
        private static string ShortcutAddress = "ftp://169.254.2.1";

        static void Main(string[] args)
        {
            bool silent = false;
            try
            {

                // Simple arg parsing
                for (int i = 0; i < args.Length; i++)
                {
                    switch (args[i])
                    {
                        case "--silent":
                            silent = true;
                            break;
                        case "--address":
                            // A trailing --address or --name with no value makes args[++i] throw
                            // IndexOutOfRangeException, which the catch below reports like any
                            // other error.
                            ShortcutAddress = args[++i];
                            break;
                        case "--name":
                            ShortcutName = args[++i];
                            break;
                        default:
                            // Any unrecognised argument aborts before a shortcut is created, so a
                            // mistyped flag never falls back to the built-in defaults.
                            throw new Exception("Invalid argument: " + args[i]);
                    }
                }

                if (silent)
                {
                    unattended();
                }
                else
                {
                    // Interactive mode
                    ShortcutName = Microsoft.VisualBasic.Interaction.InputBox("This will create a shortcut on your Windows device.\r\n\r\nPlease enter the Shortcut name (3 chars min):", "Fabrikam Devices MobileConnect™", ShortcutName);

                    // InputBox returns an empty string when the dialog is cancelled, so cancelling
                    // is rejected here as a name that is too short.
                    if (ShortcutName.Length < 3)
                    {
                        System.Windows.Forms.MessageBox.Show("Shortcut creation FAILED.\r\n\r\nShortcut Name must be three (3) or more charactes in length.", "Fabrikam Devices MobileConnect™");
                        return;
                    }

                    ShortcutInstaller.CreateNetworkShortcut(ShortcutName, ShortcutAddress);
                    System.Windows.Forms.MessageBox.Show("Created Shortcut: " + ShortcutName, "Fabrikam Devices MobileConnect™", System.Windows.Forms.MessageBoxButtons.OK);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("An error occurred while creating the shortcut: " + e.Message);
                // Waits for Enter so the message stays visible in a console window; a silent run
                // is unattended and ends at once.
                if (!silent) Console.ReadLine();
            }
        }

        public static void unattended()
        {
            Console.WriteLine("Creating Mobile Device shortcut...");

            ShortcutInstaller.CreateNetworkShortcut(ShortcutName, ShortcutAddress);

            Console.WriteLine("Done.");
        }
    }

    public static class ShortcutInstaller
    {
        private const string DesktopIniContent =
            "[.ShellClassInfo]\r\n" +
            "CLSID2={0AFACED1-E828-11D1-9187-B532F1E9575D}\r\n" +
            "Flags=\"\"";

        public static void CreateNetworkShortcut(string name, string targetPath)
        {
            // Create a folder in the user's Network Shortcuts folder
            DirectoryInfo shortcutFolder = Directory.CreateDirectory(
                Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.NetworkShortcuts),
                name));

            // Create Desktop.ini to designate it as a Network Location folder using the standard shell clsid
            string iniPath = Path.Combine(shortcutFolder.FullName, "Desktop.ini");
            // Written before the read-only attribute is set and before the shortcut exists;
            // rerunning with the same name overwrites this file in the existing folder.
            File.WriteAllText(iniPath, DesktopIniContent);

            // Create the WshShell Object
            dynamic shell = Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");

            // Create the Shortcut inside the specified network location
            string shortcutPath = Path.Combine(shortcutFolder.FullName, "target.lnk");
            // The dynamic COM result is cast to the embedded interface, so only members declared
            // on IWshShortcut are reachable through it.
            IWshRuntimeLibrary.IWshShortcut shortcut = shell.CreateShortcut(shortcutPath);

            // Set the target to point to the actual FTP server
            shortcut.TargetPath = targetPath;
            // Nothing reaches disk until Save, so an exception before this point leaves the folder
            // holding only Desktop.ini.
            shortcut.Save();

            // Mark the folder read-only so the shell applies Desktop.ini
            shortcutFolder.Attributes |= FileAttributes.ReadOnly;
        }
    }
}
