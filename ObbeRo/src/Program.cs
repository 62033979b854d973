using System;
using ObbeRo.includes.Identity;
using System.Threading;
using System.Threading.Tasks;
using System.Security.Cryptography;
using ObbeRo.Core.Cef;
using ObbeRo.includes;
using ObbeRo.Services;
using CefSharp;
using CefSharp.WinForms;
using System.Windows.Forms;
using System.Linq;
using ObbeRo.includes.Diagnostics;
using Newtonsoft.Json;

namespace ObbeRo
{
    internal static class Program
    {
        /// <summary>
        /// This is a named mutex shared across processes. A second launch sees that it already
        /// exists and exits.
        /// </summary>
        private const string AppMutexName = "EvraraObbeRoSingleInstanceMutex";
        private const string InitIdentityArgument = "--init-identity";
        private static Mutex appMutex;
        private const int IdentityReady = 0;
        private const int IdentityNotCreated = 1;
        private const int IdentityUnreadable = 2;

        [STAThread]
        static int Main(string[] args)
        {
            // The helper for repairing the installation identity. The caller
            // reads our exit code from the OS instead of parsing any console output.
            if (Array.Exists(args, arg => arg.Equals(InitIdentityArgument, StringComparison.OrdinalIgnoreCase)))
            {
                // Helper mode returns before the mutex is taken. It therefore still runs while the
                // app is open.
                return InitIdentity();
            }

            // Create a mutex to ensure single instance
            bool isNewInstance;
            // The first argument, true, means this process owns the mutex when it creates it. That
            // ownership is released in finally.
            appMutex = new Mutex(true, AppMutexName, out isNewInstance);

            if (!isNewInstance)
            {
                // Another instance is already running
                MessageBox.Show("GARNOTIA is already running", "GARNOTIA is Already Open", MessageBoxButtons.OK, MessageBoxIcon.Information);
                // A duplicate launch exits with 0, the same code as a normal close.
                return 0;
            }

            // Settings must be loaded before the print server check that follows. Wait makes that
            // happen before the check runs.
            Task.Run(() =>
            {
                // To customize application configuration such as set high DPI settings or default font,
                // see https://aka.ms/applicationconfiguration.
                Application.SetHighDpiMode(HighDpiMode.SystemAware);
                Application.EnableVisualStyles();
                Application.SetCompatibleTextRenderingDefault(false);

                AppSettings.init();
            }).Wait();

            try
            {
                // The server is started before the main window. A start failure only shows a
                // warning, and the app still runs.
                if (AppSettings.enableRemotePrinting == "1")
                {
                    StartPrintServer();
                }
                Application.Run(new GARNOTIA());
                // Cef.Shutdown runs only after the main window closes normally. If Run throws, the
                // catch skips it.
                Cef.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"An error occurred: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // The mutex is released on the same thread that acquired it. Release is only valid
                // on the owning thread, which is why it is not done inside the Task.
                appMutex?.ReleaseMutex();
            }

            return 0;
        }

        /// <summary>
        /// Starts the local print server. A failure is told to the user but never stops GARNOTIA.
        /// </summary>
        private static void StartPrintServer()
        {
            try
            {
                PrintingServerService.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "The remote print server could not start, so phones and other computers cannot print through this one.\n\n"
                        + ex.Message,
                    "Remote Print Server",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Creates the machine's installation identity if it is missing and reports
        /// the outcome to the caller through the exit code.
        /// </summary>
        private static int InitIdentity()
        {
            try
            {
                // Exit codes are 0 for ready, 1 for not created and 2 for unreadable.
                MachineIdentity.ForThisMachine().CreateInstallationIdIfMissing();
                return IdentityReady;
            }
            catch (InvalidOperationException)
            {
                // InvalidOperationException is mapped to unreadable, and every other failure to
                // not created. The more specific catch has to come first.
                return IdentityUnreadable;
            }
            catch (Exception)
            {
                return IdentityNotCreated;
            }
        }
    }
}
