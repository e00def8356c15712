using System;
using System.IO;
using System.Xml.Serialization;

namespace ZOOM.Configuration
{
    /// <summary>
    /// The indexer's settings file ZConfig.xml, in the same XML as the service's IndexConfig. The
    /// installer needs only the data path; the other elements are skipped.
    /// </summary>
    public class IndexConfig
    {
        public string DataPath { get; set; } = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);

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
