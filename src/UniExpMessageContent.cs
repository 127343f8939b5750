/*
 * Splits a routed message of the form "[Domain][Target]Command#Content[Additional" into its parts,
 * which the transceiver uses to choose recipients.
 */
using System;

namespace UniExpCommon
{
    public class UniExpMessageContent
    {
        /// <summary>
        /// True when the target names a client type rather than a single client.
        /// </summary>
        public bool IfByType = false;
        public string Domain = "";
        public string TargetClientName = "";
        public string Command = "";
        public string CommandContent = "";
        public string AdditionalContent = "";

        public UniExpMessageContent()
        {
        }

        /// <summary>
        /// Returns 1 when parsed and 0 when the bracket structure is missing. E.g.
        /// "[D1][Master]Go#5[x]" gives Domain "D1", target "Master" (by type), Command "Go",
        /// CommandContent "5" and AdditionalContent "x]".
        /// </summary>
        public int SeparateMessage(string MsgText)
        {
            if (!MsgText.Contains("[") || !MsgText.Contains("]") || !MsgText.Contains("]["))
                return 0;
            Domain = MsgText.Substring(MsgText.IndexOf("[") + 1, MsgText.IndexOf("]") - MsgText.IndexOf("[") - 1);
            string TempS;

            // Skips the first "]" and the character after it, which is taken to be the "[" opening
            // the target; "[D][]Run" gives an empty target and Command "Run".
            TempS = MsgText.Substring(MsgText.IndexOf("]") + 2);
            if (!TempS.Contains("]")) return 0;

            if (TempS.IndexOf("]") == 0)
            {
                TargetClientName = "";
                TempS = TempS.Substring(1);
            }
            else
            {
                TargetClientName = TempS.Substring(0, TempS.IndexOf("]"));
                TempS = TempS.Substring(TempS.IndexOf("]") + 1);
            }
            IfByType = false;
            if (TargetClientName == "Master" || TargetClientName == "Simulator" ||
                    TargetClientName == "Participant" || TargetClientName == "Instrument")
                IfByType = true;
            if (!TempS.Contains("#"))
            {
                Command = TempS;
                CommandContent = "";
                AdditionalContent = "";
                return 1;
            }

            Command = TempS.Substring(0, TempS.IndexOf("#"));
            if (TempS.Contains("["))
            {
                CommandContent = TempS.Substring(TempS.IndexOf("#") + 1, TempS.IndexOf("[") - TempS.IndexOf("#") - 1);
                AdditionalContent = TempS.Substring(TempS.IndexOf("[") + 1);
            }
            else
            {
                CommandContent = TempS.Substring(TempS.IndexOf("#") + 1);
                AdditionalContent = "";

            }
            return 1;
        }
    }
}
