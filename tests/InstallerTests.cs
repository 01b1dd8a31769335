/*
 * Runs the shortcut installer's entry point in the same process, with the console redirected, and
 * checks both its output and the folder it creates under NetworkShortcuts. Interactive runs are
 * answered through Dialogs, which fills in the name prompt and confirms the message boxes.
 */
using System;
using System.IO;
using System.Windows.Forms;
using MobileConnectShortcutInstaller;
using Xunit;

namespace MobileConnect.Tests
{
    public class InstallerTests
    {
        /// <summary>
        /// Captures standard output and gives standard input a single newline for the installer's
        /// Enter prompt; the finally block restores a real stdout, but Console.In remains the
        /// reader set here, which a later test inspects.
        /// </summary>
        static string Run(params string[] args)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            Console.SetIn(new StringReader("\n"));
            try { typeof(ShortcutInstaller).Assembly.EntryPoint.Invoke(null, new object[] { args }); }
            finally { Console.SetOut(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true }); }
            return output.ToString();
        }

        static string Folder(string name)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.NetworkShortcuts), name);
        }

        [Fact]
        public void SilentRunMakesTheNetworkShortcut()
        {
            string name = "Dev " + Guid.NewGuid().ToString("N");
            // Carriage returns are removed so the expected text holds whatever line ending the
            // console uses.
            Assert.Equal("Creating Mobile Device shortcut...\nDone.\n", Run("--silent", "--address", "ftp://device.example", "--name", name).Replace("\r", ""));
            try
            {
                // The shortcut is a folder holding a Desktop.ini with the CLSID2 entry and a
                // target.lnk whose text is the address; the folder itself gets the read-only
                // attribute.
                Assert.Contains("CLSID2={0AFACED1-E828-11D1-9187-B532F1E9575D}", File.ReadAllText(Path.Combine(Folder(name), "Desktop.ini")));
                Assert.Equal("ftp://device.example", File.ReadAllText(Path.Combine(Folder(name), "target.lnk")));
                Assert.True(new DirectoryInfo(Folder(name)).Attributes.HasFlag(FileAttributes.ReadOnly));
            }
            finally
            {
                // The folder is removed even when an assert fails.
                Directory.Delete(Folder(name), true);
            }
        }

        [Fact]
        public void InteractiveRunAsksForANameOfThreeCharacters()
        {
            string name = "Dev " + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The first run types a name that is too short and the second types a valid one.
            foreach (string typed in new[] { "ab", name })
            {
                using (var dialogs = new Dialogs(form =>
                {
                    // The name prompt is recognised by its "3 chars min" text; every other form is
                    // a message box that is simply confirmed.
                    if (form.Controls.Count > 0 && Dialogs.Message(form).Contains("3 chars min"))
                    {
                        Dialogs.Find<TextBox>(form).Text = typed;
                        Dialogs.Press(form, "OK");
                    }
                    else
                        Dialogs.Press(form, "OK");
                }))
                {
                    // An interactive run prints nothing to the console and shows exactly two
                    // forms, the prompt and then the result message.
                    Assert.Equal("", Run());
                    Assert.Equal(2, dialogs.Shown.Count);
                    Assert.Equal(typed == "ab" ? "Shortcut creation FAILED.\r\n\r\nShortcut Name must be three (3) or more charactes in length." : "Created Shortcut: " + name, dialogs.Shown[1]);
                }
            }
            Assert.False(Directory.Exists(Folder("ab")));
            Assert.True(File.Exists(Path.Combine(Folder(name), "target.lnk")));
            Directory.Delete(Folder(name), true);
        }

        [Fact]
        public void UnknownArgumentPrintsTheErrorAndWaitsForEnter()
        {
            Assert.Equal("An error occurred while creating the shortcut: Invalid argument: --bogus", Run("--bogus").Trim());
            // Without --silent the installer waits for Enter and uses up the newline; with
            // --silent the newline is left unread.
            Assert.Equal(-1, Console.In.Peek());
            Assert.Equal("An error occurred while creating the shortcut: Invalid argument: --bogus", Run("--silent", "--bogus").Trim());
            Assert.Equal('\n', Console.In.Peek());
        }
    }
}
