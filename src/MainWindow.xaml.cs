using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Ionic.Zip;
using System.IO;
using System.Net;
using System.Windows.Shapes;

namespace SeaLauncher
{
    /// <summary>
    /// Logica di interazione per MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        //Url di download
        private string fullReleaseUrl = "http://203.0.113.10/sea/Full_release/full.zip";
        private string fullReleaseVersionUrl = "http://203.0.113.10/sea/Full_release/version.txt";
        private string updateUrl = "http://203.0.113.10/sea/update.zip";
        private string versionUrl = "http://203.0.113.10/sea/version.txt";

        //Directory sea e nome eseguibile
        private string seaFolder = ".\\sea";
        private string seaAppName = "seagest.exe";

        //Nome file di update, versione e di sea
        private string updateFileName = "update.zip";
        private string fullReleaseFileName = "full.zip";
        private string versionFileName = "version.txt";

        /// <summary>
        /// Set only by checkDirectory. When true, the incremental update.zip and its version file
        /// are used; when false, the full release is used.
        /// </summary>
        private bool exists_old_release;

        WebClient Client;

        //Costruttore
        public MainWindow()
        {
            InitializeComponent();
            // Must run before Init, because the version URL and the archive to download both
            // depend on exists_old_release.
            checkDirectory();
            Init();
        }

        //Questa è la funzione chiamata per controllare se bisogna scaricare e installare.
        //Se non ci sono aggiornamenti viene fatto partire sea
        private void Init()
        {
            try
            {
                lblStatus.Content = "Controllo aggiornamenti in corso";

                //Inizializzo il client web
                Client = new WebClient();
                //Questa riga è da mettere quando c'è il proxy e il launcher
                //non lo riesce a trovare
                Client.Proxy = null;

                // checkVersion returns false on any network or read error, so an unreachable
                // server just starts seagest.
                if (checkVersion())
                {
                    //Se ci sono aggiornamenti faccio partire il download
                    doUpdate();
                }
                else
                {
                    //Altrimenti faccio partire sea
                    Client.Dispose();
                    launchSEA();
                }
            }
            catch (Exception ex)
            {
                //In caso chiudo il launcher e lascio che lo lanci sea
                launchSEA();
            }
        }

        private void launchSEA()
        {
            try
            {
                System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo();
                info.WorkingDirectory = seaFolder;
                info.FileName = seaAppName;
                System.Diagnostics.Process.Start(info);

                Close();
            }
            catch (Exception ex)
            {
                Close();
            }
        }

        //Controllando la stringa contenuta nel file di testo su server verifico se ho una versione nuova
        private bool checkVersion()
        {
            try
            {
                string serverVersion;
                using (Stream fileOnServer = Client.OpenRead(getDownloadVersionUrl()))
                using (StreamReader reader = new StreamReader(fileOnServer))
                {
                    // Only the first line counts; it is null for an empty file.
                    serverVersion = reader.ReadLine();
                }

                if (isDifferentVersion(serverVersion))
                    return true;
                else
                    return false;
            }
            catch (Exception ex)
            {
                return false;
            }
        }

        /// <summary>
        /// The local version.txt lives in the launcher's current directory, not in .\sea. If that
        /// file is missing, for example after isZipCorrupted deleted it, the result is always true.
        /// A read error counts as no update.
        /// </summary>
        private bool isDifferentVersion(string serverVersion)
        {
            if (File.Exists(versionFileName))
            {
                try
                {
                    using (StreamReader sr = new StreamReader(versionFileName))
                    {
                        string lineRead = sr.ReadLine();
                        // This is an exact, case-sensitive comparison, so any change in the server
                        // string triggers a download.
                        if (lineRead != serverVersion)
                            return true;
                        else
                            return false;
                    }
                }
                catch (Exception ex)
                {
                    return false;
                }
            }

            return true;
        }

        //Faccio partire il download
        private void doUpdate()
        {
            try
            {
                // seagest must not be running while its files are overwritten, or the locked files
                // would make the extraction fail.
                terminateSEA();

                //Aggiungo le funzioni di callback per il download al client
                Client.DownloadFileCompleted += updateCompleted;
                Client.DownloadProgressChanged += ProgressChanged;
                //Faccio partire il download del file
                Client.DownloadFileAsync(new Uri(getDownloadUrl()), getDownloadFileName());
            }
            catch (Exception ex)
            {
                lblStatus.Content = "Aggiornamento fallito";
                launchSEA();
            }
        }

        private string getDownloadUrl()
        {
            if (!exists_old_release)
                return fullReleaseUrl;
            else
                return updateUrl;
        }

        private string getDownloadFileName()
        {
            if (!exists_old_release)
                return fullReleaseFileName;
            else
                return updateFileName;
        }

        private string getDownloadVersionUrl()
        {
            if (!exists_old_release)
                return fullReleaseVersionUrl;
            else
                return versionUrl;
        }

        //Funzione di callback chiamate per aggiornare la progress bar e label in progreso
        private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            lblStatus.Content = "Aggiornamento in corso " + e.ProgressPercentage + "%";
            progressBar1.Value = e.ProgressPercentage;
        }

        //Funzione di callback chiamata alla fine del download
        private void updateCompleted(object sender, AsyncCompletedEventArgs e)
        {
            try
            {
                //Se il download è fallito o è stato annullato non installo nulla e lancio seagest
                if (e.Error != null || e.Cancelled)
                {
                    launchSEA();
                    return;
                }

                // The flag is unchanged since the download, so this is the same file name that was
                // just saved.
                string filename = getDownloadFileName();

                //Estraggo il contenuto dell'archivio
                using (ZipFile zip = ZipFile.Read(filename))
                {
                    zip.ExtractAll(seaFolder, ExtractExistingFileAction.OverwriteSilently);
                }

                //Download file di versione
                Client.DownloadFile(getDownloadVersionUrl(), versionFileName);

                //Lancio seagest alla fine dell'installazione degli aggiornamenti
                launchSEA();
            }
            catch (Exception ex)
            {
                //Lancio seagest se si verifica un errore con gli aggiornamenti
                launchSEA();
            }
        }

        //Funzioni accessorie per terminare l'eseguibile di sea prima di fare l'aggiornamento
        private void terminateSEA()
        {
            try
            {
                // GetProcessesByName expects the name without ".exe", here "seagest".
                System.Diagnostics.Process[] processes = System.Diagnostics.Process.GetProcessesByName(System.IO.Path.GetFileNameWithoutExtension(seaAppName));

                foreach (System.Diagnostics.Process pr in processes)
                {
                    pr.Kill();
                }
            }
            catch (Exception ex)
            {
            }
        }

        //Funzione che mi serve per vedere se nella cartella c'è già la release di sea o sto effettuando l'installazione ex-novo
        private void checkDirectory()
        {
            if (!Directory.Exists(seaFolder))
            {
                Directory.CreateDirectory(seaFolder);
            }
            else
            {
                // An existing .\sea counts as installed only if the local full.zip still opens.
                // Otherwise the full release is downloaded again.
                if (!isZipCorrupted())
                    exists_old_release = true;
            }
        }

        private bool isZipCorrupted()
        {
            if (File.Exists(fullReleaseFileName))
            {
                ZipFile zip = null;
                try
                {
                    // Only checks that the archive can be parsed; entries are not extracted or
                    // verified.
                    zip = ZipFile.Read(fullReleaseFileName);
                    return false;
                }
                catch
                {
                    // Deleting version.txt makes isDifferentVersion report an update, which forces
                    // the full download.
                    if (File.Exists(versionFileName))
                        File.Delete(versionFileName);

                    return true;
                }
                finally
                {
                    if (zip != null) zip.Dispose();
                }
            }

            // A missing full.zip is treated like a corrupted one.
            return true;
        }
    }
}
