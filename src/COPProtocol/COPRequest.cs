/*
 * Sends one XML request to a COP endpoint over HTTP and turns the reply into a COPResponse.
 * Execute drives the sequence: it reports transmit start to MainStorage, then SendRequest builds a
 * WebRequest from the endpoint URL, Action and configured timeout and writes RequestData as UTF-8.
 * RecvResponse then uses that same webRequest field to read and parse the reply, so send must come
 * before receive. Most failures go through AbortRequest, which sets abort and puts a synthesized
 * error document in ResponseData; when the reply is empty, Execute calls it itself. Logged
 * payloads pass through sanitize, which masks sensitive element values.
 */
using System;
using System.Net;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Text;

using System.Security.Cryptography.X509Certificates;
using System.Net.Security;
using Ixtelin.Emily.Common;

namespace Ixtelin.Storage.COPProtocol
{
    public class COPRequest
    {
        #region Instrumentation
        private static readonly ILogger _logger = new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        #endregion

        private WebRequest webRequest;
        private WebResponse webResponse;
        private HttpStatusCode webResponseCode;

        public COPEndPoint EndPoint { get; set; }
        public COPAction Action { get; set; }
        public string RequestURL { get; set; }
        public XDocument RequestData { get; set; }

        public COPResponse StatusResponse { get; set; }
        public XDocument ResponseData { get; set; }

        /// <summary>
        /// Set by any failure, and it decides both whether RecvResponse runs and which network
        /// status Execute reports.
        /// </summary>
        private bool abort = false;

        /// <summary>
        /// False when no response has been built, and true only when both the Status and
        /// RequestStatus Errno values are zero or more. A synthesized error response carries -1 in
        /// both, so it reads false.
        /// </summary>
        public bool Success
        {
            get
            {
                bool retVal = false;
                if (StatusResponse != null)
                {
                    if ((StatusResponse.Status.Errno >= 0) &&
                        (StatusResponse.RequestStatus.Errno >= 0))
                    {
                        retVal = true;
                    }
                }

                return retVal;
            }
        }
        /// <summary>
        /// Local names of elements whose values are replaced with "..." before a payload is logged.
        /// The names are matched with no namespace.
        /// </summary>
        private string[] sanitizers = new string[] { "Token", "Password", "OldPassword", "Password1", "Password2", "Data", "Avatar" };
        public COPRequest(COPEndPoint endPoint, COPAction action)
        {
            EndPoint = endPoint;
            RequestURL = Singleton<COPManager>.Instance[endPoint];
            Action = action;
        }
        #region Execute

        /// <summary>
        /// Dumps a sanitized copy of the request for the error log. A leaf element is written as
        /// "name = [value]", with "&lt;null&gt;" for an empty value, and an element with children
        /// is written as its name alone.
        /// </summary>
        private string badXML()
        {
            StringBuilder body = new StringBuilder(string.Format("URL={0}\r\n", RequestURL));
            // The copy constructor is used so sanitize masks the copy and RequestData keeps its
            // real values.
            XDocument doc = new XDocument(RequestData);
            sanitize(doc);
            foreach (var x in doc.Descendants())
            {
                if (!(x.HasElements))
                {
                    string key = x.Name.LocalName;
                    string val = (string.IsNullOrEmpty(x.Value) ? "<null>" : x.Value);
                    body.AppendFormat("{0} = [{1}]\r\n", key, val);
                }
                else
                {
                    body.AppendFormat("{0}\r\n", x.Name.LocalName);
                }
            }
            return body.ToString();
        }
        public XDocument Execute()
        {
            ResponseData = new XDocument();
            // Both are reset so a second call on the same instance does not inherit the previous
            // result.
            abort = false;

            try
            {
                Singleton<MainStorage>.Instance.NotifyNetworkStatus(NetworkStatus.NETWORK_TRANSMIT_BEGIN);
                try
                {
                    SendRequest();
                }
                catch (ArgumentException ex)
                {
                    //  hackish check for certain types of error
                    abort = true;
                    _logger.Error(ex, "SendRequest failed::xml=[{0}]", badXML());
                }
                // After a send failure the receive step is skipped, because there is no request to
                // read from.
                if (!abort)
                {
                    RecvResponse();
                }
                
                // Catches every path that ended with no parsed reply. An HTTP error status leaves
                // ResponseData as the empty document set by RecvResponse, its ToString is empty,
                // and the result is reported as NetworkNotAvailable.
                if (ResponseData == null || ResponseData.ToString().Equals(string.Empty))
                {
                    AbortRequest(COPErrorCode.NetworkNotAvailable, "Network Not Available");
                }
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "COPExecute");
                AbortRequest(COPErrorCode.NetworkNotAvailable, "Network Not Available");
            }
            finally
            {
                // StatusResponse is always replaced, on success, on abort and on exception, so
                // Success reflects this call.
                StatusResponse = new COPResponse(ResponseData);
                if (abort)
                {
                    Singleton<MainStorage>.Instance.NotifyNetworkStatus(NetworkStatus.NETWORK_TRANSMIT_COMPLETE_ERROR);
                }
                else
                {
                    Singleton<MainStorage>.Instance.NotifyNetworkStatus(NetworkStatus.NETWORK_TRANSMIT_COMPLETE_OK);
                }
            }

            return ResponseData;
        }

        private static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors policyErrors)
        {
            // Accepts the server certificate only when the SSL policy reported no errors.
            return policyErrors == SslPolicyErrors.None;
        }
        #endregion

        #region Internal

        /// <summary>
        /// Changes the given document in place and returns its text. Callers pass a copy when the
        /// original must keep its values.
        /// </summary>
        private string sanitize(XDocument doc)
        {
            System.Collections.Generic.IEnumerable<XElement> bads;
            foreach (string s in sanitizers)
            {
                bads = doc.Descendants(s);
                foreach (XElement b in bads)
                {
                    b.Value = "...";
                }
            }
            return doc.ToString();
        }

        private string sanitizeBody(string body)
        {
            try
            {
                // A body that is not valid XML is logged as is.
                return sanitize(XDocument.Parse(body));
            }
            catch (Exception)
            {
                return body;
            }
        }

        private void SendRequest()
        {
            // Runs before RequestData is turned into text, so the body that is sent is captured
            // after it.
            COPUtils.AddServiceCode(this);
            string requestBody = RequestData.ToString();
            webRequest = WebRequest.Create(RequestURL);
            webRequest.Method = Action.ToString();
            webRequest.Timeout = Singleton<COPManager>.Instance.EmilyTimeout;

            ServicePointManager.ServerCertificateValidationCallback += ValidateRemoteCertificate;
            webResponse = null;

            //  send request
            Stream reqStream = null;
            try
            {
                // The log gets a masked copy, while the bytes below come from requestBody, which
                // is not masked.
                string body = sanitize(new XDocument(RequestData));
                _logger.Debug("COP-SEND:action={0}, url={1}, payload=\r\n{2}", Action, webRequest.RequestUri, body);
                byte[] requestBytes = Encoding.UTF8.GetBytes(requestBody);
                webRequest.ContentType = "application/xml";
                // The length is in bytes, not characters. A value containing "é" adds two bytes
                // for one character.
                webRequest.ContentLength = requestBytes.Length;
                // Getting the request stream opens the connection, so DNS, connect and timeout
                // failures surface here as WebException.
                reqStream = webRequest.GetRequestStream();
                reqStream.Write(requestBytes, 0, requestBytes.Length);
                reqStream.Flush();
            }
            catch (WebException wex)
            {
                // Name, connect and timeout failures log at debug level and all other statuses at
                // error level. Both paths abort with the status name as the message.
                switch (wex.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure:
                    case WebExceptionStatus.ConnectFailure:
                    case WebExceptionStatus.Timeout:
                        _logger.Debug("COP-SEND:failed, cod={0}", wex.Status, ToString());
                        break;
                    default:
                        _logger.Error(wex, "COP-SEND:failed, cod={0}", wex.Status, ToString());
                        break;
                }
                AbortRequest(COPErrorCode.NetworkNotAvailable, wex.Status.ToString());
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "COP-SEND:failed, msg={0}", ex.Message);
                AbortRequest(COPErrorCode.NetworkNotAvailable, "Network not available");
            }
            finally
            {
                if (reqStream != null)
                    reqStream.Close();
            }
        }

        private void RecvResponse()
        {
            ResponseData = new XDocument();
            string responseBody = null;

            //  recv response
            Stream stream = null;
            StreamReader reader = null;
            try
            {
                // GetResponse throws WebException for non-success HTTP statuses, which the
                // ProtocolError branch below handles.
                webResponse = webRequest.GetResponse();
                stream = webResponse.GetResponseStream();
                reader = new StreamReader(stream);
                responseBody = reader.ReadToEnd();

                webResponseCode = (webResponse as HttpWebResponse).StatusCode;
                _logger.Debug("COP-RECV:status={0}, payload=\r\n{1}", webResponseCode, sanitizeBody(responseBody));
                // A body that is not XML throws outside the WebException handler and reaches the
                // catch in Execute, which aborts the request.
                ResponseData = System.Xml.Linq.XDocument.Parse(responseBody);
                TimeManager.SetEmilyTime(ResponseData);
            }
            catch (WebException wex)
            {
                try
                {
                    // For an HTTP error status only the body is read and logged. ResponseData
                    // stays empty, and Execute then turns that into an abort.
                    if (wex.Status.Equals(WebExceptionStatus.ProtocolError))
                    {
                        HttpWebResponse webResponse = (HttpWebResponse)wex.Response;
                        using (var estream = webResponse.GetResponseStream())
                        using (var ereader = new System.IO.StreamReader(estream))
                        {
                            responseBody = ereader.ReadToEnd();
                            _logger.Debug("COP-Recv:status={0}, payload=\r\n{1}", webResponse.StatusCode, sanitizeBody(responseBody));
                        }
                    }

                    else
                    {
                        _logger.Error(wex, "COP-Recv::Error, not WebException");
                        AbortRequest(COPErrorCode.NetworkNotAvailable, "Network not available");
                    }
                }
                catch (Exception ex)
                {
                    _logger.Error(ex, "COP-Recv::Error, other exception");
                    AbortRequest(COPErrorCode.NetworkNotAvailable, "Network not available");
                }

            }
            finally
            {
                // Closing the response hands its connection back; an open one holds it, and the
                // connection limit then stops every later request.
                if (reader != null)
                    reader.Close();
                if (webResponse != null)
                    webResponse.Close();
            }
        }

        private void AbortRequest(COPErrorCode errorCode, string errMessage)
        {
            // The flag must be set together with the fake response so that Execute reports a
            // completed-with-error transmit.
            abort = true;
            ResponseData = setBadResponse(errorCode, errMessage);
        }

        private XDocument setBadResponse(COPErrorCode errorCode, string errMessage)
        {
            int epochTime;
            DateTime today = DateTime.Now;
            DateTime gmt = today.ToUniversalTime();
            // Seconds since 1970-01-01 UTC, rounded to an int by Convert.ToInt32.
            TimeSpan tsEpoch = gmt.Subtract(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc));
            epochTime = Convert.ToInt32(tsEpoch.TotalSeconds);

            // Built with Status and RequestStatus elements, each with Errno -1, so Success reads
            // false for it. ErrorCode holds the integer value of the COPErrorCode.
            return new XDocument(
                new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("COP",
                    new XElement("Status",
                        new XElement("Errno", -1),
                        new XElement("Message", errMessage)),
                    new XElement("RequestStatus",
                        new XElement("Errno", -1),
                        new XElement("Message", errMessage),
                        new XElement("Timestamp", epochTime),
                        new XElement("Server", "111.111.111.111"),
                        new XElement("ErrorList",
                            new XElement("Error", new XElement("ErrorCode", (int)errorCode)))))
                )
                ;
        }

        #endregion
    }
}
