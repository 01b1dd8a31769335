/*
 * Starts the Windows Forms app. It first shows any warning left in Languages.lastError, then quits
 * when PlatformDetection.VerifyManufacturer returns false. Otherwise it stores the assembly
 * version in Util.Settings.VERSION and runs MainWindow on the message loop, while unhandled
 * exceptions go to AppInstance.logger.
 */
using System;
using System.Windows.Forms;
using Util;
using httpserv;
using System.Reflection;
using MobileConnect.Core;

namespace RemoteAccess2
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [MTAThread()]
        static void Main(string[] args)
        {

            if (Languages.lastError != null)
            {
                MessageBox.Show(Languages.lastError, "MobileConnect", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            if (!PlatformDetection.VerifyManufacturer())
            {
                return;
            }

            Util.Settings.VERSION = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            MainWindow mainWindow = new MainWindow();
            mainWindow.StartMinimized = ShouldStartMinimized(args);
            // The handler is attached after MainWindow is constructed, so exceptions thrown by its
            // constructor are not logged here.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

            Application.Run(mainWindow);
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            MobileConnect.Core.AppInstance.logger.AddEntry("Unhandled exception: " + e.ExceptionObject.ToString());
        }

        private static bool ShouldStartMinimized(string[] args)
        {
            // The match ignores case and position, so "--Start-Minimized" anywhere in args also
            // starts minimized.
            foreach (string s in args)
                if (s.ToLower() == "--start-minimized")
                    return true;
            return false;
        }
    } // class
} // namespace
