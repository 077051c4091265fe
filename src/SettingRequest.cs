/*
 * Request naming a setting by folder path and file name, and a response bundling the returned
 * SettingDefinition with a numeric code and message. The response Status starts Undefined and
 * SettingData stays null until a handler fills them.
 */
using System;
using System.IO;

namespace Ixtelin.Storage
{
    public class GetSettingRequest
    {
        public string Path { get; set; }
        public string Name { get; set; }

        public GetSettingRequest(string path, string name)
        {
            this.Path = path;
            this.Name = name;
        }
    }

    public class GetSettingResponse
    {
        public SettingDefinition SettingData { get; set; }
        public Int32 ResponseCode { get; set; }
        public String ResponseMessage { get; set; }
        public SettingStatus Status { get; set; }

        public GetSettingResponse()
        {
            Status = SettingStatus.Undefined;
        }
    }
}
