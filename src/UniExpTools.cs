/*
 * Text helpers that parse semicolon-separated Name:Value pairs into a dictionary, look up one
 * value from such text, and subtract two time stamps written in one fixed format.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UniExpTools
{
    public class UniExpTools
    {
        /// <summary>
        /// A colon, not a dot, joins the seconds to the six fractional-second digits, so texts must
        /// match exactly or ParseExact throws FormatException.
        /// </summary>
        private const string DateTimeFormat = "yyyy-MM-dd HH:mm:ss:ffffff";

        /// <summary>
        /// Fills PairsObject from a text such as "Type:Participant;Name:P1;Port:60531"
        /// </summary>
        public void GetPairs(Dictionary<string, string> PairsObject, string PairsTxt)
        {
            foreach (string PairTxt in PairsTxt.Split(';'))
            {
                // Only the first colon splits key from value, so a value may hold colons; both
                // parts are trimmed and a repeated key keeps its last value.
                if (!PairTxt.Contains(":")) continue;
                PairsObject[PairTxt.Substring(0, PairTxt.IndexOf(":")).Trim()] = PairTxt.Substring(PairTxt.IndexOf(":") + 1).Trim();
            }
        }

        public string GetValueByNameFromPairsText(string PairsTxt, string Name)
        {
            Dictionary<string, string> PairsObject = new Dictionary<string, string>();
            GetPairs(PairsObject, PairsTxt);
            if (PairsObject.ContainsKey(Name)) return PairsObject[Name];
            return "";
        }

        /// <summary>
        /// TimeTxt1 - TimeTxt2, in milliseconds
        /// </summary>
        public double CalTimeDiffInMS(string TimeTxt1, string TimeTxt2)
        {
            DateTime Time1 = DateTime.ParseExact(TimeTxt1, DateTimeFormat, CultureInfo.InvariantCulture);
            DateTime Time2 = DateTime.ParseExact(TimeTxt2, DateTimeFormat, CultureInfo.InvariantCulture);
            // Positive when TimeTxt1 is later; e.g. seconds parts 01:500000 and 00:000000, all
            // else equal, give 1500.
            return (Time1 - Time2).TotalMilliseconds;
        }
    }
}
