/*
 * Builds a multipart/form-data body in memory and posts it. Callers set URL, fill FormData and add
 * files with AddFile, then call Submit. Submit writes each field, then each file's bytes, between
 * boundary lines, and returns the reply as text. Files are read from disk only during Submit, so
 * each path must still exist then.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;

namespace Ixtelin.Emily.Common
{
    /// <summary>
    /// A multipart/form-data POST of FormData's fields and the added files to URL.
    /// </summary>
    public class HtmlMultiPartForm
    {
        public string URL { get; set; }
        public NameValueCollection FormData { get; set; }

        /// <summary>
        /// Pairs of form field name and file path, kept in the order they were added; the same
        /// field name may appear more than once.
        /// </summary>
        private readonly List<KeyValuePair<string, string>> files = new List<KeyValuePair<string, string>>();

        public HtmlMultiPartForm()
        {
            FormData = new NameValueCollection();
        }

        public void AddFile(string fieldName, string filePath)
        {
            files.Add(new KeyValuePair<string, string>(fieldName, filePath));
        }

        /// <summary>
        /// Returns the server's reply; a failed post throws WebException.
        /// </summary>
        public string Submit()
        {
            // A random GUID in the boundary makes it unlikely to occur inside a value or a file.
            string boundary = "----------" + Guid.NewGuid().ToString("N");
            byte[] body;
            using (MemoryStream stream = new MemoryStream())
            {
                foreach (string key in FormData.AllKeys)
                {
                    // Values go in as UTF-8 without escaping; a key with several values is sent
                    // once, with the values comma-joined by NameValueCollection's indexer.
                    write(stream, string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"\r\n\r\n{2}\r\n", boundary, key, FormData[key]));
                }
                foreach (KeyValuePair<string, string> file in files)
                {
                    // Only the file name goes in the header, not its folder, and every file is
                    // sent as application/octet-stream.
                    write(stream, string.Format("--{0}\r\nContent-Disposition: form-data; name=\"{1}\"; filename=\"{2}\"\r\nContent-Type: application/octet-stream\r\n\r\n",
                        boundary, file.Key, Path.GetFileName(file.Value)));
                    byte[] data = File.ReadAllBytes(file.Value);
                    stream.Write(data, 0, data.Length);
                    // The CRLF after the content puts the next boundary on its own line.
                    write(stream, "\r\n");
                }
                write(stream, string.Format("--{0}--\r\n", boundary));
                body = stream.ToArray();
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URL);
            request.Method = "POST";
            request.ContentType = "multipart/form-data; boundary=" + boundary;
            // The whole body is built first so that its exact length can be set before the request
            // stream opens.
            request.ContentLength = body.Length;
            using (Stream requestStream = request.GetRequestStream())
            {
                requestStream.Write(body, 0, body.Length);
            }
            using (WebResponse response = request.GetResponse())
            using (StreamReader reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        private static void write(Stream stream, string text)
        {
            // Encoding.UTF8.GetBytes writes no byte-order mark, so nothing extra lands in the
            // body.
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
