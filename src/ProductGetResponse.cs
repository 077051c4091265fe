/*
 * Parses a product lookup response into the COPResponse status, the product's name, version and
 * description, and the download URLs of its modules.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Ixtelin.Storage
{
    public class ProductGetResponse
    {
        public COPResponse Response { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
        public string Description { get; set; }
        public List<string> DownloadURLs { get; set; }

        public ProductGetResponse()
        { }

        public ProductGetResponse(XDocument document)
        {
            Response = new COPResponse(document);
            // DownloadURLs is always non-null after this constructor, but Name, Version and
            // Description stay null when no Product element exists.
            DownloadURLs = new List<string>();

            // Only the first Product element is read; within it, missing Name, Version or
            // Description elements become empty strings.
            XElement p = document.Descendants("Product").FirstOrDefault();

            if (p != null)
            {
                Name = p.Element("Name") == null ? string.Empty : p.Element("Name").Value;
                Version = p.Element("Version") == null ? string.Empty : p.Element("Version").Value;
                Description = p.Element("Description") == null ? string.Empty : p.Element("Description").Value;

                // All Module elements under any ModuleList of the product are scanned; modules
                // without a DownloadURL are skipped, so the list can be shorter than the module
                // count.
                foreach (XElement e in p.Descendants("ModuleList").Descendants("Module"))
                {
                    XElement x = e.Element("DownloadURL");
                    if (x != null)
                        DownloadURLs.Add(x.Value);
                }
            }
        }
    }
}
