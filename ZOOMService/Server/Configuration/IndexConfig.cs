using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace ZOOMService.Server.Configuration
{
    /// <summary>
    /// The indexer's settings file ZConfig.xml, in the same XML as the installer's IndexConfig.
    /// TempPath and ImagePath are appended to a folder, so each begins with a backslash.
    /// </summary>
    public class IndexConfig
    {
        /// <summary>
        /// The watched folders.
        /// </summary>
        public List<string> Items { get; set; } = new List<string>();
        public string DataPath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        public string TempPath { get; set; } = @"\TempZ";
        public string ImagePath { get; set; } = @"\Images";
        /// <summary>
        /// 0 runs the indexer above normal priority.
        /// </summary>
        public int CPUSpeed { get; set; }
        public bool IndexOnlyWithZoomApp { get; set; }

        /// <summary>
        /// A missing file gives the defaults.
        /// </summary>
        public static IndexConfig Load(string path)
        {
            if (!File.Exists(path))
            {
                return new IndexConfig();
            }
            using (FileStream stream = File.OpenRead(path))
            {
                return (IndexConfig)new XmlSerializer(typeof(IndexConfig)).Deserialize(stream);
            }
        }
    }
}
