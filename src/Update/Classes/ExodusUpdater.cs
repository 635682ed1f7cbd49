/*
 * Updates an installed application from files: it reads its own settings from XML, downloads
 * remote manifests over HTTP into a checking directory, compares them by name and version with the
 * local component manifests, and then either unpacks zip packages over the application's startup
 * directory or runs a setup executable found inside them. Progress and status go to a WinForms
 * form through Invoke, so SetForm must be called before any download or install that passes a
 * delegate. Proxy settings, admin status and the pause flag are instance state, set by separate
 * calls and read by later downloads and installs. The working directories come from UpdateConsts:
 * CheckDirectoriesAndCreateIfNeed creates them and RemoveAllFiles empties them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using System.Net;
using System.Windows.Forms;
using System.Diagnostics;
using SyteVan.ExodusControls;
using System.Security.Principal;
using Ionic.Zip;

namespace Update.Classes
{   
    /// <summary>
    /// Holds the per-run configuration and state. The one-time setup calls (LoadFromXML,
    /// LoadProxySettings, SetUserIsAdmin, SetForm) must come before the download and install
    /// methods that read the fields they fill.
    /// </summary>
    internal class ExodusUpdater
    {
        /// <summary>
        /// Stays null until LoadProxySettings gets a proxy back from LoadProxy. While it is null or
        /// UseProxy is false, the overloads without a proxy argument pass a null proxy, so the
        /// request goes out directly.
        /// </summary>
        private OurWebProxy OurWebProxy;
        /// <summary>
        /// Filled by SetUserIsAdmin. RunInstaller reads it to choose between a plain start and the
        /// "runas" verb.
        /// </summary>
        public bool UserIsAdmin;
        
        /// <summary>
        /// These five settings are assigned only by LoadFromXML. An element missing from the XML
        /// leaves its field at its previous value, which is null on a fresh instance.
        /// </summary>
        public string ApplicationName;
        public string ApplicationProcessName;
        public string ApplicationFilePath;
        public string ProxyFilePath;
        public string InstallerRunArguments;

        /// <summary>
        /// The UI form that the progress, next-step and info delegates are invoked on. It must be
        /// set whenever a non-null delegate is passed, because form.Invoke is called on it
        /// directly.
        /// </summary>
        private Form form;

        /// <summary>
        /// While true, DownloadFileHttp spins after writing each chunk and reads nothing more until
        /// another thread sets it back to false. The response stays open the whole time.
        /// </summary>
        public bool goPause = false;

        public void SetForm(Form form)
        {
            this.form = form;
        }

        public GlobalManifest UpdateAppManifest = new GlobalManifest();
        public GlobalManifest UpdateMapManifest = new GlobalManifest();

        private WebClient webClient = new WebClient();

        #region Конструктор

        public ExodusUpdater()
        {
        }

        #endregion

        #region Загрузка файлов

        /// <summary>
        /// Reads ProxyFilePath, so it must run after LoadFromXML. If LoadProxy returns null, the
        /// previously loaded proxy is kept.
        /// </summary>
        public void LoadProxySettings()
        {
            OurWebProxy proxy = OurWebProxy.LoadProxy(ProxyFilePath);
            if(proxy != null)
            {
                this.OurWebProxy = proxy;
            }
        }

        /// <summary>
        /// Applies the same proxy rule as the DownloadFileHttp wrapper, then delegates to the
        /// overload that takes an explicit proxy.
        /// </summary>
        public long GetFileSize(string URL, int range, int requestTimeout)
        {
            IWebProxy proxy = null;
            if (OurWebProxy != null && OurWebProxy.UseProxy)
            {
                proxy = OurWebProxy.GetWebProxy();
            }
            return GetFileSize(URL, range, proxy, requestTimeout);
        }
        /// <summary>
        /// Sends a ranged request that starts at byte "range" and reads only the headers; the
        /// response is closed without reading the body. When the server honours the range, the
        /// result is the remaining length rather than the full size. For example, a 10000-byte file
        /// asked for from 4000 reports 6000. If the range is ignored, it reports 10000.
        /// </summary>
        public long GetFileSize(string URL, int range, IWebProxy proxy, int requestTimeout)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
            request.Timeout = requestTimeout;
            request.Proxy = proxy;
            request.AddRange(range);
            WebResponse response = request.GetResponse();
            var fileSize = response.ContentLength;
            response.Close();
            return fileSize;
        }
        /// <summary>
        /// Chooses the proxy from the loaded settings and then runs the full download below. Any
        /// exception from the request or the file write reaches the caller.
        /// </summary>
        public void DownloadFileHttp(string URL, string pathToFile, int startPoint, UpdateProgressDelegate progressDelegate, SimpleDelegate downloadNextDelegate,
            string login, string password, int requestTimeout)
        {
            IWebProxy proxy = null;
            if (OurWebProxy != null && OurWebProxy.UseProxy)
            {
                proxy = OurWebProxy.GetWebProxy();
            }
            DownloadFileHttp(URL, pathToFile, startPoint, progressDelegate, downloadNextDelegate, login, password, proxy, requestTimeout);
        }
        //скачивание файла производится сразу
        public void DownloadFileHttp(string URL, string pathToFile, int startPoint, UpdateProgressDelegate progressDelegate, SimpleDelegate downloadNextDelegate,
            string login, string password, IWebProxy proxy, int requestTimeout)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
            request.Timeout = requestTimeout;
            request.Proxy = proxy;

            // A login equal to "null" in any letter case, such as "NULL" or "Null", sends no
            // credentials. The login string itself must not be a null reference, because ToUpper
            // is called on it.
            if (login.ToUpper() != "NULL")
            {
                NetworkCredential credential = new NetworkCredential(login, password);
                request.Credentials = credential;
            }
            
            // Asks the server for bytes from startPoint to the end, so an interrupted download can
            // continue. The caller must pass the length of the partial file already on disk, or
            // the appended bytes will not line up.
            request.AddRange(startPoint);

            WebResponse response = request.GetResponse();
            // This is the length of the requested part only. The total file size is reconstructed
            // as fileSize + startPoint when progress is reported.
            var fileSize = response.ContentLength;


            var responseStream = response.GetResponseStream();
            FileStream fileWriteStream;
            // A start of 0 creates or truncates the file. Any other start appends to the existing
            // partial file. FileShare.None keeps other openers out until the stream is closed.
            if(startPoint == 0)
            {
                fileWriteStream = new FileStream(pathToFile, FileMode.Create, FileAccess.Write, FileShare.None);
            }
            else
            {
                fileWriteStream = new FileStream(pathToFile, FileMode.Append, FileAccess.Write, FileShare.None);
            }
            int bytesSize = 0;
            var downBuffer = new byte[2048];

            try
            {
                // Copies the body in 2048-byte chunks until Read returns 0. Progress reports the
                // file length on disk, which includes any earlier part, against the expected
                // total. For example, resuming at 4000 with 6000 remaining, the first chunk
                // reports 6048 of 10000.
                while ((bytesSize = responseStream.Read(downBuffer, 0, downBuffer.Length)) > 0)
                {
                    fileWriteStream.Write(downBuffer, 0, bytesSize);
                    if (progressDelegate != null)
                        form.Invoke(progressDelegate, fileWriteStream.Length, fileSize + startPoint);
                    
                    // This is the pause point: the loop holds here after a chunk has been written,
                    // so resuming continues with the next chunk.
                    while (goPause)
                    {
                    }
                }
            }
            finally
            {
                // The streams and the response are closed on success and on failure, and an
                // exception still propagates. The next-step delegate below therefore runs only
                // after the whole body was written.
                responseStream.Close();
                fileWriteStream.Close();
                response.Close();
            }
            if (downloadNextDelegate != null)
                form.Invoke(downloadNextDelegate);
        }

        #endregion

        #region Запуск процессов

        /// <summary>
        /// Starts the file without waiting for it to exit.
        /// </summary>
        private bool RunProcess(string filePath)
        {
            return RunProcess(filePath, false);
        }

        /// <summary>
        /// Returns false when the file does not exist or when Process.Start throws. When
        /// waitForExit is true, it also blocks until the started program ends.
        /// </summary>
        private bool RunProcess(string filePath, bool waitForExit)
        {
            bool result = true;
            if (!File.Exists(filePath))
                return false;
            Process process;
            try
            {
                process = new Process();
                process.StartInfo.FileName = filePath;
                process.Start();
                if (waitForExit)
                    process.WaitForExit();
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Starts the file with no arguments and without the elevation verb.
        /// </summary>
        public static void StartProcess(string fileName)
        {
            StartProcess(fileName, "", false);
        }

        /// <summary>
        /// The using block disposes only the Process object after Start returns; the started
        /// program keeps running. Any exception from Start reaches the caller.
        /// </summary>
        public static void StartProcess(string fileName, string arguments, bool runas)
        {
            using(Process p = new Process())
            {
                p.StartInfo.FileName = fileName;
                p.StartInfo.Arguments = arguments;
                // The "runas" shell verb asks Windows to run the program elevated, which shows the
                // UAC prompt.
                if(runas)
                    p.StartInfo.Verb = "runas";
                try
                {
                    p.Start();
                }
                catch (Exception)
                {
                    throw;
                }
            }
            
            
        }

        #endregion

        #region Файлы, каталоги, копирование, установка

        /// <summary>
        /// A user who is already an administrator starts the installer normally. Anyone else starts
        /// it with "runas" so that it can ask for elevation. Both paths pass InstallerRunArguments.
        /// </summary>
        public void RunInstaller(string filePath)
        {
            if (UserIsAdmin)
            {
                StartProcess(filePath, InstallerRunArguments, false);
            }
            else
            {
                StartProcess(filePath, InstallerRunArguments, true);
            }
        }

        /// <summary>
        /// Requires an .exe extension and the text "SETUP" anywhere in the file name, both compared
        /// in upper case. For example, "MySetup_2.EXE" matches, while "setup.msi" and "install.exe"
        /// do not.
        /// </summary>
        private bool IsInstaller(string filePath)
        {
            if (Path.GetExtension(filePath.ToUpper()) == ".EXE" && Path.GetFileName(filePath).ToUpper().Contains("SETUP"))
                return true;
            return false;
        }

        /// <summary>
        /// Only the directory and base name of filePath are used; its extension is ignored. Both
        /// the .xml and the .zip with that base name must exist, and existing copies in toDirectory
        /// are overwritten.
        /// </summary>
        public void CopyXmlAndZipWithSameNames(string filePath, string toDirectory)
        {
            string directory = System.IO.Path.GetDirectoryName(filePath);
            string pureName = System.IO.Path.GetFileNameWithoutExtension(filePath);
            System.IO.File.Copy(directory + "//" + pureName + ".xml", toDirectory + "//" + pureName + ".xml", true);
            System.IO.File.Copy(directory + "//" + pureName + ".zip", toDirectory + "//" + pureName + ".zip", true);
        }

        /// <summary>
        /// Each .xml file is copied together with the .zip of the same base name. The extension
        /// check is case-sensitive, so ".XML" files are skipped. A missing .zip throws after its
        /// .xml has already been copied.
        /// </summary>
        public void CopyManifestsAndFiles(string fromDirectory, string toDirectory)
        {
            string[] files = System.IO.Directory.GetFiles(fromDirectory);
            foreach (string filePath in files)
            {
                if (Path.GetExtension(filePath) == ".xml")
                {
                    File.Copy(filePath, toDirectory + "//" + Path.GetFileName(filePath), true);
                    File.Copy(fromDirectory + "//" + Path.GetFileNameWithoutExtension(filePath) + ".zip",
                       toDirectory + "//" + Path.GetFileNameWithoutExtension(filePath) + ".zip", true);
                }
            }
        }

        //Рекурсивно, замещает файлы в toDirectory
        public void ReplaceFiles(string fromDirectory, string toDirectory)
        {
            // Files are moved, not copied, so fromDirectory loses its files while its directory
            // tree remains.
            string[] files = System.IO.Directory.GetFiles(fromDirectory);
            foreach (string pureFilePath in files)
            {
                FileInfo fileInfo = new FileInfo(pureFilePath);
                string fileName = fileInfo.Name;

                MoveOrReplace(pureFilePath, (toDirectory + "\\" + fileName));                
            }

            string[] directories = System.IO.Directory.GetDirectories(fromDirectory);
            foreach (string pureDirectoryPath in directories)
            {
                DirectoryInfo dirInfo = new DirectoryInfo(pureDirectoryPath);
                string dirName = dirInfo.Name;
                // Creates each missing target subdirectory before recursing into it, so nested
                // package folders are rebuilt under toDirectory.
                string newToDirectory = toDirectory + "//" + dirName;
                if (!Directory.Exists(newToDirectory))
                {
                    Directory.CreateDirectory(newToDirectory);
                }
                ReplaceFiles(pureDirectoryPath, newToDirectory);
            }
        }

        /// <summary>
        /// Does nothing if the source is missing. In both other branches the source file no longer
        /// exists at its old path afterwards.
        /// </summary>
        public void MoveOrReplace(string sourceFileName, string destinationFileName)
        {
            if (File.Exists(sourceFileName))
            {
                if (File.Exists(destinationFileName))
                {
                    try
                    {
                        // Setting only the Archive attribute clears ReadOnly and Hidden on the
                        // target, so File.Replace can overwrite it. No backup file is kept, and
                        // metadata errors are ignored.
                        File.SetAttributes(destinationFileName, FileAttributes.Archive);
                        File.Replace(sourceFileName, destinationFileName, null, true);
                    }
                    catch (Exception e)
                    {
                        throw e;
                    }
                }
                else
                {
                    File.Move(sourceFileName, destinationFileName);
                }
            }
        }

        /// <summary>
        /// Runs two passes over the manifests in fromDirectory. The first pass unpacks every
        /// package and applies the updater's own package immediately. The second pass runs only if
        /// every package unpacked, and moves each package's files over the startup path and swaps
        /// its local manifest.
        /// </summary>
        public void InstallFiles(string fromDirectory)
        {
            bool Error = false;
            List<LocalManifest> localManifests = GetLocalManifests();
            Dictionary<string, LocalManifest> nameLocalManifests = GetNameLocalManifestDictionary(localManifests);
            string[] files = System.IO.Directory.GetFiles(fromDirectory);
            foreach (string filePath in files)
            {
                if (Path.GetExtension(filePath) == ".xml")
                {
                    LocalManifest localManifest = new LocalManifest();
                    localManifest.LoadFromXML2(filePath);
                    string pureName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                    try
                    {
                        // Each package is unpacked into a folder named after its manifest, such as
                        // "X.xml" with "X.zip" into "X".
                        if (!UnZipFilesFromArchive(fromDirectory + "//" + pureName + ".zip", fromDirectory + "//" + pureName))
                            throw new IOException();
                    }
                    catch (Exception)
                    {
                        // A failed package is removed from the downloading directory, not from
                        // fromDirectory. The loop keeps unpacking the remaining packages so that
                        // every failure is recorded before the throw below.
                        File.Delete(UpdateConsts.PathToDownloadingDirectory + "//" + System.IO.Path.GetFileName(filePath));
                        File.Delete(UpdateConsts.PathToDownloadingDirectory + "//" + System.IO.Path.GetFileNameWithoutExtension(filePath) + ".zip");
                        Error = true;
                        continue;
                    }
                    if (localManifest.Name == UpdateConsts.UpdaterManifestName)
                    {
                        // The path of the running executable is captured before its files are
                        // replaced, so the updater can be restarted from it.
                        String processName = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                        ReplaceFiles(fromDirectory + "//" + pureName, Application.StartupPath);
                        
                        LocalManifest updaterLocalManifest;
                        if (localManifest.Name != null && nameLocalManifests.TryGetValue(localManifest.Name, out updaterLocalManifest))
                        {
                            // The old local manifest is deleted by its own FileName, because the
                            // new one is saved under the package name, which can differ.
                            File.Delete(UpdateConsts.PathToComponentsDirectory + "//" + updaterLocalManifest.FileName);
                        }

                        DeleteFile(filePath);
                        DeleteFile(UpdateConsts.PathToDownloadingDirectory + "//" + System.IO.Path.GetFileName(filePath));
                        localManifest.SaveToXML2(UpdateConsts.PathToComponentsDirectory + "//" + pureName + ".xml");
                        MessageBox.Show("Обновилась система обновления. Система обновления будет перезапущена.");
                        // Restarts the updater with "-UpdaterOn -PostUpdaterUpdate" and then kills
                        // the current process, so nothing after this point in the method runs.
                        System.Diagnostics.Process.Start(processName, "-UpdaterOn -PostUpdaterUpdate");
                        System.Diagnostics.Process.GetCurrentProcess().Kill();
                    }
                }
            }
            // Throwing here means no ordinary component is replaced if any package failed to
            // unpack, although the updater's own package may already have been applied.
            if(Error)
            {
                throw new Exception();
            }
            foreach (string filePath in files)
            {
                if (Path.GetExtension(filePath) == ".xml")
                {
                    LocalManifest localManifest = new LocalManifest();
                    localManifest.LoadFromXML2(filePath);
                    string pureName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                    // The unpacked folder from the first pass is moved file by file over
                    // Application.StartupPath.
                    ReplaceFiles(fromDirectory + "//" + pureName, Application.StartupPath);
                    
                    LocalManifest currentLocalManifest;
                    if (localManifest.Name != null && nameLocalManifests.TryGetValue(localManifest.Name, out currentLocalManifest))
                    {
                        File.Delete(UpdateConsts.PathToComponentsDirectory + "//" + currentLocalManifest.FileName);
                    }
                    
                    localManifest.SaveToXML2(UpdateConsts.PathToComponentsDirectory + "//" + pureName + ".xml");
                }
            }
        }

        /// <summary>
        /// Unpacks every package first and stops at the first failure. It then closes all running
        /// instances of applicationProcessName and starts one setup executable from each package,
        /// without waiting for any of them.
        /// </summary>
        public void InstallInstaller(string fromDirectory, string applicationProcessName, UpdateInfoDelegate infoDelegate)
        {
            if (infoDelegate != null)
                form.Invoke(infoDelegate, "Подготовка обновления...");
            
            bool Error = false;
            List<LocalManifest> localManifests = GetLocalManifests();
            Dictionary<string, LocalManifest> nameLocalManifests = GetNameLocalManifestDictionary(localManifests);
            string[] files = System.IO.Directory.GetFiles(fromDirectory);

            foreach (string filePath in files)
            {
                if (Path.GetExtension(filePath) == ".xml")
                {
                    LocalManifest localManifest = new LocalManifest();
                    localManifest.LoadFromXML2(filePath);
                    string pureName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                    if (!UnZipFilesFromArchive(fromDirectory + "//" + pureName + ".zip", fromDirectory + "//" + pureName))
                    {
                        File.Delete(UpdateConsts.PathToDownloadingDirectory + "//" + System.IO.Path.GetFileName(filePath));
                        File.Delete(UpdateConsts.PathToDownloadingDirectory + "//" + System.IO.Path.GetFileNameWithoutExtension(filePath) + ".zip");
                        Error = true;
                        break;
                    }
                }
            }
            if (Error)
            {
                throw new Exception();
            }

            if (infoDelegate != null)
                form.Invoke(infoDelegate, "Автозакрытие обновляемой программы..." + Environment.NewLine + "При необходимости, пожалуйста, закройте обновляемую программу самостоятельно!");
                        
            // Every process with the given name is asked to close in turn. If one will not close,
            // the method throws before any installer is started.
            Process[] processes = System.Diagnostics.Process.GetProcessesByName(applicationProcessName);
            if (processes.Length > 0)
            {
                foreach (Process process in processes)
                {
                    // Allows 20 timed-out waits of 10 seconds each, so one process can delay the
                    // update by about 200 seconds. CloseMainWindow is sent again before every
                    // wait.
                    int counter = 20;
                    while (!process.HasExited && counter > 0)
                    {
                        process.CloseMainWindow();
                        if (!process.WaitForExit(10000))
                            counter--;
                    }
                    if (counter == 0)
                        throw new Exception(UpdateConsts.ErrorMessageCantClose);
                }
            }
            if (infoDelegate != null)
                form.Invoke(infoDelegate, "Запуск инсталлятора...");
            
            foreach (string filePath in files)
            {
                if (Path.GetExtension(filePath) == ".xml")
                {
                    LocalManifest localManifest = new LocalManifest();
                    localManifest.LoadFromXML2(filePath);
                    string pureName = System.IO.Path.GetFileNameWithoutExtension(filePath);
                    // Only the top level of the unpacked folder is searched, so a setup file
                    // inside a subfolder is not found.
                    string[] ZipFiles = System.IO.Directory.GetFiles(fromDirectory + "//" + pureName);

                    //Запуск инсталлятора
                    foreach (string fPath in ZipFiles)
                    {
                        if (IsInstaller(fPath))
                        {
                            // Only the first matching executable per package is run. With several
                            // packages, several installers can be started one after another.
                            RunInstaller(fPath);
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Resets the attributes so that read-only files can be deleted. SetAttributes throws if
        /// the file does not exist.
        /// </summary>
        public void DeleteFile(string filePath)
        {
            File.SetAttributes(filePath, FileAttributes.Archive);
            System.IO.File.Delete(filePath);
        }

        //Удаляет все файлы из директорий
        public void RemoveAllFiles()
        {
            // Empties the checking, downloading and installing directories. The directories
            // themselves are kept.
            RemoveAllFiles(UpdateConsts.PathToCheckingDirectory);
            RemoveAllFiles(UpdateConsts.PathToDownloadingDirectory);
            RemoveAllFiles(UpdateConsts.PathToInstallingDirectory);
        }

        /// <summary>
        /// Creates each of the four working directories that does not exist yet.
        /// </summary>
        public void CheckDirectoriesAndCreateIfNeed()
        {
            if (!System.IO.Directory.Exists(UpdateConsts.PathToDownloadsDirectory))
            {
                System.IO.Directory.CreateDirectory(UpdateConsts.PathToDownloadsDirectory);
            }
            if (!System.IO.Directory.Exists(UpdateConsts.PathToCheckingDirectory))
            {
                System.IO.Directory.CreateDirectory(UpdateConsts.PathToCheckingDirectory);
            }
            if (!System.IO.Directory.Exists(UpdateConsts.PathToDownloadingDirectory))
            {
                System.IO.Directory.CreateDirectory(UpdateConsts.PathToDownloadingDirectory);
            }
            if (!System.IO.Directory.Exists(UpdateConsts.PathToInstallingDirectory))
            {
                System.IO.Directory.CreateDirectory(UpdateConsts.PathToInstallingDirectory);
            }
        }

        //Рекурсивно удаляет файлы из директорий, если директории становятся пустыми, то удаляет директории
        public void RemoveAllFiles(string directoryPath)
        {
            // A missing directory is not an error. The root directory itself is never deleted,
            // only its contents.
            if (!Directory.Exists(directoryPath))
                return;
            string[] files = System.IO.Directory.GetFiles(directoryPath);
            foreach (string filePath in files)
            {
                // Errors on individual files are swallowed, so a locked file stays behind while
                // the rest are deleted.
                try
                {
                    File.SetAttributes(filePath, FileAttributes.Archive);
                    File.Delete(filePath);
                }
                catch (Exception)
                {
                }
            }

            string[] directories = System.IO.Directory.GetDirectories(directoryPath);
            foreach (string pureDirectoryPath in directories)
            {
                try
                {
                    RemoveAllFiles(pureDirectoryPath);
                    // Directory.Delete is non-recursive, so a subdirectory that still holds an
                    // undeletable file throws. That exception is swallowed and the subdirectory
                    // stays.
                    Directory.Delete(pureDirectoryPath);
                }
                catch (Exception)
                {
                }
            }
        }

        //Рекурсивно удаляет tmp файлы из записанной в параметре директории
        public void RemoveTmpFiles()
        {
            // Starting from the startup path covers the whole installed application tree.
            RemoveTmpFiles(Application.StartupPath);
        }
        public void RemoveTmpFiles(string directoryPath)
        {
            // The .tmp extension check ignores case. A failed delete is skipped quietly, but
            // GetFiles or GetDirectories throwing on an unreadable folder ends the whole walk.
            string[] files = System.IO.Directory.GetFiles(directoryPath);
            foreach (string pureFilePath in files)
            {
                FileInfo fileInfo = new FileInfo(pureFilePath);
                string fileName = fileInfo.Name;
                try
                {
                    if (Path.GetExtension(fileName).ToUpper() == ".TMP")
                    {
                       File.Delete(pureFilePath);
                    }
                }
                catch (Exception)
                {
                }
            }
            string[] directories = System.IO.Directory.GetDirectories(directoryPath);
            foreach (string pureDirectoryPath in directories)
            {
                RemoveTmpFiles(pureDirectoryPath);
            }
        }
        #endregion

        #region Загрузка элементов обновления из локального файла

        /// <summary>
        /// Returns false only when the file is missing; malformed XML throws. Reading stops at the
        /// closing "Updater" tag or at the end of the file. XmlResolver is set to null so that
        /// external resources are not fetched.
        /// </summary>
        public bool LoadFromXML(string FileName)
        {
            bool result = true;
            if (!File.Exists(FileName))
                return false;
            XmlTextReader xmlFile = null;
            try
            {
                xmlFile = new XmlTextReader(FileName);
                xmlFile.XmlResolver = null;
                xmlFile.WhitespaceHandling = WhitespaceHandling.None;
                while (xmlFile.Read() && (xmlFile.NodeType != XmlNodeType.EndElement || xmlFile.Name != "Updater"))
                {
                    switch (xmlFile.Name)
                    {
                        case "ApplicationName":
                            ApplicationName = xmlFile.ReadString();
                            break;
                        case "ApplicationProcessName":
                            ApplicationProcessName = xmlFile.ReadString();
                            break;
                        case "ApplicationFilePath":
                            ApplicationFilePath = xmlFile.ReadString();
                            break;
                        case "ProxyFilePath":
                            // Environment variables in the path are expanded; for example,
                            // "%APPDATA%\proxy.xml" becomes a full path.
                            ProxyFilePath = Environment.ExpandEnvironmentVariables(xmlFile.ReadString());
                            break;
                        case "InstallerRunArguments":
                            InstallerRunArguments = xmlFile.ReadString();
                            break;
                    }
                }
            }
            finally
            {
                if (xmlFile != null)
                    xmlFile.Close();
            }
            return result;
        }
        #endregion

        /// <summary>
        /// For each local manifest, it tries that manifest's connections in order, and the first
        /// success is saved as &lt;Name&gt;.xml in the checking directory. It returns true only if
        /// every manifest got one. With three manifests where all of one manifest's URLs fail,
        /// successes is 2 and the result is false, but the other two files stay downloaded.
        /// </summary>
        public bool DownloadGlobalManifestsToChecking()
        {
            List<LocalManifest> localManifests = GetLocalManifests();
            // Returns null when the components directory holds no manifest; this method then
            // reports failure.
            if (localManifests == null)
                return false;

            int successes = 0;
            
            foreach (LocalManifest localManifest in localManifests)
            {
                foreach (ConnectionInfo connectionInfo in localManifest.ConnectionInfosToGlobalManifest)
                {
                    try
                    {
                        DownloadFileHttp(connectionInfo.URL, (UpdateConsts.PathToCheckingDirectory + "//" + localManifest.Name + ".xml"), 0,
                            null, null, connectionInfo.Login, connectionInfo.Password, UpdateConsts.CheckingRequestTimeout);
                        successes++;
                        break;
                    }
                    catch (Exception)
                    {

                    }
                }
            }
            if (successes != localManifests.Count)
                return false;
            return true;
        }

        /// <summary>
        /// Returns null rather than an empty list, so callers must check for null before counting
        /// or iterating.
        /// </summary>
        public List<LocalManifest> GetLocalManifests()
        {
            List<LocalManifest> localManifests = GetLocalManifests(UpdateConsts.PathToComponentsDirectory);
            if(localManifests == null || localManifests.Count == 0)
            {
                return null;
            }
            return localManifests;
        }

        /// <summary>
        /// The .xml extension match is case-sensitive. The manifests are added in the order that
        /// Directory.GetFiles returns them.
        /// </summary>
        public List<LocalManifest> GetLocalManifests(string path)
        {
            List<LocalManifest> localManifests = new List<LocalManifest>();
            string[] files = System.IO.Directory.GetFiles(path);
            foreach (string filePath in files)
            {
                if (Path.GetExtension(filePath) != ".xml")
                    continue;
                LocalManifest manifest = new LocalManifest();
                manifest.LoadFromXML2(filePath);
                localManifests.Add(manifest);
            }
            if (localManifests.Count == 0)
            {
                return null;
            }
            return localManifests;
        }

        public List<GlobalManifest> GetGlobalManifests(string path)
        {
            List<GlobalManifest> globalManifests = new List<GlobalManifest>();
            string[] files = System.IO.Directory.GetFiles(path);
            foreach (string filePath in files)
            {
                if (Path.GetExtension(filePath) != ".xml")
                    continue;
                GlobalManifest manifest = new GlobalManifest();
                manifest.LoadFromXML2(filePath);
                globalManifests.Add(manifest);
            }
            if (globalManifests.Count == 0)
            {
                return null;
            }
            return globalManifests;
        }

        /// <summary>
        /// Dictionary.Add throws on a duplicate Name and on a null Name, so the local manifests
        /// must have unique, non-null names.
        /// </summary>
        private Dictionary<string, LocalManifest> GetNameLocalManifestDictionary(List<LocalManifest> localManifests)
        {
            if (localManifests == null)
                return null;
            if (localManifests.Count == 0)
                return null;
            Dictionary<string, LocalManifest> nameDictionary = new Dictionary<string, LocalManifest>();
            foreach (LocalManifest localManifest in localManifests)
            {
                nameDictionary.Add(localManifest.Name, localManifest);
            }
            return nameDictionary;
        }

        /// <summary>
        /// Uses the same keying as the local version, with the same rule that names must be unique
        /// and non-null.
        /// </summary>
        private Dictionary<string, GlobalManifest> GetNameGlobalManifestDictionary(List<GlobalManifest> globalManifests)
        {
            if (globalManifests == null)
                return null;
            if (globalManifests.Count == 0)
                return null;
            Dictionary<string, GlobalManifest> nameDictionary = new Dictionary<string, GlobalManifest>();
            foreach (GlobalManifest globalManifest in globalManifests)
            {
                nameDictionary.Add(globalManifest.Name, globalManifest);
            }
            return nameDictionary;
        }

        //Получает только те манифесты, для которых необходимо обновление
        public List<GlobalManifest> GetNewVersionGlobalManifests()
        {
            // A global manifest is kept only when a local manifest with the same Name exists and
            // has a lower Version. For example, local 3 and global 4 is kept, while 4 and 4 is
            // not. A global manifest with no local counterpart is skipped. Both directories must
            // hold at least one manifest, because the helpers return null when there are none.
            List<GlobalManifest> newVersionGlobalManifests = new List<GlobalManifest>();
            List<LocalManifest> localManifests = GetLocalManifests();
            Dictionary<string, LocalManifest> nameLocalManifests = GetNameLocalManifestDictionary(localManifests);
            List<GlobalManifest> globalManifests = GetGlobalManifests(UpdateConsts.PathToCheckingDirectory);

            LocalManifest local;
            foreach (GlobalManifest globalManifest in globalManifests)
            {
                if ((nameLocalManifests.TryGetValue(globalManifest.Name, out local)) && (local.Version < globalManifest.Version))
                {
                    newVersionGlobalManifests.Add(globalManifest);
                }
            }
            return newVersionGlobalManifests;
        }

        public void SaveGlobalManifests(List<GlobalManifest> globalManifests, string pathToDirectory)
        {
            // This overload always overwrites existing files.
            SaveGlobalManifests(globalManifests, pathToDirectory, true);
        }

        public void SaveGlobalManifests(List<GlobalManifest> globalManifests, string pathToDirectory, bool rewrite)
        {
            foreach (GlobalManifest globalManifest in globalManifests)
            {
                // Each manifest is saved as <Name>.xml. When rewrite is false, a manifest whose
                // file already exists is left untouched.
                if(!System.IO.File.Exists(pathToDirectory + "//" + globalManifest.Name + ".xml") || rewrite)
                {
                    globalManifest.SaveToXML2(pathToDirectory + "//" + globalManifest.Name + ".xml");
                }
            }
        }

        /// <summary>
        /// Returns false when the archive is missing or when reading or extraction throws. Existing
        /// files are overwritten silently, and files extracted before a failure stay on disk.
        /// </summary>
        public bool UnZipFilesFromArchive(string pathToArchive, string pathToExtractDirectory)
        {
            if (!File.Exists(pathToArchive))
                return false;
            bool result = true;
            ZipFile zipFile = null;
            try
            {
                zipFile = ZipFile.Read(pathToArchive);
                zipFile.ExtractAll(pathToExtractDirectory, ExtractExistingFileAction.OverwriteSilently);
                zipFile.Dispose();
            }
            catch (Exception)
            {
                if (zipFile != null)
                    zipFile.Dispose();
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Returns whether the current Windows token is in the Administrators role, and false if
        /// the check throws. Under UAC, an administrator running without elevation also gets false.
        /// </summary>
        public bool IsUserAdministrator()
        {
            bool isAdmin;
            try
            {
                WindowsIdentity user = WindowsIdentity.GetCurrent();
                WindowsPrincipal principal = new WindowsPrincipal(user);
                isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
            }
            catch (UnauthorizedAccessException)
            {
                isAdmin = false;
            }
            catch (Exception)
            {
                isAdmin = false;
            }
            return isAdmin;
        }

        public void SetUserIsAdmin()
        {
            this.UserIsAdmin = IsUserAdministrator();
        }

        /// <summary>
        /// Signature of the next-step callback that DownloadFileHttp invokes after a complete
        /// download.
        /// </summary>
        public delegate void SimpleDelegate();
        /// <summary>
        /// Signature of the status callback that InstallInstaller invokes with a message text.
        /// </summary>
        public delegate void UpdateInfoDelegate(string text);
        /// <summary>
        /// Receives the bytes on disk so far and the expected total size, both counted from the
        /// start of the file even when the download resumes.
        /// </summary>
        public delegate void UpdateProgressDelegate(long BytesRead, long TotalBytes);
    }
}
