/*
 * Stores proxy settings, turns them into an IWebProxy for outgoing requests, and keeps them in an
 * XML file. SaveProxy and LoadProxy write and read a hand-built document whose root is
 * OurProxySettings. _SaveProxy and _LoadProxy do the same job through XmlSerializer. GetWebProxy
 * picks the system default proxy or an explicit host and port, then attaches either default or
 * explicit credentials. SetWebProxyTo writes that choice into a caller's variable, and leaves it
 * alone when UseProxy is false.
 */
using System;
using System.Text;
using System.IO;
using System.Xml;
using System.Net;
using System.Xml.Serialization;

namespace SyteVan.ExodusControls
{
    public class OurWebProxy
    {
        public bool UseProxy;
        public bool UseDefaultProxySettings;
        public string Host;
        public int Port;
        public bool UseDefaultCredentials;
        public string Login;
        public string Password;

        /// <summary>
        /// These defaults remain on any instance whose file lacks a Port or UseDefaultCredentials
        /// element. XmlSerializer also runs this constructor before filling in fields.
        /// </summary>
        public OurWebProxy()
        {
            Port = 90;
            UseDefaultCredentials = true;
        }

        /// <summary>
        /// The returned flag is the only sign of failure, because every exception is caught. The
        /// writer is closed in the finally block, so the file handle is released even if
        /// serialization throws.
        /// </summary>
        public bool _SaveProxy(string path)
        {
            bool result = true;
            XmlSerializer serializer = null;
            TextWriter textWriter = null;
            try
            {
                serializer = new XmlSerializer(GetType());
                textWriter = new StreamWriter(path);
                serializer.Serialize(textWriter, this);
            }
            catch (Exception ex)
            {
                result = false;
            }
            finally
            {
                if (textWriter != null) textWriter.Close();
            }
            return result;
        }

        /// <summary>
        /// Returns null when UseProxy is false, and also when building the proxy throws. Callers
        /// must treat null as both "no proxy" and "failed".
        /// </summary>
        public IWebProxy GetWebProxy()
        {
            IWebProxy prx = null;
            try
            {
                if (UseProxy)
                {
                    if (UseDefaultProxySettings)
                    {
                        // DefaultWebProxy is a shared static instance. Credentials assigned below
                        // apply to every request that uses the default proxy. If it is null, the
                        // assignment throws and the catch returns null.
                        prx = WebRequest.DefaultWebProxy;
                        if (UseDefaultCredentials == false)
                        {
                            prx.Credentials = new NetworkCredential(Login, Password);
                        }
                    }
                    else
                    {
                        WebProxy localproxy = new WebProxy(Host, Port);
                        if (UseDefaultCredentials == true)
                        {
                            localproxy.UseDefaultCredentials = true;
                        }
                        else
                        {
                            localproxy.Credentials = new NetworkCredential(Login, Password);
                        }

                        prx = localproxy;
                    }
                }
            }
            catch (Exception ex)
            {
                return null;
            }
            return prx;
        }

        /// <summary>
        /// Uses ref so the caller's existing proxy survives when UseProxy is false. In the
        /// default-settings branch it takes the system proxy and ignores Login and Password, unlike
        /// GetWebProxy. In the other branch a failed build overwrites the caller's value with null.
        /// </summary>
        public void SetWebProxyTo(ref IWebProxy webProxy)
        {
            if (UseProxy)
            {
                if (UseDefaultProxySettings)
                {
                    webProxy = HttpWebRequest.GetSystemWebProxy();
                }
                else
                {
                    webProxy = GetWebProxy();
                }
            }
        }

        /// <summary>
        /// Returns null when the file is missing or reading fails. A half-filled object is never
        /// returned. Elements are matched by name wherever they appear, and unknown names are
        /// skipped.
        /// </summary>
        public static OurWebProxy LoadProxy(string fileName)
        {
            if (!File.Exists(fileName))
                return null;

            OurWebProxy prx = new OurWebProxy();
            XmlTextReader xmlTextReader = null;
            try
            {
                xmlTextReader = new XmlTextReader(fileName);
                // With no resolver, the reader does not fetch external entities or DTDs that the
                // file refers to.
                xmlTextReader.XmlResolver = null;
                xmlTextReader.WhitespaceHandling = WhitespaceHandling.None;

                while (xmlTextReader.Read())
                {
                    // Stops at the closing root tag, so content after the settings block is not
                    // read.
                    if ((xmlTextReader.NodeType == XmlNodeType.EndElement) && (xmlTextReader.Name == "OurProxySettings"))
                        break;
                    switch (xmlTextReader.Name)
                    {
                        case "UseProxy":
                            // ReadString returns the element's text. Convert.ToBoolean accepts the
                            // "True"/"False" written by SaveProxy regardless of case, and throws
                            // on other text, which makes the whole load return null.
                            prx.UseProxy = Convert.ToBoolean(xmlTextReader.ReadString());
                            break;
                        case "UseDefaultProxySettings":
                            prx.UseDefaultProxySettings = Convert.ToBoolean(xmlTextReader.ReadString());
                            break;
                        case "UseDefaultCredentials":
                            prx.UseDefaultCredentials = Convert.ToBoolean(xmlTextReader.ReadString());
                            break;
                        case "Host":
                            prx.Host = xmlTextReader.ReadString();
                            break;
                        case "Port":
                            prx.Port = Convert.ToInt32(xmlTextReader.ReadString());
                            break;
                        case "Login":
                            prx.Login = xmlTextReader.ReadString();
                            break;
                        case "Password":
                            prx.Password = xmlTextReader.ReadString();
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                prx = null;
            }
            finally
            {
                if (xmlTextReader != null)
                {
                    xmlTextReader.Close();
                }
            }
            return prx;
        }

        public bool SaveProxy(string filePath)
        {
            bool result = true;
            XmlTextWriter xmlTextWriter = null;
            try
            {
                // The file is written as UTF-16, and an existing file at the path is replaced.
                xmlTextWriter = new XmlTextWriter(filePath, Encoding.Unicode);
                xmlTextWriter.Formatting = Formatting.Indented;
                xmlTextWriter.WriteStartDocument();
                
                xmlTextWriter.WriteStartElement("OurProxySettings");
                
                // bool.ToString produces "True" or "False", which LoadProxy converts back.
                xmlTextWriter.WriteElementString("UseProxy", UseProxy.ToString());
                xmlTextWriter.WriteElementString("UseDefaultProxySettings", UseDefaultProxySettings.ToString());
                xmlTextWriter.WriteElementString("UseDefaultCredentials", UseDefaultCredentials.ToString());
                xmlTextWriter.WriteElementString("Host", Host);
                xmlTextWriter.WriteElementString("Port", Port.ToString());
                xmlTextWriter.WriteElementString("Login", Login);
                xmlTextWriter.WriteElementString("Password", Password);
                
                xmlTextWriter.WriteEndElement();
                xmlTextWriter.WriteEndDocument();
            }
            catch (Exception ex)
            {
                result = false;
            }
            finally
            {
                if (xmlTextWriter != null)
                {
                    xmlTextWriter.Close();
                }
            }
            return result;
        }

        /// <summary>
        /// Returns null when the file is missing, and also when deserialization fails, because the
        /// catch leaves ourWebProxy unset.
        /// </summary>
        public static OurWebProxy _LoadProxy(string path)
        {
            if (File.Exists(path) == false)
                return null;

            OurWebProxy ourWebProxy = null;
            XmlSerializer serializer = null;
            TextReader textReader = null;
            try
            {
                serializer = new XmlSerializer(typeof(OurWebProxy));
                textReader = new StreamReader(path);
                ourWebProxy = (OurWebProxy)serializer.Deserialize(textReader);
            }
            catch (Exception ex)
            {
            }
            finally
            {
                if (textReader != null) textReader.Close();
            }
            return ourWebProxy;
        }
    }

}
