// Stand-in for the Sign Service's own configuration library (VELTARA.Configuration), which
// cannot be had here. It reads only the proxy settings the updater uses, from a plain XML file.
using System;
using System.IO;
using System.Xml;

namespace VELTARA.Configuration
{
    /// <summary>
    /// The Sign Service's proxy settings, loaded from
    /// LocalApplicationData\VELTARA\SignService\Settings.xml. No file means no proxy.
    /// </summary>
    public class Configuration
    {
        public bool UsedProxy { get; private set; }
        public string PxAddress { get; private set; }
        public int PxPort { get; private set; }
        public bool UsePxAuth { get; private set; }
        public string PxUsername { get; private set; }
        public string PxPassword { get; private set; }

        public Configuration()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VELTARA", "SignService", "Settings.xml");
            if (!File.Exists(path)) return;

            XmlDocument doc = new XmlDocument();
            doc.Load(path);
            XmlElement root = doc.DocumentElement;
            bool flag;
            int port;
            UsedProxy = bool.TryParse(Read(root, "UsedProxy"), out flag) && flag;
            PxAddress = Read(root, "PxAddress");
            PxPort = int.TryParse(Read(root, "PxPort"), out port) ? port : 0;
            UsePxAuth = bool.TryParse(Read(root, "UsePxAuth"), out flag) && flag;
            PxUsername = Read(root, "PxUsername");
            PxPassword = Read(root, "PxPassword");
        }

        static string Read(XmlElement root, string name)
        {
            XmlElement el = root[name];
            return el == null ? null : el.InnerText.Trim();
        }
    }
}
