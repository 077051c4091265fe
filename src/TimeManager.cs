using System;
using System.Linq;
using Ixtelin.Emily.Common;
using System.Xml.Linq;

namespace Ixtelin.Storage
{
    /// <summary>
    /// Utility class which makes sure that Emily's clock is the same with the user's current date time.
    /// </summary>
    public sealed class TimeManager
    {
        /// <summary>
        /// Private constructor; the class is only used through its static members.
        /// </summary>
        private TimeManager()
        {

        }

        private static readonly ILogger _logger = new Log4netLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        //Time Delta between user's GMT time and user's current datetime
        public static int _timeDeltaGMT = Convert.ToInt32(DateTime.UtcNow.Subtract(DateTime.Now).TotalSeconds);

        //Time Delta between Emily's time and user's GMT time
        private static int _timeDeltaEmily = 0;

        private static bool needsUpdate = true;

        /// <summary>
        /// Returns the delta value between GMT time and local date time in seconds.
        /// </summary>
        /// <returns>The delta between GMT and local time in seconds.</returns>
        public static int TimeDeltaGMT
        {
            get
            {
                return _timeDeltaGMT;
            }
            set
            {
                _timeDeltaGMT = value;
            }
        }

        /// <summary>
        /// Returns the delta value between emily server time and GMT time in seconds.
        /// </summary>
        /// <returns>The delta between emily server time and GMT time in seconds.</returns>
        public static int TimeDeltaEmily
        {
            get
            {
                return _timeDeltaEmily;
            }
            set
            {
                _timeDeltaEmily = value;
            }
        }

        /// <summary>
        /// Translates an UTC time marked from Emily http response to local time
        /// </summary>
        /// <param name="emilyTime">Timestamp string</param>
        /// <returns>DateTime object</returns>
        public static DateTime EmilyTimeToLocalTime(string emilyTime)
        {
            int unixTimeStamp = 0;
            // If parsing fails, unixTimeStamp stays 0.
            Int32.TryParse(emilyTime, out unixTimeStamp);

            // _timeDeltaGMT is UtcNow minus Now, so on a UTC+2 machine it is -7200. A stamp of
            // 1000 with no Emily delta then gives 1970-01-01 02:16:40.
            return new DateTime(1970, 1, 1, 0, 0, 0).AddSeconds(unixTimeStamp - _timeDeltaGMT - _timeDeltaEmily);
        }

        public static DateTime NowToLocalTime()
        {
            // This subtracts the Emily delta stored by SetEmilyTime.
            return DateTime.Now.AddSeconds(-_timeDeltaEmily);
        }

        public static void SetEmilyTime(XDocument emilyResponse)
        {
            // The offset is taken from the first reply that holds a valid timestamp, and every
            // later reply is ignored.
            if (!needsUpdate)
                return;

            var reqStatusElt = (emilyResponse.Descendants("RequestStatus")).FirstOrDefault();
            if (reqStatusElt == null)
                return;
            var stamp = (reqStatusElt.Descendants("Timestamp")).FirstOrDefault();
            if (stamp == null)
                return;
            int ts = 0;
            // Rejecting an unparsable value here matters because EmilyTimeToLocalTime would read
            // it as 0 and lock in a delta measured against 1970.
            if (!int.TryParse(stamp.Value, out ts))
                return;
            // Here _timeDeltaEmily is still 0, because needsUpdate has blocked every earlier pass,
            // so serverStamp is only the server time converted to local.
            DateTime serverStamp = EmilyTimeToLocalTime(stamp.Value);
            // The result is positive when the server runs ahead of this machine. For example, a
            // server 30 seconds ahead gives +30.
            _timeDeltaEmily = Convert.ToInt32(-(DateTime.Now.Subtract(serverStamp).TotalSeconds));
            needsUpdate = false;
            _logger.Debug("ServerTime={0:yyyy/MM/dd HH:mm:ss}, LocalTime={1:yyyy/MM/dd HH:mm:ss}, delta={2}", serverStamp, DateTime.Now, _timeDeltaEmily);
        }
    }
}
