/*
 * Request and response for storing one setting: the request carries path, name, data and an
 * integer encoding. The response echoes these with the server's update time, a code, a message and
 * a status that starts Undefined.
 */
using System;
using System.IO;
using System.Collections.Generic;

namespace Ixtelin.Storage
{
    public class PutSettingRequest
    {
        public string Path { get; set; }
        public string Name { get; set; }
        public string Data { get; set; }
        /// <summary>
        /// Integer form of the setting encoding, matching the int Encoding used by
        /// SettingDefinition.
        /// </summary>
        public int Encoding { get; set; }

        public PutSettingRequest()
        {
        }

        public PutSettingRequest(string path, string name, string data, int encoding)
        {
            this.Path = path;
            this.Name = name;
            this.Data = data;
            this.Encoding = encoding;
        }
    }

    public class PutSettingResponse
    {
        public String Path { get; set; }
        public String Name { get; set; }
        public String Data { get; set; }
        /// <summary>
        /// Server-side time of the stored setting, left at DateTime's default until a handler sets
        /// it.
        /// </summary>
        public DateTime UpdateTime { get; set; }
        public int Encoding { get; set; }
        public Int32 ResponseCode { get; set; }
        public String ResponseMessage { get; set; }
        public SettingStatus Status { get; set; }

        /// <summary>
        /// Not created by the constructor, so it is null until assigned; RegisterUserResponse, by
        /// contrast, starts with an empty list.
        /// </summary>
        public List<String> ErrorCodes { get; set; }

        public PutSettingResponse()
        {
            Status = SettingStatus.Undefined;
        }
    }
}
