/*
 * Holds one setting entry read from an XML element. Path, Name and Data default to empty, the
 * timestamp element (whose name the caller passes) defaults to "0", and Encoding defaults to 0
 * when the element is missing.
 */
using System.Xml.Linq;
using Ixtelin.Emily.Common;

namespace Ixtelin.Storage.COPProtocol {
    public class SettingInfo {
        public string Path { get; set; }
        public string Name { get; set; }
        public string Timestamp { get; set; }
        public string Data { get; set; }
        public int Encoding { get; set; }

        public SettingInfo() { }

        public SettingInfo (XElement settingInfo, string timerName) {
            Path = (string)settingInfo.Element("Path") ?? string.Empty;
            Name = (string)settingInfo.Element("Name") ?? string.Empty;
            Timestamp = (string)settingInfo.Element(timerName) ?? "0";
            Data = (string)settingInfo.Element("Data") ?? string.Empty;
            XElement elem = settingInfo.Element("Encoding");
            Encoding = (elem == null) ? 0 : System.Convert.ToInt32(elem.Value);
        }
    }
}
