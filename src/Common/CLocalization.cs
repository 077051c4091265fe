using System.Globalization;

namespace Ixtelin.Emily.Common
{
    public class CLocalization
    {
        private static readonly CLocalization __instance = new CLocalization();

        public static CLocalization getInstance()
        {
            return __instance;
        }

        /// <summary>
        /// The UI language as the two-letter code the register request sends: en, zh, ja, ko, th,
        /// vi, ...; the invariant culture gives en.
        /// </summary>
        public string getLocaleRegisterCode()
        {
            string code = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            return (code == "iv") ? "en" : code;
        }
    }
}
