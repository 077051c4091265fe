using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Xml;

using Ixtelin.Emily.Common;

namespace Ixtelin.Storage
{
    /// <summary>
    /// Base for objects stored as DataContract XML through MainStorage; SaveStorage and LoadObject
    /// are used as a pair.
    /// </summary>
    [DataContract]
    public abstract class IxtelinStorable
    {
        /// <summary>
        ///  handle to logger system
        /// </summary>
        private static readonly ILogger _logger = new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public IxtelinStorable()
        {
        }

        /// <summary>
        /// given a setting name, save current object as XML under folder
        /// </summary>
        /// <param name="spec">storage specification</param>
        /// <param name="objectName">setting name to save</param>
        public void SaveStorage(StorageSpecification spec, string objectName)
        {
            // XML serialiation in use 
            String xmlContent = null;

            // serialize to XML format
            Type objType = this.GetType();

            // Serialize to XML format
            using (var memoryStream = new MemoryStream())
            {
                var dataContractSerializer = new DataContractSerializer(objType);
                dataContractSerializer.WriteObject(memoryStream, this);

                // The stream is rewound after writing so the reader sees the XML from the start.
                memoryStream.Position = 0;
                var reader = new StreamReader(memoryStream);

                xmlContent = reader.ReadToEnd();
            }

            Singleton<MainStorage>.Instance.WriteSetting(spec, objectName, xmlContent);
        }

        /// <summary>
        /// Returns null when ReadSetting gives no content. Exceptions from reading or from parsing
        /// reach the caller; loadAllAccounts relies on this.
        /// </summary>
        public static Object LoadObject(Type type, StorageSpecification spec, string objectName)
        {
            // final in use
            Object o = null;

            string response = null;

            // possibly throw exception
            Singleton<MainStorage>.Instance.ReadSetting(spec, objectName, out response);

            if (response != null)
            {
                var xmlDeserializeFormatter = new DataContractSerializer(type);

                using (var stringReader = new StringReader(response))
                {
                    var xmlTextReader = new XmlTextReader(stringReader);
                    // A null resolver keeps the reader from fetching external resources that the
                    // XML refers to.
                    xmlTextReader.XmlResolver = null;

                    o = xmlDeserializeFormatter.ReadObject(xmlTextReader);

                    xmlTextReader.Close();
                }
            }
            else
                o = null;

            return o;
        }
    }
}
