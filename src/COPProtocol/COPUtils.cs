/*
 * Appends a ServiceCode element to a COP request's XML, picking the code from the request's
 * endpoint and the project held by the MainStorage singleton. Endpoints in the first case group
 * and the RzCloudInstaller project leave the request unchanged, and every other combination adds
 * exactly one ServiceCode under the request's COP element.
 */
using Ixtelin.Emily.Common;
using System.Xml.Linq;

namespace Ixtelin.Storage.COPProtocol
{
    public class COPUtils
    {
        public static void AddServiceCode(COPRequest request)
        {
            switch (request.EndPoint)
            {
                case COPEndPoint.SyncGet:
                case COPEndPoint.ProductGet:
                case COPEndPoint.DeviceInfoGet:
                case COPEndPoint.DevicePluginGet:
                case COPEndPoint.DevicePluginDelete:
                case COPEndPoint.SettingGet:
                case COPEndPoint.SettingPut:
                case COPEndPoint.SettingDelete:
                case COPEndPoint.SettingList:
                    //not needed
                    return;
                default:
                    // Kept when the project matches none of the cases below, so an unlisted
                    // project still gets a code.
                    string serviceCode = "9999"; //default
                    switch (Singleton<MainStorage>.Instance.Project)
                    {
                        case Storage_Project.Emily:
                            serviceCode = "0010";
                            break;
                        case Storage_Project.Heidi:
                            serviceCode = "0020";
                            break;
                        case Storage_Project.IxtelinComms:
                            // Shares the Heidi code.
                            serviceCode = "0020";
                            break;
                        case Storage_Project.Mel:
                            serviceCode = "0070";
                            break;
                        case Storage_Project.Kel:
                            serviceCode = "0090";
                            break;
                        case Storage_Project.RzCloudInstaller:
                            // Returns before the XML step, so no ServiceCode is added at all.
                            return;
                    }


                    // RequestData must already hold a COP child, because Element returns null
                    // otherwise, and calling this twice adds a second ServiceCode.
                    XElement cop = request.RequestData.Element("COP");
                    cop.Add(new XElement("ServiceCode", serviceCode));
                    return;
            }
        }
    }
}
