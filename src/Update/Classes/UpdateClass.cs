/*
 * Holds the updater's fixed settings and reads and writes its XML manifests. UpdateConsts keeps
 * timeout values and builds every working path once, from the program's startup folder or the
 * user's temp folder. LocalManifest and GlobalManifest hold a manifest in memory and convert it to
 * and from XML in two layouts. The older layout is a flat list of Version and address elements,
 * handled by LoadFromXML and SaveToXML. The "2" layout adds names, a description and nested
 * ConnectionInfo blocks, handled by LoadFromXML2 and SaveToXML2. The loaders return false only
 * when the file is missing, and parse errors reach the caller.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Xml;
using System.IO;
using System.Windows.Forms;

namespace Update.Classes
{
    /// <summary>
    /// Static settings shared by the whole process. Static field initializers run in the order they
    /// are written, so each derived path must stay below the path it builds on. If
    /// PathToDownloadingDirectory were moved above PathToDownloadsDirectory, it would read a null
    /// base, and concatenation would turn that into just "//Downloading".
    /// </summary>
    class UpdateConsts
    {
        /// <summary>
        /// These three values are plain public statics, not readonly, so an assignment anywhere
        /// changes them for every later reader in the process.
        /// </summary>
        public static int DefaultRequestTimeout = 90000;
        public static int CheckingRequestTimeout = 45000;
        public static int DownloadRequestTimeout = 90000;

        public static readonly string ErrorMessageCantClose = "Не могу закрыть!";
        public static readonly string URL = @"\\updates.example\EXODUS\ExodusUpdateTest\";
        /// <summary>
        /// Application.StartupPath is the folder of the running executable. This path and the ones
        /// built on it therefore move with the installed program, not with the current directory.
        /// </summary>
        public static readonly string PathToMainUpdateFilesDirectory = Application.StartupPath;
        public static readonly string PathToComponentsDirectory = PathToMainUpdateFilesDirectory + "//Components";


        /// <summary>
        /// Root of all temporary update work. The working folders, downloaded manifests and zip
        /// files below are built from it by concatenation, so changing this one value moves all of
        /// them.
        /// </summary>
        public static readonly string PathToDownloadsDirectory = Path.GetTempPath() + "//VelvaLorDownloads";
        public static readonly string PathToDownloadingDirectory = PathToDownloadsDirectory + "//Downloading";
        public static readonly string PathToInstallingDirectory = PathToDownloadsDirectory + "//Installing";

        /// <summary>
        /// The downloaded manifest copies sit at the root of the downloads folder, next to the zip
        /// files, not in the Downloading or Installing subfolders.
        /// </summary>
        public static readonly string PathToDownloadedAppManifest = PathToDownloadsDirectory + "//ApplicationManifest.xml";
        public static readonly string PathToDownloadedMapManifest = PathToDownloadsDirectory + "//MapManifest.xml";

        public static readonly string PathToMapReadyToUpdateDirectory = PathToDownloadsDirectory + "//MapUnPackedFiles";
        public static readonly string PathToAppReadyToUpdateDirectory = PathToDownloadsDirectory + "//ApplicationUnPackedFiles";
        /// <summary>
        /// Built from the unpacked application folder under temp, not from the startup folder, so
        /// it names a file among the unpacked files rather than the installed one.
        /// </summary>
        public static readonly string PathToReadyToUpdateExodusLauncher = PathToAppReadyToUpdateDirectory + "//ExodusLoader.exe";

        /// <summary>
        /// This path and the download folder below hang off the startup folder, unlike the working
        /// paths above that live under temp.
        /// </summary>
        public static readonly string PathToExodusLauncher = Application.StartupPath + "//ExodusLauncher.exe";
        public static readonly string PathToAppDownloadDirectory = Application.StartupPath + "//Download";
        public static readonly string PathToCheckingDirectory = PathToDownloadsDirectory + "//Checking";


        public static readonly string PathToAppZipFile = PathToDownloadsDirectory + "//ApplicationFiles.zip";
        public static readonly string PathToMapZipFile = PathToDownloadsDirectory + "//MapFiles.zip";


        /// <summary>
        /// Both default manifest addresses repeat the text of URL in full instead of being built
        /// from it, so changing URL alone leaves these two unchanged.
        /// </summary>
        public static readonly string DefaultAppManifestURL =
            @"\\updates.example\EXODUS\ExodusUpdateTest\ApplicationManifest.xml";
        public static readonly string DefaultMapManifestURL =
            @"\\updates.example\EXODUS\ExodusUpdateTest\MapManifest.xml";
        public static readonly string UpdaterManifestName = "UPDATER";
        public static readonly string UpdaterXml = "updater.xml";
    }


    /// <summary>
    /// One server address with its login. Only URL, Login and Password are written to and read from
    /// the manifest XML; InstallPath is not part of that format.
    /// </summary>
    public class ConnectionInfo
    {
        public string URL;
        public string Login;
        public string Password;
        public string InstallPath;
    }

    public class LocalManifest
    {
        public String Name;
        public String DescName;
        public String Description;

        /// <summary>
        /// Computed once per instance, when the object is constructed, from the startup folder
        /// followed by "//".
        /// </summary>
        public String appPath = Application.StartupPath + "//";

        /// <summary>
        /// Filled and written only by the "2" layout methods; LoadFromXML and SaveToXML never touch
        /// it.
        /// </summary>
        public List<ConnectionInfo> ConnectionInfosToGlobalManifest =
            new List<ConnectionInfo>();

        /// <summary>
        /// Used only by the older flat layout, where each address is a URLToGlobalManifest element.
        /// </summary>
        public List<String> URLsToGlobalManifest = new List<String>();

        public Version Version = new Version("0.0.0.0");
        /// <summary>
        /// Holds only the file name without its folder. LoadFromXML2 sets it, while LoadFromXML
        /// leaves it as it was, so it stays "" until a "2" layout load has run.
        /// </summary>
        public String FileName = "";

        /// <summary>
        /// Resets only Version and the flat address list. Name, the descriptions,
        /// ConnectionInfosToGlobalManifest and FileName keep their current values.
        /// </summary>
        public void SetDefault()
        {
            Version = new Version("1.0.0.0");
            URLsToGlobalManifest = new List<String>();
        }
        
        /// <summary>
        /// Writes the "2" layout that LoadFromXML2 reads. The file is overwritten, and an exception
        /// raised while writing reaches the caller.
        /// </summary>
        public void SaveToXML2(String path)
        {
            // Starts as null so that finally closes the writer only if the constructor managed to
            // open the file.
            XmlTextWriter textWriter = null;
            try
            {

                // Encoding.Unicode makes the file UTF-16; the loaders open it through
                // XmlTextReader, which works out the encoding from the file itself.
                textWriter = new XmlTextWriter(path, Encoding.Unicode);

                textWriter.Formatting = Formatting.Indented;
                textWriter.WriteStartDocument();

                textWriter.WriteStartElement("Manifest");

                textWriter.WriteElementString("Name", this.Name);
                textWriter.WriteElementString("DescName", this.DescName);
                // Version.ToString writes only as many parts as the version was built with, so
                // "1.2" is written as "1.2" and parses back to an equal Version.
                textWriter.WriteElementString("Version", this.Version.ToString());
                textWriter.WriteElementString("Description", this.Description);

                // With an empty list, WriteEndElement closes this element as a self-closing tag.
                // That is the case LoadFromXML2 handles with its IsEmptyElement check.
                textWriter.WriteStartElement("ConnectionInfosToGlobalManifest");
                foreach (ConnectionInfo connectionInfo in ConnectionInfosToGlobalManifest)
                {
                    textWriter.WriteStartElement("ConnectionInfo");
                    textWriter.WriteElementString("URL", connectionInfo.URL);
                    textWriter.WriteElementString("Login", connectionInfo.Login);
                    textWriter.WriteElementString("Password", connectionInfo.Password);
                    textWriter.WriteEndElement();
                }
                textWriter.WriteEndElement();

                textWriter.WriteEndElement();
                textWriter.WriteEndDocument();
            }
            catch (Exception)
            {
                // A bare rethrow keeps the original stack trace; finally still closes the writer
                // before the exception leaves the method.
                throw;
            }
            finally
            {
                // если переменная textWriter определена
                if (textWriter != null)
                    textWriter.Close();
            }
        }

        /// <summary>
        /// Writes the flat layout that LoadFromXML reads: one Version element, then one
        /// URLToGlobalManifest element per address. Exceptions are swallowed, so a failed write
        /// leaves no sign except the file's contents.
        /// </summary>
        void SaveToXML(String path, Version version, List<String> URLsToGlobalManifest)
        {
            XmlTextWriter textWriter = null;
            try
            {
                textWriter = new XmlTextWriter(path, Encoding.Unicode);

                textWriter.Formatting = Formatting.Indented;
                textWriter.WriteStartDocument();

                textWriter.WriteStartElement("Manifest");
                textWriter.WriteElementString("Version", version.ToString());

                // The parameter has the same name as the field and hides it, so the list passed in
                // is written, not this object's own list.
                foreach (String url in URLsToGlobalManifest)
                {
                    textWriter.WriteElementString("URLToGlobalManifest", url);
                }

                textWriter.WriteEndElement();
                textWriter.WriteEndDocument();
            }
            catch (Exception)
            {
            }
            finally
            {
                // если переменная textWriter определена
                if (textWriter != null)
                    textWriter.Close();
            }
        }

        /// <summary>
        /// Reads a "2" layout file into this object. It returns false only when the file does not
        /// exist and otherwise returns true. Malformed XML or a bad version string throws out of
        /// the method after finally has run. Elements missing from the file leave their fields as
        /// they were, except the connection list, which is rebuilt whenever its block appears.
        /// </summary>
        public Boolean LoadFromXML2(string FileName)
        {
            Boolean OK = true;

            if (!File.Exists(FileName)) return false;

            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(FileName);
                // With no resolver, the reader does not fetch external resources such as a
                // referenced DTD.
                reader.XmlResolver = null;
                // Skips the whitespace that the indented writer puts between elements, so each
                // Read lands on an element or its text.
                reader.WhitespaceHandling = WhitespaceHandling.None;

                while (reader.Read())
                {
                    // Stops at the closing Manifest tag; anything after it in the file is ignored.
                    if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Manifest") break;
                    // Matching is by element name alone, at any depth. After ReadString the reader
                    // rests on that element's end tag, and the next Read steps past it.
                    switch (reader.Name)
                    {
                        case "Name":
                            this.Name = reader.ReadString();
                            break;
                        case "DescName":
                            this.DescName = reader.ReadString();
                            break;

                        case "Description":
                            this.Description = reader.ReadString();
                            break;

                        case "Version":
                            this.Version = new Version(reader.ReadString());
                            break;

                                case "ConnectionInfosToGlobalManifest":
                                    // Earlier entries are discarded, so the file replaces the list
                                    // rather than adding to it. An empty block has no end tag.
                                    ConnectionInfosToGlobalManifest = new List<ConnectionInfo>();
                                    if (reader.IsEmptyElement) break;
                                    // Each pass takes one entry: this Read lands on a
                                    // ConnectionInfo start tag, and the inner loop reads its
                                    // children up to its end tag. For a block holding one
                                    // ConnectionInfo with URL "a", the second pass meets the
                                    // block's end tag and stops with one entry whose URL is "a".
                                    while (reader.Read())
                                    {
                                        if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "ConnectionInfosToGlobalManifest") break;
                                        // A new object per entry. Any of URL, Login or Password
                                        // missing from the entry stays null.
                                        ConnectionInfo ConnectionInfo= new ConnectionInfo();
                                        while (reader.Read())
                                        {
                                            if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "ConnectionInfo") break;
                                            switch (reader.Name)
                                            {
                                                case "URL":
                                                    ConnectionInfo.URL = reader.ReadString();
                                                    break;
                                                case "Login":
                                                    ConnectionInfo.Login = reader.ReadString();
                                                    break;
                                                case "Password":
                                                    ConnectionInfo.Password = reader.ReadString();
                                                    break;
                                            }
                                        }
                                        // The entry is added even if it had none of the three
                                        // children.
                                        ConnectionInfosToGlobalManifest.Add(ConnectionInfo);
                                    }
                                    break;
                    }
                }
            }
            finally
            {
                if (reader != null) reader.Close();
                // Runs in finally, so FileName is updated even when parsing throws. Only the name
                // part is kept: "C:\x\m.xml" becomes "m.xml".
                this.FileName = Path.GetFileName(FileName);
            }
            // OK is never changed, so every path that reaches this line returns true.
            return OK;
        }
        
        /// <summary>
        /// Reads the flat layout: Version and the URLToGlobalManifest addresses. Name, the
        /// descriptions, the connection list and FileName are left untouched. It returns false only
        /// for a missing file, and parse errors propagate.
        /// </summary>
        public Boolean LoadFromXML(String FileName)
        {
            Boolean OK = true;

            if (!File.Exists(FileName)) return false;

            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(FileName);
                reader.XmlResolver = null;
                reader.WhitespaceHandling = WhitespaceHandling.None;

                while (reader.Read())
                {
                    // This check ignores node type. The start tag enters the inner loop, which
                    // reads through the matching end tag, so that end tag never reaches this
                    // check.
                    if (reader.Name == "Manifest")
                    {
                        // The list is reset when Manifest is entered, so loading into the same
                        // object twice does not repeat the addresses.
                        URLsToGlobalManifest = new List<String>();
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.EndElement 
                                && reader.Name == "Manifest") break;

                            switch (reader.Name)
                            {
                                case "Version":
                                    this.Version = new Version(reader.ReadString());
                                    break;
                                case "URLToGlobalManifest":
                                    // Addresses are appended in file order, and duplicates are
                                    // kept.
                                    this.URLsToGlobalManifest.Add(reader.ReadString());
                                    break;
                            }

                        }
                    }
                }
            }
            finally
            {
                if (reader != null) reader.Close();
            }
            return OK;
        }
    }

    /// <summary>
    /// Adds lists of file addresses to the manifest. Its load and save methods share their
    /// signatures with the base ones and hide them rather than override them. The reference's
    /// declared type therefore picks the version: a GlobalManifest held as LocalManifest loads
    /// through the base method and ignores the file lists.
    /// </summary>
    public class GlobalManifest : LocalManifest
    {

        /// <summary>
        /// Flat-layout list, read from URLToFile elements.
        /// </summary>
        public List<String> URLsToFile = new List<String>();
        /// <summary>
        /// "2" layout list, read from the ConnectionInfosToFile block.
        /// </summary>
        public List<ConnectionInfo> ConnectionInfosToFile = new List<ConnectionInfo>();

        /// <summary>
        /// Writes the flat layout with all URLToFile elements after all URLToGlobalManifest
        /// elements. LoadFromXML matches each element by name, so it does not depend on that order.
        /// Exceptions are swallowed.
        /// </summary>
        void SaveToXML(String path, Version version, List<String> URLsToGlobalManifest, List<String> URLsToFile)
        {
            XmlTextWriter textWriter = null;
            try
            {
                textWriter = new XmlTextWriter(path, Encoding.Unicode);

                textWriter.Formatting = Formatting.Indented;
                textWriter.WriteStartDocument();

                textWriter.WriteStartElement("Manifest");
                textWriter.WriteElementString("Version", version.ToString());

                foreach (String url in URLsToGlobalManifest)
                {
                    textWriter.WriteElementString("URLToGlobalManifest", url);
                }

                foreach (String url in URLsToFile)
                {
                    textWriter.WriteElementString("URLToFile", url);
                }

                textWriter.WriteEndElement();
                textWriter.WriteEndDocument();
            }
            catch (Exception)
            {
            }
            finally
            {
                // если переменная textWriter определена
                if (textWriter != null)
                    textWriter.Close();
            }
        }

        /// <summary>
        /// Same reading as the base LoadFromXML2, plus the ConnectionInfosToFile block. The two
        /// blocks are independent: a block missing from the file leaves its list as it was.
        /// </summary>
        public Boolean LoadFromXML2(string FileName)
        {
            Boolean OK = true;

            if (!File.Exists(FileName)) return false;

            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(FileName);
                reader.XmlResolver = null;
                reader.WhitespaceHandling = WhitespaceHandling.None;

                while (reader.Read())
                {
                    if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "Manifest") break;
                    switch (reader.Name)
                    {
                        case "Name":
                            this.Name = reader.ReadString();
                            break;
                        case "DescName":
                            this.DescName = reader.ReadString();
                            break;

                        case "Description":
                            this.Description = reader.ReadString();
                            break;

                        case "Version":
                            this.Version = new Version(reader.ReadString());
                            break;

                        case "ConnectionInfosToGlobalManifest":
                            ConnectionInfosToGlobalManifest = new List<ConnectionInfo>();
                            // An empty block has no end tag, so reading on would run into the
                            // elements that follow it.
                            if (reader.IsEmptyElement) break;
                            while (reader.Read())
                            {
                                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "ConnectionInfosToGlobalManifest") break;
                                ConnectionInfo ConnectionInfo = new ConnectionInfo();
                                while (reader.Read())
                                {
                                    if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "ConnectionInfo") break;
                                    switch (reader.Name)
                                    {
                                        case "URL":
                                            ConnectionInfo.URL = reader.ReadString();
                                            break;
                                        case "Login":
                                            ConnectionInfo.Login = reader.ReadString();
                                            break;
                                        case "Password":
                                            ConnectionInfo.Password = reader.ReadString();
                                            break;
                                    }
                                }
                                ConnectionInfosToGlobalManifest.Add(ConnectionInfo);
                            }
                            break;

                        // Parsed the same way as the block above. Both blocks use ConnectionInfo
                        // elements, so the enclosing block decides which list an entry goes to.
                        case "ConnectionInfosToFile":
                            ConnectionInfosToFile = new List<ConnectionInfo>();
                            if (reader.IsEmptyElement) break;
                            while (reader.Read())
                            {
                                if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "ConnectionInfosToFile") break;
                                ConnectionInfo ConnectionInfo = new ConnectionInfo();
                                while (reader.Read())
                                {
                                    if (reader.NodeType == XmlNodeType.EndElement && reader.Name == "ConnectionInfo") break;
                                    switch (reader.Name)
                                    {
                                        case "URL":
                                            ConnectionInfo.URL = reader.ReadString();
                                            break;
                                        case "Login":
                                            ConnectionInfo.Login = reader.ReadString();
                                            break;
                                        case "Password":
                                            ConnectionInfo.Password = reader.ReadString();
                                            break;
                                    }
                                }
                                ConnectionInfosToFile.Add(ConnectionInfo);
                            }
                            break;
                    }
                }
            }
            finally
            {
                if (reader != null) reader.Close();
                // Set in finally as in the base class, so it also changes when parsing fails.
                this.FileName = Path.GetFileName(FileName);
            }
            return OK;
        }

        /// <summary>
        /// Flat-layout loader that also collects URLToFile addresses. It returns false only when
        /// the file is missing and leaves FileName unchanged.
        /// </summary>
        public Boolean LoadFromXML(String FileName)
        {
            Boolean OK = true;

            if (!File.Exists(FileName)) return false;

            XmlTextReader reader = null;
            try
            {
                reader = new XmlTextReader(FileName);
                reader.XmlResolver = null;
                reader.WhitespaceHandling = WhitespaceHandling.None;

                while (reader.Read())
                {
                    if (reader.Name == "Manifest")
                    {
                        // Both lists are reset here, so loading twice into the same object does not
                        // append the addresses again.
                        URLsToGlobalManifest = new List<String>();
                        URLsToFile = new List<String>();
                        while (reader.Read())
                        {
                            if (reader.NodeType == XmlNodeType.EndElement
                                && reader.Name == "Manifest") break;

                            switch (reader.Name)
                            {
                                case "Version":
                                    this.Version = new Version(reader.ReadString());
                                    break;
                                case "URLToGlobalManifest":
                                    this.URLsToGlobalManifest.Add(reader.ReadString());
                                    break;
                                // Appended in file order; an element that appears twice is added
                                // twice.
                                case "URLToFile":
                                    this.URLsToFile.Add(reader.ReadString());
                                    break;
                            }

                        }
                    }
                }

            }
            finally
            {
                if (reader != null) reader.Close();
            }
            return OK;
        }

        /// <summary>
        /// Writes the "2" layout, including both connection blocks, so that LoadFromXML2 in this
        /// class can read it back. Write errors are swallowed here, unlike in the base class.
        /// </summary>
        public void SaveToXML2(String path)
        {
            XmlTextWriter textWriter = null;
            try
            {

                textWriter = new XmlTextWriter(path, Encoding.Unicode);

                textWriter.Formatting = Formatting.Indented;
                textWriter.WriteStartDocument();

                textWriter.WriteStartElement("Manifest");

                textWriter.WriteElementString("Name", this.Name);
                textWriter.WriteElementString("DescName", this.DescName);
                textWriter.WriteElementString("Version", this.Version.ToString());
                textWriter.WriteElementString("Description", this.Description);

                textWriter.WriteStartElement("ConnectionInfosToGlobalManifest");
                foreach (ConnectionInfo connectionInfo in ConnectionInfosToGlobalManifest)
                {
                    textWriter.WriteStartElement("ConnectionInfo");
                    textWriter.WriteElementString("URL", connectionInfo.URL);
                    textWriter.WriteElementString("Login", connectionInfo.Login);
                    textWriter.WriteElementString("Password", connectionInfo.Password);
                    textWriter.WriteEndElement();
                }
                textWriter.WriteEndElement();

                // Written after the global manifest block. LoadFromXML2 matches blocks by name, so
                // their order does not matter when reading.
                textWriter.WriteStartElement("ConnectionInfosToFile");
                foreach (ConnectionInfo connectionInfo in ConnectionInfosToFile)
                {
                    textWriter.WriteStartElement("ConnectionInfo");
                    textWriter.WriteElementString("URL", connectionInfo.URL);
                    textWriter.WriteElementString("Login", connectionInfo.Login);
                    textWriter.WriteElementString("Password", connectionInfo.Password);
                    textWriter.WriteEndElement();
                }
                textWriter.WriteEndElement();

                textWriter.WriteEndElement();
                textWriter.WriteEndDocument();
            }
            catch (Exception)
            {
            }
            finally
            {
                // если переменная textWriter определена
                if (textWriter != null)
                    textWriter.Close();
            }
        }


    }
}
