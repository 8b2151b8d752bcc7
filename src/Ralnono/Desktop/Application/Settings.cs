using System;
using System.IO;
using System.Xml.Serialization;

namespace Ralnono.Desktop.Application
{
    /// <summary>
    /// Service settings, kept in Settings.xml beside the executable.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Base address of the service; the json and soap endpoints lie under it.
        /// </summary>
        public string BaseAddress = "http://localhost:8733/Ralnono.Desktop/";
        /// <summary>
        /// Serial ports of the USB readers; none means every port of SerialPort.GetPortNames().
        /// </summary>
        public string[] UsbReaderPorts = new string[0];
        public byte UsbMiniReaderOnlineIndication;
        /// <summary>
        /// "host" or "host:port" of the ZKTeco terminal; empty means there is none.
        /// </summary>
        public string ZKTecoReaderAddress = "";
        public string EmailServerHost = "";
        public int EmailServerPort = 25;
        public string EmailServerFrom = "";
        public string EmailServerUserName = "";
        public string EmailServerPassword = "";

        public static Settings Instance { get { return lazy.Value; } }
        private static readonly Lazy<Settings> lazy = new Lazy<Settings>(Load);

        static string FileName
        {
            get { return Path.Combine(Path.GetDirectoryName(typeof(Settings).Assembly.Location), "Settings.xml"); }
        }

        /// <summary>
        /// Reads the settings file; a missing file gives the defaults.
        /// </summary>
        public static Settings Load()
        {
            if (!File.Exists(FileName))
            {
                return new Settings();
            }
            using (var stream = File.OpenRead(FileName))
            {
                return (Settings)new XmlSerializer(typeof(Settings)).Deserialize(stream);
            }
        }

        public void Save()
        {
            using (var stream = File.Create(FileName))
            {
                new XmlSerializer(typeof(Settings)).Serialize(stream, this);
            }
        }
    }
} // namespace Ralnono.Desktop.Application
