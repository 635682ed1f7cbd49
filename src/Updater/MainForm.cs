/*
 * Drives one update cycle for an application: command-line switches set flags, exodusUpdater loads
 * its settings, and a BackgroundWorker downloads the component manifests and keeps those with
 * newer versions in GlobalManifests. The completed handler switches the form to the download-ready
 * state, and btUpdate then starts a second worker that downloads each component's zip, resuming
 * partial files. When that succeeds, a third worker copies the files to the installing directory,
 * installs them as files or through an installer, and then kills this process. The mode field
 * records the current stage, and btUpdate_Click and DoClose branch on it. The backgroundWorker
 * field is replaced at each stage, and GlobalManifests is shared by the check, download and
 * install steps.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using Update.Classes;
using System.Threading;
using Ionic.Zip;
using System.IO;
using System.Diagnostics;
using System.Reflection;

namespace Updater
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Stage of the update cycle. btUpdate_Click reacts only to DownloadReady and CantClose,
        /// and DoClose asks for confirmation only in Downloading.
        /// </summary>
        public enum Mode { Checking, DownloadReady, Downloading, Installing, CantClose, None }
        /// <summary>
        /// Chooses the install routine in backgroundWorker_DoWorkInstallComponents and
        /// InstallComponents: InstallFiles for Files, InstallInstaller for Installer.
        /// </summary>
        public enum UpdateMode { Installer, Files }
        UpdateMode updateMode;
        Mode mode;
        /// <summary>
        /// Set just before Application.Exit so that MainForm_FormClosing does not call DoClose a
        /// second time while the application is closing.
        /// </summary>
        public bool ReallyClose = false;
        public bool BlockClose = false;
        /// <summary>
        /// Set by the -JUSTINSTALL switch; the constructor then skips checking and installs what is
        /// already in the downloading directory.
        /// </summary>
        public bool JustInstall = false;
        /// <summary>
        /// Set by -SILENTCHECK: the form starts minimized and hidden from the taskbar, and the
        /// process ends on its own when there is no update or the check fails.
        /// </summary>
        public bool SilentCheck = false;
        public bool AppRestart = false;
        public bool AppCloseBeforeInstall = false;
        public bool UpdaterOn = false;
        /// <summary>
        /// Amount added to the progress bar value on each timer tick, with a wrap back to 0 above
        /// 100.
        /// </summary>
        int AnimationStep = 1;


        /// <summary>
        /// Does the actual work of loading settings, querying sizes, downloading and installing;
        /// its goPause flag is toggled by the pause button and by DoClose.
        /// </summary>
        ExodusUpdater exodusUpdater = new ExodusUpdater();
        /// <summary>
        /// Manifests of the components to update. Filled by the check worker, or read from the
        /// downloading directory in JustInstall mode, then used by the download loop and by
        /// CopyFilesToInstallingDirectory.
        /// </summary>
        List<GlobalManifest> GlobalManifests;
        /// <summary>
        /// Index of the component being downloaded on the step-by-step path; set to -1 so that the
        /// first increment in DownloadNextComponent gives 0.
        /// </summary>
        int ManifestId;

        /// <summary>
        /// Thread that hosts the info window, kept so CloseInfoForm can abort it.
        /// </summary>
        Thread infoThread = null;

        /// <summary>
        /// Worker of the current stage. Each stage creates a new one with its own handlers, and
        /// DoClose cancels whichever is current.
        /// </summary>
        BackgroundWorker backgroundWorker = null;

        /// <summary>
        /// Only builds the controls; no update flow starts from this constructor.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Runs the whole startup sequence from command-line arguments; the check or install starts
        /// before the constructor returns.
        /// </summary>
        public MainForm(string[] args)
        {
            InitializeComponent();

            // Flags must be parsed first, because JustInstall and SilentCheck are read later in
            // this constructor.
            SetMode(args);


            exodusUpdater.SetForm(this);
            exodusUpdater.SetUserIsAdmin();


            // Both values are assigned after SetMode, so they replace whatever -FILES, -INSTALLER
            // or -UPDATERON set.
            updateMode = UpdateMode.Installer;
            UpdaterOn = true;

            if (!UpdaterOn)
            {
                Thread.Sleep(500);
                Process.GetCurrentProcess().Kill();
            }
            else
            {
                // Settings must be loaded before ApplicationName is read for the title and before
                // any directory or proxy use.
                exodusUpdater.LoadFromXML(UpdateConsts.UpdaterXml);
                exodusUpdater.LoadProxySettings();
                exodusUpdater.CheckDirectoriesAndCreateIfNeed();
                Text = "Обновление "+exodusUpdater.ApplicationName;

                // Install-only path. Show makes the form visible at once because the install
                // worker is started from inside the constructor.
                if (JustInstall)
                {     
                    GlobalManifests = exodusUpdater.GetGlobalManifests(UpdateConsts.PathToDownloadingDirectory);
                    Show();
                    InstallComponents2();
                    return;
                }

                if (SilentCheck)
                {
                    // Hidden from the taskbar until an update is found; SetFormToDownloadReady
                    // turns ShowInTaskbar back on.
                    ShowInTaskbar = false;
                }
                // Labels and buttons are set before the asynchronous check starts, so the user
                // sees the checking state while the worker runs.
                SetFormToCheckingNewVersion();
                CheckForUpdates2();
            }

        }

        /// <summary>
        /// Starts with Files as the default, then reads each argument that begins with '-' and is
        /// longer than one character. The dash is dropped and the rest is upper-cased, so
        /// "-silentcheck" matches SILENTCHECK. Unknown switches and arguments without a dash are
        /// ignored. If both -FILES and -INSTALLER are given, the last one wins.
        /// </summary>
        private void SetMode(string[] args)
        {
            updateMode = UpdateMode.Files;

            foreach (string arg in args)
            {
                if (arg.Length > 1 && arg[0] == '-')
                {
                    switch (arg.Substring(1, arg.Length - 1).ToUpper())
                    {
                        case "SILENTCHECK":
                            SilentCheck = true;
                            break;
                        case "APPRESTART":
                            AppRestart = true;
                            break;
                        case "JUSTINSTALL":
                            JustInstall = true;
                            break;
                        case "APPCLOSEBEFOREINSTALL":
                            AppCloseBeforeInstall = true;
                            break;
                        case "UPDATERON":
                            UpdaterOn = true;
                            break;
                        case "INSTALLER":
                            updateMode = UpdateMode.Installer;
                            break;
                        case "FILES":
                            updateMode = UpdateMode.Files;
                            break;
                        default:
                            break;
                    }
                }
            }
        }

        #region ProgressBar Animation
        /// <summary>
        /// Marquee style plus the timer; the timer also moves Value by AnimationStep.
        /// </summary>
        private void StartPrgbAnimation()
        {
            prgb.Style = ProgressBarStyle.Marquee;
            prgb.Value = 0;
            tPrgbAnimation.Enabled = true;
        }

        /// <summary>
        /// Returns to block style at 0 and stops the timer, so later UpdateProgress calls show real
        /// percentages.
        /// </summary>
        private void StopPrgbAnimation()
        {
            prgb.Style = ProgressBarStyle.Blocks;
            prgb.Value = 0;
            tPrgbAnimation.Enabled = false;
        }

        private void tPrgbAnimation_Tick(object sender, EventArgs e)
        {
            // Wraps instead of exceeding the bar's maximum of 100. With a step of 1, a value of
            // 100 becomes 0 on the next tick.
            if (prgb.Value + AnimationStep > 100)
            {
                prgb.Value = 0;
            }
            else
            {
                prgb.Value += AnimationStep;
            }
        }
        #endregion

        /// <summary>
        /// Handler of a hidden test button; it only starts the animation.
        /// </summary>
        private void btTest1_Click(object sender, EventArgs e)
        {
            StartPrgbAnimation();
        }

        /// <summary>
        /// Progress callback handed to DownloadFileHttp as an UpdateProgressDelegate. The
        /// percentage uses integer math: 5,242,880 of 10,485,760 bytes gives 524,288,000 /
        /// 10,485,760 = 50. It is capped at 100, and the sizes are shown in MB rounded to two
        /// places, giving "5" and "10" here.
        /// </summary>
        public void UpdateProgress(long BytesRead, long TotalBytes)
        {
            int pcnt = Convert.ToInt32((BytesRead * 100) / TotalBytes);
            if (pcnt > 100) { pcnt = 100; }
            prgb.Value = pcnt;
            prgb.Update();
            lbInfo.Text = "Загрузка " + Math.Round((BytesRead / (double)(1024 * 1024)), 2) + " Мб  из " + Math.Round((TotalBytes / (double)(1024 * 1024)), 2) + " Мб (" + pcnt + "%)";
        }

        /// <summary>
        /// Passed to InstallInstaller as its UpdateInfoDelegate to report installer progress in the
        /// lower label.
        /// </summary>
        public void UpdateInfo(string text)
        {
            lbInfo2.Text = text;
        }

        //Info Form
        private void InfoThreadWork(string text)
        {
            // Runs on the thread created by ShowInfoForm, so the info window is separate from this
            // form's thread.
            Updater.Forms.InfoForm.ShowForm(text);
        }

        private void ShowInfoForm(string text)
        {
            infoThread = new Thread(() => { InfoThreadWork(text); });
            infoThread.Start();
        }

        private void CloseInfoForm()
        {
            // Ends the info thread by aborting it; ShowInfoForm must have been called first, or
            // infoThread is null.
            infoThread.Abort();
        }

        #region ChangeFormsMethods
        /// <summary>
        /// Checking state with the update button disabled; in a silent run the window is also
        /// minimized.
        /// </summary>
        private void SetFormToCheckingNewVersion()
        {
            BlockClose = false;
            ControlBox = true;
            lbInfo.Visible = false;
            lbTop.Text = "Поиск обновления...";
            lbMainInfo.Text = "Идет поиск обновления программы..." + Environment.NewLine + "Рекомендуется обновить программу, если обновление будет доступно";
            lbAdditionalInfo.Text = "";
            lbInfo2.Text = "Идет поиск обновления... Пожалуйста ждите.";
            btUpdate.Enabled = false;
            btWaitContinue.Visible = false;
            btWaitContinue.Enabled = false;

            if (SilentCheck)
            {
                this.WindowState = FormWindowState.Minimized;
            }
        }

        /// <summary>
        /// Nothing newer was found. In a silent run the process is killed here, so no final window
        /// is shown.
        /// </summary>
        private void SetFormToNoUpdates()
        {
            BlockClose = false;
            ControlBox = true;
            lbInfo.Visible = false;
            lbTop.Text = "Обновление не требуется.";
            lbMainInfo.Text = "Программа уже была обновлена до последней версии." + Environment.NewLine + "Рекомендуется периодически проверять обновление программы.";
            lbAdditionalInfo.Text = "";
            lbInfo2.Text = "";
            btUpdate.Enabled = false;
            btWaitContinue.Visible = false;
            btWaitContinue.Enabled = false;

            if (SilentCheck)
            {
                Process.GetCurrentProcess().Kill();
            }
        }

        /// <summary>
        /// The manifests could not be fetched. The window is restored only for interactive runs;
        /// silent runs end the process.
        /// </summary>
        private void SetFormToCheckingError()
        {
            BlockClose = false;
            ControlBox = true;
            if (!SilentCheck)
            {
                this.WindowState = FormWindowState.Normal;
            }
            lbInfo.Visible = false;
            lbTop.Text = "Ошибка обновления.";
            lbMainInfo.Text = "Не удалось проверить наличие обновления." + Environment.NewLine + "Не удалось связаться с сервером обновлений." + Environment.NewLine + "Внимание! Если вы используете прокси-сервер, то укажите это в настройках подключения к Интернету в " + exodusUpdater.ApplicationName + ".";
            lbAdditionalInfo.Text = "";
            lbInfo2.Text = "";
            btUpdate.Enabled = false;
            btWaitContinue.Visible = false;
            btWaitContinue.Enabled = false;

            if (SilentCheck)
            {
                Process.GetCurrentProcess().Kill();
            }

        }

        /// <summary>
        /// Download failed. mode becomes None, so btUpdate_Click ignores clicks and DoClose no
        /// longer asks for confirmation.
        /// </summary>
        private void SetFormToDownloadingError()
        {
            BlockClose = false;
            ControlBox = true;
            WindowState = FormWindowState.Normal;
            lbInfo.Visible = false;
            lbTop.Text = "Ошибка обновления.";
            lbMainInfo.Text = "Не удалось скачать обновление." + Environment.NewLine + "Попробуйте ещё раз.";
            lbAdditionalInfo.Text = "";
            lbInfo2.Text = "";
            btUpdate.Enabled = false;
            btWaitContinue.Visible = false;
            btWaitContinue.Enabled = false;
            mode = Mode.None;
        }

        /// <summary>
        /// An update was found. The admin notice depends on exodusUpdater.UserIsAdmin.
        /// SetDownloadReadyMode makes the next btUpdate click start the download, and the window is
        /// restored and put back on the taskbar even after a silent check.
        /// </summary>
        private void SetFormToDownloadReady()
        {
            BlockClose = false;
            ControlBox = true;
            WindowState = FormWindowState.Normal;
            lbInfo.Visible = true;
            lbInfo.Text = "";
            lbTop.Text = "Обновление найдено.";
            lbMainInfo.Text = "Обнаружно обновление программы. Желаете скачать и установить обновление?" + Environment.NewLine + "Рекомендуется сделать это, поскольку обновление расширит возможности программы." + Environment.NewLine + "ВНИМАНИЕ! В процессе установки программа будет перезапущена.";
            if (!exodusUpdater.UserIsAdmin)
            {
                lbAdditionalInfo.Text = "ВНИМАНИЕ! Для установки обновления необходимы права администратора!" + Environment.NewLine + "При установке обновления вам необходимо будет подтвердить ваши права." + Environment.NewLine + "В случае отсутствия прав вы сможете лишь скачать обновление, но не сможете его установить.";
            }
            else
            {
                lbAdditionalInfo.Text = "У вас достаточно прав для установки обновления.";
            }
            lbInfo2.Text = "Обнаружено обновление программы. Желаете скачать и установить обновление?";
            btUpdate.Enabled = true;
            btWaitContinue.Enabled = false;
            SetDownloadReadyMode();
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
        }

        /// <summary>
        /// Sets mode to Downloading, which makes DoClose pause and ask before quitting, and shows
        /// the pause button labelled for stopping.
        /// </summary>
        private void SetFormToDownloading()
        {
            BlockClose = false;
            ControlBox = true;
            WindowState = FormWindowState.Normal;
            lbInfo.Visible = true;
            lbInfo.Text = "";
            lbAdditionalInfo.Text = "";
            lbTop.Text = "Скачивание обновления...";
            lbMainInfo.Text = "Идет закачка обновления...";
            lbAdditionalInfo.Text = "";
            lbInfo2.Text = "Идет закачка обновления.";
            btUpdate.Enabled = false;
            btWaitContinue.Text = "Остановить загрузку";
            btWaitContinue.Visible = true;
            btWaitContinue.Enabled = true;
            SetDownloadingMode();
        }

        /// <summary>
        /// Sets the Installing mode, in which btUpdate_Click does nothing, while the close button
        /// stays available.
        /// </summary>
        private void SetFormToInstalling()
        {
            lbInfo.Visible = true;
            lbInfo.Text = "";
            lbAdditionalInfo.Text = "";
            lbTop.Text = "Установка обновления";
            lbMainInfo.Text = "Идет подготовка и установка обновления... Ждите." + Environment.NewLine + "Если Автозакрытие длится слишком долго, то попробуйте закрыть программу " + exodusUpdater.ApplicationName + " самостоятельно.";
            lbAdditionalInfo.Text = "";
            lbInfo2.Text = "Подготовка обновления...";
            btUpdate.Enabled = false;
            btWaitContinue.Enabled = false;
            btClose.Enabled = true;
            SetInstallingMode();

            WindowState = FormWindowState.Normal;
        }

        private void SetFormToInstallingError()
        {
            BlockClose = false;
            ControlBox = true;
            WindowState = FormWindowState.Normal;
            lbInfo.Visible = true;
            lbInfo.Text = "";
            lbAdditionalInfo.Text = "";
            lbTop.Text = "Ошибка обновления!";
            lbMainInfo.Text = "В процессе обновления произошла ошибка. Для повторной попытки обновления" + Environment.NewLine + "запустите обновление ещё раз.";
            lbAdditionalInfo.Text = "";
            lbInfo2.Text = "Обновление не установлено!";
            btUpdate.Enabled = false;
            btWaitContinue.Enabled = false;
        }

        /// <summary>
        /// Reached when the install error message equals UpdateConsts.ErrorMessageCantClose. The
        /// CantClose mode together with the enabled btUpdate lets the user close the application
        /// and retry through InstallComponents2.
        /// </summary>
        private void SetFormToInstallingErrorCantClose()
        {
            SetCantCloseMode();
            BlockClose = false;
            ControlBox = true;
            WindowState = FormWindowState.Normal;
            lbInfo.Visible = true;
            lbInfo.Text = "";
            lbAdditionalInfo.Text = "";
            lbTop.Text = "Ошибка обновления!";
            lbMainInfo.Text = "Не удалось автоматически закрыть программу " + exodusUpdater.ApplicationName + Environment.NewLine + "Закройте " + exodusUpdater.ApplicationName + " самостоятельно и нажмите на кнопку 'Установить обновление'.";
            lbAdditionalInfo.Text = "";
            lbInfo2.Text = "Обновление не установлено!";
            btUpdate.Enabled = true;
            btWaitContinue.Enabled = false;
        }

        /// <summary>
        /// Final state after the synchronous InstallComponents succeeds; both action buttons are
        /// disabled.
        /// </summary>
        private void SetFormToInstallingComplete()
        {
            BlockClose = false;
            ControlBox = true;
            lbInfo.Visible = true;
            lbInfo.Text = "";
            lbAdditionalInfo.Text = "";
            lbTop.Text = "Обновление установлено.";
            lbMainInfo.Text = "Обновление установлено.";
            lbAdditionalInfo.Text = "";
            lbInfo2.Text = "Обновление установлено.";
            btUpdate.Enabled = false;
            btWaitContinue.Enabled = false;
        }

        private void SetFormToUpdateComplete()
        {
            lbInfo.Visible = true;
            lbInfo.Text = "";
            lbTop.Text = "Обновление завершено";
            lbMainInfo.Text = "Обновление установлено." + Environment.NewLine + "Проверяйте обновления в дальнейшем." + Environment.NewLine + "Изменения вступят в силу псле перезапуска программы.";
            lbInfo2.Text = "Обновление установлено.";
            btUpdate.Enabled = false;
            btWaitContinue.Enabled = false;
        }
#endregion
        /// <summary>
        /// Rebuilds the manifest list from the grid rows in display order, using the Tag that
        /// FillGrid stores on each row.
        /// </summary>
        List<GlobalManifest> GetManifestsFromGridComponents()
        {
            List<GlobalManifest> globalManifests = new List<GlobalManifest>();
            foreach (DataGridViewRow row in dgvComponents.Rows)
            {
                globalManifests.Add((GlobalManifest)row.Tag);
            }

            return globalManifests;
        }

        /// <summary>
        /// Index overload over GlobalManifests; the bool result of the download is dropped.
        /// </summary>
        public void DownloadComponent(int manifestId)
        {
            GlobalManifest globalManifest = GlobalManifests[manifestId];
            DownloadComponent(globalManifest);
        }

        /// <summary>
        /// Downloads one component's zip into the downloading directory, resuming when possible. A
        /// resume happens only if the saved .xml sidecar loads and matches the component's Name and
        /// Version and the zip exists; pos is then the zip length. Otherwise any old zip is deleted
        /// and pos stays 0. Each connection is tried in order: an exception or a size of 0 moves on
        /// to the next. The first source with a positive size finishes the call with true, and
        /// false means no source worked.
        /// </summary>
        public bool DownloadComponent(GlobalManifest globalManifest)
        {
            bool partial = false;
            int pos = 0;
            GlobalManifest partialGlobalManifest = new GlobalManifest();
            string partialFilePath = UpdateConsts.PathToDownloadingDirectory + "//" + globalManifest.Name + ".zip";
            bool fileExist = System.IO.File.Exists(partialFilePath);



            System.IO.FileInfo fileInfo;
            // The sidecar describes which component and version the partial zip belongs to; a
            // different version must not be appended to an old file.
            if ((partialGlobalManifest.LoadFromXML2(UpdateConsts.PathToDownloadingDirectory + "//" + globalManifest.Name + ".xml")) &&
                (partialGlobalManifest.Name == globalManifest.Name) &&
                (partialGlobalManifest.Version == globalManifest.Version))
            {
                if (fileExist)
                {
                    fileInfo = new System.IO.FileInfo(partialFilePath);
                    pos = Convert.ToInt32(fileInfo.Length);
                    partial = true;
                }
            }

            if (!partial)
            {
                if (fileExist)
                {
                    System.IO.File.Delete(partialFilePath);
                    pos = 0;
                }
            }



            long fileSize;

            foreach (ConnectionInfo connectionInfo in globalManifest.ConnectionInfosToFile)
            {
                try
                {

                    // The size query runs before any download, so the sidecar is written only for
                    // a source that answered.
                    fileSize = exodusUpdater.GetFileSize(connectionInfo.URL, 0, UpdateConsts.DownloadRequestTimeout);
                    if (fileSize > 0)
                    {
                        // The sidecar is written before the download starts, so an interrupted
                        // download can be resumed on a later run.
                        globalManifest.SaveToXML2(UpdateConsts.PathToDownloadingDirectory + "//" + globalManifest.Name + ".xml");

                        if (partial)
                        {
                            // Example: a local zip of 10,000,000 bytes against a remote size of
                            // 10,000,000 counts as complete and is not downloaded again. A local
                            // zip larger than the remote file is deleted and downloaded from 0. A
                            // smaller one, say 3,000,000 bytes, resumes from offset 3,000,000.
                            if (pos == fileSize)
                                return true;
                            else if (pos > fileSize)
                            {
                                System.IO.File.Delete(partialFilePath);
                                pos = 0;
                            }
                        }

                        ExodusUpdater.UpdateProgressDelegate progressDelegate = new ExodusUpdater.UpdateProgressDelegate(this.UpdateProgress);
                        // pos is passed as the starting offset, and UpdateProgress receives the
                        // byte counts while the download runs.
                        exodusUpdater.DownloadFileHttp(connectionInfo.URL, UpdateConsts.PathToDownloadingDirectory + "//" + globalManifest.Name + ".zip", pos,
                            progressDelegate, null, connectionInfo.Login, connectionInfo.Password, UpdateConsts.DownloadRequestTimeout);
                        return true;

                    }
                }
                catch (Exception)
                {
                }
            }
            return false;
        }

        //Check for Updates
        private bool CheckForUpdates2()
        {
            try
            {
                // Starts the asynchronous check and returns true once the worker is running. The
                // actual result arrives later in
                // backgroundWorker_DownloadGlobalManifestsCompleted, and false only means the
                // worker could not be set up.
                SetCheckingMode();


                StartPrgbAnimation();

                backgroundWorker = new BackgroundWorker();
                backgroundWorker.WorkerSupportsCancellation = true;
                backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWorkDownloadGlobalManifests);
                backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_DownloadGlobalManifestsCompleted);

                backgroundWorker.RunWorkerAsync();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Synchronous form of the check on the calling thread. It returns false when no newer
        /// manifests exist or any step throws, and true after showing the download-ready state.
        /// </summary>
        private bool CheckForUpdates()
        {
            try
            {
                exodusUpdater.RemoveAllFiles(UpdateConsts.PathToCheckingDirectory);
                exodusUpdater.DownloadGlobalManifestsToChecking();
                List<GlobalManifest> globalManifests = exodusUpdater.GetNewVersionGlobalManifests();
                GlobalManifests = globalManifests;
                FillGrid(globalManifests);
                if (globalManifests != null && globalManifests.Count > 0)
                {
                    SetFormToDownloadReady();
                    Show();
                }
                else return false;
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Requires GlobalManifests to be set. For each manifest, the .xml and .zip named by
        /// FileName are copied from the downloading directory into the installing directory.
        /// </summary>
        private void CopyFilesToInstallingDirectory()
        {
            foreach (GlobalManifest globalManifest in GlobalManifests)
            {
                exodusUpdater.CopyXmlAndZipWithSameNames(UpdateConsts.PathToDownloadingDirectory + "//" + globalManifest.FileName, UpdateConsts.PathToInstallingDirectory);
            }
        }

        /// <summary>
        /// Switches to the installing state, then runs the copy and install on a worker; the
        /// animation starts right after the worker is launched.
        /// </summary>
        private void InstallComponents2()
        {
            SetFormToInstalling();

            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWorkInstallComponents);
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_InstallComponentsCompleted);

            backgroundWorker.RunWorkerAsync();
            StartPrgbAnimation();
        }

        private void backgroundWorker_InstallComponentsCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // The error text decides the state: only the CantClose message offers a retry, and any
            // other error ends in the plain installing error.
            if (e.Error != null)
            {
                StopPrgbAnimation();
                if (e.Error.Message == UpdateConsts.ErrorMessageCantClose)
                {
                    SetFormToInstallingErrorCantClose();
                }
                else
                {
                    SetFormToInstallingError();
                }
            }
            else if (!e.Cancelled)
            {
                // A successful install ends this process immediately; a cancelled worker leaves
                // the form as it is.
                Process.GetCurrentProcess().Kill();
            }
        }

        private void backgroundWorker_DoWorkInstallComponents(object sender, DoWorkEventArgs e)
        {
            try
            {
                // The installing directory is emptied first, so files from an earlier attempt are
                // not installed with the new ones.
                exodusUpdater.RemoveAllFiles(UpdateConsts.PathToInstallingDirectory);
                CopyFilesToInstallingDirectory();

                switch (updateMode)
                {
                    case UpdateMode.Files:
                        exodusUpdater.InstallFiles(UpdateConsts.PathToInstallingDirectory);
                        break;
                    case UpdateMode.Installer:
                        ExodusUpdater.UpdateInfoDelegate updateInfoDelegated = new ExodusUpdater.UpdateInfoDelegate(UpdateInfo);
                        exodusUpdater.InstallInstaller(UpdateConsts.PathToInstallingDirectory, exodusUpdater.ApplicationProcessName, updateInfoDelegated);
                        break;
                    default:
                        break;
                }

            }
            catch (Exception ex)
            {
                // Only the message is kept in the rethrown exception, and the completed handler
                // compares that text with ErrorMessageCantClose.
                throw new Exception(ex.Message);
            }
        }

        /// <summary>
        /// Synchronous install on the UI thread, used by DownloadNextComponent. On failure it shows
        /// the installing error and returns. On success, if the application is running, it asks
        /// whether to restart it: each process gets CloseMainWindow, or Kill when that returns
        /// false. The application is then started from the updater's startup path, and this process
        /// is killed whether or not the user agreed. If no process name is configured or none is
        /// running, the updater stays open in the completed state.
        /// </summary>
        private void InstallComponents()
        {
            btWaitContinue.Enabled = false;

            SetFormToInstalling();

            StartPrgbAnimation();



            exodusUpdater.RemoveAllFiles(UpdateConsts.PathToInstallingDirectory);
            CopyFilesToInstallingDirectory();

            SetInstallingMode();
            try
            {
                switch (updateMode)
                {
                    case UpdateMode.Files:
                        exodusUpdater.InstallFiles(UpdateConsts.PathToInstallingDirectory);
                        break;
                    case UpdateMode.Installer:
                        ExodusUpdater.UpdateInfoDelegate updateInfoDelegated = new ExodusUpdater.UpdateInfoDelegate(UpdateInfo);
                        exodusUpdater.InstallInstaller(UpdateConsts.PathToInstallingDirectory, exodusUpdater.ApplicationProcessName, updateInfoDelegated);
                        break;
                    default:
                        break;
                }

            }
            catch (Exception)
            {
                SetFormToInstallingError();
                StopPrgbAnimation();
                return;
            }
            SetFormToInstallingComplete();
            StopPrgbAnimation();

            if (exodusUpdater.ApplicationProcessName != "")
            {
                Process[] appProcesses = Process.GetProcessesByName(exodusUpdater.ApplicationProcessName);
                if (appProcesses.Length > 0)
                {
                    DialogResult result = MessageBox.Show(this, "Для того чтобы увидеть изменения нужно перезапустить приложение. Сделать это сейчас?", "Вопрос", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                    if (result == DialogResult.OK)
                    {
                        foreach (Process p in appProcesses)
                        {
                            if (!p.CloseMainWindow())
                            {
                                p.Kill();
                            }
                        }
                        Thread.Sleep(500);
                        Process.Start(Application.StartupPath + "//" + exodusUpdater.ApplicationFilePath);
                    }
                    Thread.Sleep(500);
                    Process.GetCurrentProcess().Kill();
                }
            }
        }

        /// <summary>
        /// True only when wasInstall.txt in the startup folder exists and its first line is exactly
        /// "1". A missing file or an empty file, where ReadLine returns null, gives false, and read
        /// errors propagate to the caller.
        /// </summary>
        private bool WasInstall()
        {
            if (!File.Exists(Application.StartupPath + "//wasInstall.txt"))
            {
                return false;
            }
            else
            {
                StreamReader sr = null;
                string text = "";
                try
                {
                    sr = new StreamReader(Application.StartupPath + "//wasInstall.txt");
                    text = sr.ReadLine();
                }
                catch (Exception)
                {
                    throw;
                }
                finally
                {
                    if (sr != null)
                    {
                        sr.Close();
                    }
                }
                if (text == "1")
                {
                    return true;
                }
                else return false;
            }
        }

        /// <summary>
        /// Creates wasInstall.txt, or overwrites it, with the single line "1" that WasInstall looks
        /// for.
        /// </summary>
        private void CreateWasInstall()
        {
            StreamWriter sw = null;
            try
            {
                sw = new StreamWriter(Application.StartupPath + "//wasInstall.txt");
                sw.WriteLine("1");
            }
            catch (Exception)
            {
                throw;
            }
            finally
            {
                if (sw != null)
                {
                    sw.Close();
                }
            }


        }

        #region backgroundWorker

        private void backgroundWorker_DoWorkDownloadGlobalManifests(object sender, DoWorkEventArgs e)
        {
            exodusUpdater.RemoveAllFiles(UpdateConsts.PathToCheckingDirectory);
            // Throwing here puts the exception in e.Error, so the completed handler shows the
            // checking error.
            if (!exodusUpdater.DownloadGlobalManifestsToChecking())
                throw new Exception("Ошибка проверки обновления");


            // Assigned on the worker thread and read by the completed handler, which runs after
            // DoWork has finished.
            GlobalManifests = exodusUpdater.GetNewVersionGlobalManifests();


            FillGrid(GlobalManifests);


        }

        private void backgroundWorker_DoWorkDownloads(object sender, DoWorkEventArgs e)
        {
            DownloadNewComponentsWork();
        }

        private void backgroundWorker_DownloadGlobalManifestsCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An error shows the checking error, a non-empty list offers the download, and an
            // empty or null list means no updates. Silent runs call Application.Exit and then
            // SetFormToNoUpdates, which kills the process. The animation is stopped in every case.
            if (e.Error != null)
            {
                SetFormToCheckingError();
            }
            else if (!e.Cancelled)
            {
                if (GlobalManifests != null && GlobalManifests.Count > 0)
                {
                    SetFormToDownloadReady();
                }
                else
                {
                    if (SilentCheck)
                    {
                        Application.Exit();
                    }
                    SetFormToNoUpdates();
                }
            }
            StopPrgbAnimation();
        }

        private void backgroundWorker_DownloadsCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // An error shows the download error, and success goes straight on to installation. A
            // cancel, requested by DoClose, does nothing here.
            if (e.Error != null)
            {
                SetFormToDownloadingError();
            }
            else if (!e.Cancelled)
            {
                InstallComponents2();
            }
        }
        #endregion backgroundWorker

        /// <summary>
        /// Starts the download stage. The manifests are saved into the downloading directory, the
        /// same directory the -JUSTINSTALL path reads with GetGlobalManifests, before the worker
        /// begins.
        /// </summary>
        private void DownloadNewComponents2()
        {
            ManifestId = -1;
            exodusUpdater.SaveGlobalManifests(GlobalManifests, UpdateConsts.PathToDownloadingDirectory, false);


            SetFormToDownloading();

            backgroundWorker = new BackgroundWorker();
            backgroundWorker.WorkerSupportsCancellation = true;
            backgroundWorker.DoWork += new DoWorkEventHandler(backgroundWorker_DoWorkDownloads);
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(backgroundWorker_DownloadsCompleted);

            backgroundWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Downloads every component in list order on the worker thread. The first component that
        /// no source can provide throws, which stops the loop and reaches the completed handler as
        /// e.Error.
        /// </summary>
        private void DownloadNewComponentsWork()
        {
            MethodInvoker invoker = null;

            for (int i = 0; i < GlobalManifests.Count; i++)
            {

                // The delegate is built once but captures the loop variable i, and Invoke runs it
                // synchronously, so each call shows the current value. With 3 components, the
                // label reads "Загружено 1 из 3" before the first download.
                if (invoker == null)
                    invoker = new MethodInvoker(delegate { lbInfo2.Text = "Загружено " + Convert.ToString(i + 1) + " из " + Convert.ToString(GlobalManifests.Count); });
                this.Invoke(invoker);

                if (!DownloadComponent(GlobalManifests[i]))
                    throw new Exception("Ошибка закачки обновления! Файлы для обновления не были найдены");
            }

        }

        /// <summary>
        /// Step-by-step download path driven by ManifestId. Once the index passes the end of the
        /// list, installation runs synchronously. With 3 manifests, ManifestId 3 gives 2 &lt; 3, so
        /// InstallComponents is called.
        /// </summary>
        private void DownloadNextComponent()
        {
            ManifestId++;
            if (GlobalManifests.Count - 1 < ManifestId)
            {
                InstallComponents();
                return;
            }

            lbInfo2.Text = "Компонент " + Convert.ToString(ManifestId + 1) + " из " + Convert.ToString(GlobalManifests.Count);

            // Highlights the grid row of the component being fetched; the rows follow the manifest
            // order used by FillGrid.
            dgvComponents.Rows[ManifestId].Selected = true;

            DownloadComponent(ManifestId);

        }

        /// <summary>
        /// Rebuilds the grid, and a null list leaves it empty. For each manifest, the size comes
        /// from the first connection that answers, in MB rounded to two places: 15,728,640 bytes
        /// shows as 15. If every source throws, the size cell stays blank.
        /// </summary>
        private void FillGrid(List<GlobalManifest> globalManifests)
        {
            dgvComponents.Rows.Clear();
            if (globalManifests == null)
            {
                return;
            }
            foreach (GlobalManifest globalManifest in globalManifests)
            {
                object fileSize = "";
                foreach (ConnectionInfo connectionInfo in globalManifest.ConnectionInfosToFile)
                {
                    try
                    {
                        fileSize = Math.Round((exodusUpdater.GetFileSize(connectionInfo.URL, 0, UpdateConsts.CheckingRequestTimeout) / (double)(1024 * 1024)), 2);
                        break;
                    }
                    catch (Exception)
                    {
                    }
                }
                int rowIndex = dgvComponents.Rows.Add(globalManifest.DescName, globalManifest.Description, globalManifest.Version.ToString(), fileSize);
                // The manifest stored in Tag is what GetManifestsFromGridComponents reads back.
                dgvComponents.Rows[rowIndex].Tag = globalManifest;
            }
        }

        #region ButtonsEvents

        /// <summary>
        /// The same button starts the download in DownloadReady and retries installation in
        /// CantClose; in any other mode it does nothing.
        /// </summary>
        private void btUpdate_Click(object sender, EventArgs e)
        {
            switch (mode)
            {
                case Mode.DownloadReady:
                    DownloadNewComponents2();
                    break;
                case Mode.CantClose:
                    InstallComponents2();
                    break;
                default:
                    break;
            }
        }

        private void btClose_Click(object sender, EventArgs e)
        {
            DoClose();
        }

        /// <summary>
        /// During a download, goPause is set while the confirmation dialog is open. OK cancels the
        /// worker and exits; Cancel restores the earlier pause state, so a download the user had
        /// paused stays paused. In any other mode the application exits at once.
        /// </summary>
        private void DoClose()
        {
            if (mode == Mode.Downloading)
            {
                bool oldGoPause = exodusUpdater.goPause;
                exodusUpdater.goPause = true;
                DialogResult result = MessageBox.Show("Вы действительно хотите прервать закачку обновления программы?", "Вопрос", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
                if (result == DialogResult.OK)
                {
                    backgroundWorker.CancelAsync();
                    ReallyClose = true;
                    Application.Exit();
                }
                else
                {
                    exodusUpdater.goPause = oldGoPause;

                }
            }
            else
            {
                // ReallyClose must be set before Application.Exit, so the FormClosing raised by
                // the exit skips DoClose.
                ReallyClose = true;
                Application.Exit();
            }
        }

        private void btWaitContinue_Click(object sender, EventArgs e)
        {
            // Toggles goPause on exodusUpdater and relabels the button to match the new state.
            if (!exodusUpdater.goPause)
            {
                btWaitContinue.Text = "Продолжить загрузку";
                exodusUpdater.goPause = true;
            }
            else
            {
                btWaitContinue.Text = "Приостановить загрузку";
                exodusUpdater.goPause = false;
            }
        }
        #endregion ButtonsEvents

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // A close from the window frame is always cancelled and sent through DoClose instead.
            // Closes raised by Application.Exit have a different reason and are not cancelled.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
            }
            if (!ReallyClose)
            {
                DoClose();
            }
        }

        /// <summary>
        /// Handler of a hidden test button; it only stops the animation.
        /// </summary>
        private void btTest2_Click(object sender, EventArgs e)
        {
            StopPrgbAnimation();
        }

        /// <summary>
        /// Together with the direct assignment in SetFormToDownloadingError, these setters are the
        /// only places that write mode.
        /// </summary>
        private void SetNoneMode()
        {
            mode = Mode.None;
        }
        private void SetCheckingMode()
        {
            mode = Mode.Checking;
        }
        private void SetDownloadReadyMode()
        {
            mode = Mode.DownloadReady;
        }
        private void SetDownloadingMode()
        {
            mode = Mode.Downloading;
        }
        private void SetInstallingMode()
        {
            mode = Mode.Installing;
        }
        private void SetCantCloseMode()
        {
            mode = Mode.CantClose;
        }
    }
}
