/*
 * Shared fixtures for the updater tests. A static constructor finds the stubs folder and starts
 * the update server on a free port before any test uses it, and cleanup stops the server and
 * removes Components. Helpers build and publish manifests and zips and compile a tracing
 * setup.exe. ChildUpdater runs a copied Updater.exe under mono with its own folders and captures
 * its output. RunningWindow runs each MainForm on one shared STA thread and hands windows to it
 * one at a time.
 */
using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Ionic.Zip;
using Microsoft.CSharp;
using Update.Classes;
using Xunit;

namespace Updater.Tests
{
    // The update server (stubs/update-server on 127.0.0.1), the manifests and zips the tests put on it,
    // the window run as Program runs it, and the updater run as a child process.
    internal static class TestEnvironment
    {
        public static readonly string Temp = Path.GetTempPath();
        /// <summary>
        /// With a temp path such as /tmp/, this is /tmp/server; the server's run folder is the
        /// sibling /tmp/server.run.
        /// </summary>
        public static readonly string ServerRoot = Directory.CreateDirectory(Path.Combine(Temp, "server")).FullName;
        /// <summary>
        /// The port is chosen once per test run, and every Url and the server start use it.
        /// </summary>
        public static readonly int Port = FreePort();
        /// <summary>
        /// MainForm in the window tests reads installed manifests from here, beside the test host,
        /// so all window tests share this folder.
        /// </summary>
        public static readonly string ComponentsDirectory = Application.StartupPath + "//Components";

        static TestEnvironment()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Climbs from the test binaries toward the filesystem root until a folder containing
            // stubs is found.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                // BaseDirectory ends with a slash, and GetDirectoryName would only strip it, so
                // trimming first makes each pass climb one folder.
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            // The start script gets the server root and port and is waited for, so later requests
            // assume the server is up once it returns.
            Run("sh", Path.Combine(root, "stubs/update-server/start") + " " + ServerRoot + " " + Port).WaitForExit();
            // Cleanup is hooked to both unload and exit so the server is stopped however the run
            // ends.
            AppDomain.CurrentDomain.DomainUnload += (s, e) => CleanUp();
            AppDomain.CurrentDomain.ProcessExit += (s, e) => CleanUp();
        }

        static void CleanUp()
        {
            if (Directory.Exists(ComponentsDirectory))
            {
                Directory.Delete(ComponentsDirectory, true);
            }
            // The pid file lives in the server.run sibling folder beside ServerRoot.
            string pid = ServerRoot + ".run/nginx.pid";
            if (File.Exists(pid))
            {
                Run("kill", File.ReadAllText(pid).Trim()).WaitForExit();
            }
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick an unused port. It is released again before being
            // returned, so it is only likely to stay free.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string Url(string fileName)
        {
            return "http://127.0.0.1:" + Port + "/" + fileName;
        }

        public static string AccessLog()
        {
            return File.ReadAllText(ServerRoot + ".run/access.log");
        }

        public static GlobalManifest Manifest(string name, string version, string manifestUrl)
        {
            GlobalManifest manifest = new GlobalManifest();
            manifest.Name = name;
            manifest.DescName = name + " компонент";
            manifest.Description = "Описание " + name;
            manifest.Version = new Version(version);
            // Login "NULL" marks a connection with no credentials, as used throughout these tests.
            manifest.ConnectionInfosToGlobalManifest.Add(new ConnectionInfo { URL = manifestUrl, Login = "NULL", Password = "" });
            // The zip URL always points at this server, whatever manifest URL is given.
            manifest.ConnectionInfosToFile.Add(new ConnectionInfo { URL = Url(name + ".zip"), Login = "NULL", Password = "" });
            return manifest;
        }

        // The component as installed (Components/NAME.xml beside the exe) and, on the server, its
        // global manifest with the given version and its zip.
        public static GlobalManifest Publish(string componentsDirectory, string name, string installed, string served, byte[] zip)
        {
            // Every file already in the folder is deleted, so the component published here is the
            // only one installed.
            Directory.CreateDirectory(componentsDirectory);
            foreach (string file in Directory.GetFiles(componentsDirectory))
            {
                File.Delete(file);
            }
            Manifest(name, installed, Url(name + ".xml")).SaveToXML2(componentsDirectory + "//" + name + ".xml");
            GlobalManifest global = Manifest(name, served, Url(name + ".xml"));
            // The served manifest carries the served version, which the updater compares with the
            // installed one.
            global.SaveToXML2(ServerRoot + "//" + name + ".xml");
            File.WriteAllBytes(ServerRoot + "//" + name + ".zip", zip);
            return global;
        }

        public static byte[] RandomBytes(int count)
        {
            byte[] bytes = new byte[count];
            // The generator is seeded with the count, so equal sizes give equal bytes across runs
            // and different sizes give different data.
            new Random(count).NextBytes(bytes);
            return bytes;
        }

        // A zip whose setup.exe writes the arguments it was started with to the trace file.
        public static byte[] SetupZip(string tracePath)
        {
            string exe = Path.Combine(Temp, Guid.NewGuid() + ".exe");
            CompilerParameters parameters = new CompilerParameters();
            parameters.GenerateExecutable = true;
            parameters.OutputAssembly = exe;
            // The trace path is pasted into a verbatim string literal, so it must not contain a
            // double quote.
            string source = "class Setup { static void Main(string[] args) { System.IO.File.WriteAllText(@\"" + tracePath
                + "\", string.Join(\" \", args)); } }";
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters, source);
            // A compile failure would otherwise surface later as a missing setup.exe, so it fails
            // here.
            Assert.False(results.Errors.HasErrors);
            MemoryStream stream = new MemoryStream();
            using (ZipFile zip = new ZipFile())
            {
                zip.AddEntry("setup.exe", File.ReadAllBytes(exe));
                // An extra entry means the package holds more than just setup.exe.
                zip.AddEntry("readme.txt", "Обновление");
                zip.Save(stream);
            }
            // The ZipFile is disposed by now and has already written the whole archive into the
            // stream.
            return stream.ToArray();
        }

        public static string UpdaterXml(string proxyFilePath)
        {
            // NoSuchApp matches no running process, and the installer arguments here are what the
            // install test expects setup.exe to receive.
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><Updater><ApplicationName>Тест</ApplicationName>"
                + "<ApplicationProcessName>NoSuchApp</ApplicationProcessName><ApplicationFilePath>App.exe</ApplicationFilePath>"
                + "<ProxyFilePath>" + proxyFilePath + "</ProxyFilePath><InstallerRunArguments>/S /D=test</InstallerRunArguments></Updater>";
        }

        public static Process Run(string fileName, string arguments, bool readOutput = false)
        {
            ProcessStartInfo info = new ProcessStartInfo(fileName, arguments);
            info.UseShellExecute = false;
            // Output is redirected only when asked, since a redirected stream that is never read
            // can fill and stall the child.
            info.RedirectStandardOutput = readOutput;
            return Process.Start(info);
        }

        public static bool WaitFor(Func<bool> condition, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            // The condition is checked before the deadline, so it always runs at least once, and a
            // success in the last poll still counts.
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                // Polls every 100 ms; for example, a 30-second wait makes at most about 300
                // checks.
                Thread.Sleep(100);
            }
            return true;
        }
    }

    // Updater.exe copied into a folder of its own, with its own Components/, updater.xml and temp folder.
    internal sealed class ChildUpdater
    {
        /// <summary>
        /// A fresh GUID-named folder per instance keeps parallel or repeated runs apart.
        /// </summary>
        public readonly string Folder = Directory.CreateDirectory(Path.Combine(TestEnvironment.Temp, Guid.NewGuid().ToString())).FullName;
        public readonly string Components;
        public readonly string TempFolder;
        public string Output = "";

        public ChildUpdater()
        {
            Components = Directory.CreateDirectory(Folder + "//Components").FullName;
            TempFolder = Directory.CreateDirectory(Path.Combine(Folder, "tmp")).FullName;
            // Only these three files are copied, so the child runs without the test assemblies
            // beside it.
            foreach (string file in new[] { "Updater.exe", "Updater.exe.config", "DotNetZip.dll" })
            {
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(Folder, file));
            }
            // The child always gets the default updater.xml with no proxy file.
            File.WriteAllText(Path.Combine(Folder, "updater.xml"), TestEnvironment.UpdaterXml(""));
        }

        public string Downloading
        {
            // The child runs with TMPDIR set to TempFolder, so its downloads land under this path;
            // the getter creates the folder on each use.
            get { return Directory.CreateDirectory(TempFolder + "/VelvaLorDownloads/Downloading").FullName; }
        }

        // Runs mono Updater.exe with the flags; true when it ended by itself within the time given.
        public bool Run(string flags, int seconds)
        {
            ProcessStartInfo info = new ProcessStartInfo("mono", "Updater.exe " + flags);
            info.UseShellExecute = false;
            info.WorkingDirectory = Folder;
            // Mono takes the temp path from TMPDIR, which keeps the child's downloads inside this
            // instance's folder.
            info.EnvironmentVariables["TMPDIR"] = TempFolder;
            info.RedirectStandardOutput = true;
            info.RedirectStandardError = true;
            using (Process process = Process.Start(info))
            {
                // Output and error lines arrive on different threads, so the shared string is
                // appended under a lock.
                process.OutputDataReceived += (s, e) => { lock (this) Output += e.Data + "\n"; };
                process.ErrorDataReceived += (s, e) => { lock (this) Output += e.Data + "\n"; };
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (process.WaitForExit(seconds * 1000))
                {
                    // The second wait with no timeout lets the asynchronous readers deliver their
                    // last lines before Output is read.
                    process.WaitForExit();
                    return true;
                }
                // A child still running after the time given is killed and reported as false.
                process.Kill();
                return false;
            }
        }
    }

    // The window as Program starts it: MainForm(args) run by Application.Run on an STA thread, the
    // working folder holding updater.xml. Mono posts the completion of every BackgroundWorker to the
    // first thread that ran a message loop, so all windows take turns on one such thread.
    internal sealed class RunningWindow : IDisposable
    {
        /// <summary>
        /// Signals the UI thread that next holds a window waiting to be created.
        /// </summary>
        static readonly AutoResetEvent start = new AutoResetEvent(false);
        /// <summary>
        /// Hand-off slot read by RunWindows. Only one window is set up at a time, which the window
        /// collection keeps true by running these tests one after another.
        /// </summary>
        static RunningWindow next;
        /// <summary>
        /// Created once and reused by every window, for the completion reason given above.
        /// </summary>
        static Thread uiThread;

        public MainForm Form;
        public readonly ManualResetEvent Ended = new ManualResetEvent(false);
        readonly ManualResetEvent loaded = new ManualResetEvent(false);

        public RunningWindow(string updaterXml)
        {
            string folder = Directory.CreateDirectory(Path.Combine(TestEnvironment.Temp, "window")).FullName;
            File.WriteAllText(Path.Combine(folder, "updater.xml"), updaterXml);
            // MainForm reads updater.xml from the current directory, so it is set before the
            // window is created.
            Environment.CurrentDirectory = folder;
            if (uiThread == null)
            {
                uiThread = new Thread(RunWindows);
                uiThread.IsBackground = true;
                // Windows Forms needs a single-threaded apartment, the same one Program.Main asks
                // for with STAThread.
                uiThread.SetApartmentState(ApartmentState.STA);
                uiThread.Start();
            }
            next = this;
            start.Set();
            // Returns only after the form's Load event has fired, so tests may touch the window at
            // once.
            Assert.True(loaded.WaitOne(30000));
        }

        static void RunWindows()
        {
            while (true)
            {
                start.WaitOne();
                RunningWindow window = next;
                // No arguments, as when the updater is started plainly.
                window.Form = new MainForm(new string[0]);
                window.Form.Load += (s, e) => window.loaded.Set();
                Application.Run(window.Form);
                // Ended stays set once the loop returns, so both CloseTests and Dispose can see
                // that the window has gone.
                window.Ended.Set();
            }
        }

        public T Read<T>(Func<T> read)
        {
            // Invoke runs the function on the UI thread and waits for its result, since controls
            // may only be read there.
            return (T)Form.Invoke(read);
        }

        public Control Control(string name)
        {
            // The search covers child controls at any depth and returns the first match; a missing
            // name throws.
            return Form.Controls.Find(name, true)[0];
        }

        public string Top
        {
            get { return Read(() => Control("lbTop").Text); }
        }

        // Waits until the check that the window starts with has ended.
        public string WaitForCheck()
        {
            // The check counts as ended when lbTop no longer shows the searching text; it fails
            // after 60 seconds.
            Assert.True(TestEnvironment.WaitFor(() => Top != "Поиск обновления...", 60), "the check did not end: " + Top);
            return Top;
        }

        public void Dispose()
        {
            // Nothing is done if the message loop has already ended, such as after the close
            // button.
            if (!Ended.WaitOne(0))
            {
                // ReallyClose is set before the loop is ended so the form can close.
                Form.ReallyClose = true;
                // ExitThread is posted to the UI thread, and Dispose then waits up to 10 seconds
                // for Ended.
                Form.BeginInvoke(new MethodInvoker(Application.ExitThread));
                Ended.WaitOne(10000);
            }
        }
    }
}
