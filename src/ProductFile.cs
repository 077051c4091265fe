/*
 * Reads one product file's name, type, size, download URL and last-update time from the same-named
 * child elements of an XML element.
 */
using System;
using System.Xml.Linq;

namespace Ixtelin.Storage
{
    public class ProductFile
    {
        public string Name { get; set; }
        public string Type { get; set; }
        public Int32 Size { get; set; }
        public string DownloadURL { get; set; }
        public DateTime LastUpdated { get; set; }

        public ProductFile()
        { }

        public ProductFile(XElement fileItem)
        {
            // Every element is required: a missing one returns null from Element and throws
            // NullReferenceException, and a non-integer Size throws from Convert.ToInt32.
            Name = fileItem.Element("Name").Value;
            Type = fileItem.Element("Type").Value;
            Size = Convert.ToInt32(fileItem.Element("Size").Value);
            DownloadURL = fileItem.Element("DownloadURL").Value;
            LastUpdated = TimeManager.EmilyTimeToLocalTime(fileItem.Element("LastUpdated").Value);
        }
    }
}
