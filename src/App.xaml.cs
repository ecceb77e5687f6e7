/*
 * On an unhandled UI-thread exception, starts seagest.exe from the .\sea folder, then shuts the
 * application down whether or not the start succeeds.
 */
using System;
using System.Windows;
using Ionic.Zip;
using System.Windows.Controls;

namespace SeaLauncher
{
    /// <summary>
    /// Logica di interazione per App.xaml
    /// </summary>
    public partial class App : Application
    {
        string gartelixFolder = ".\\sea";
        string gartelixAppName = "seagest.exe";

        private void Application_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            launchSEA();
        }

        private void launchSEA()
        {
            try
            {
                System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo();
                // The relative folder resolves against the process's current directory.
                info.WorkingDirectory = gartelixFolder;
                info.FileName = gartelixAppName;
                System.Diagnostics.Process.Start(info);

                Current.Shutdown();
            }
            catch (Exception ex)
            {
                // Shutting down here too keeps the app from staying open after a failed start.
                Current.Shutdown();
            }
        }
    }
}
