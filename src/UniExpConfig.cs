/*
 * Reads and writes the program's network settings in Config.txt in the working directory, one
 * "Key:value" line per setting. The constructor loads at once, so every new UniExpConfig reflects
 * the file's current contents, and settings missing from the file keep the defaults below.
 * SaveConfig writes every key that LoadConfig reads, in a form LoadConfig parses back to the same
 * values.
 */
using System;
using System.Text;
using System.IO;

namespace UniExpCommon
{
    public class UniExpConfig
    {
        public int MasterPort = 60550;
        public string DataTransceiverIP = "127.0.0.1";
        public int DataTransceiverPort = 60525;
        public int ClientPort = 60530;
        public string SimulatorIP = "127.0.0.1";
        public int SimulatorPort = 60540;
        /// <summary>
        /// Milliseconds the listener thread sleeps between polls for pending connections.
        /// </summary>
        public int ListeningInterval = 100;
        /// <summary>
        /// When true, the transceiver appends a timestamp and the client's estimated delay to each
        /// relayed message.
        /// </summary>
        public bool IfSendEstimatedTimeDelay = false;
        public bool IfLocalWork = false;

        public UniExpConfig()
        {
            LoadConfig();
        }

        public void LoadConfig()
        {
            // Counts every physical line read, skipped ones included, so the error message points
            // at the line that failed.
            int ReadLineNumber = 0;
            string HeadText;
            try
            {
                using (StreamReader SR = new StreamReader("Config.txt", Encoding.UTF8))
                {
                    string LineTxt;
                    while ((LineTxt = SR.ReadLine()) != null)
                    {
                        ReadLineNumber++;
                        LineTxt = LineTxt.Trim();
                        if (LineTxt.Length == 0) continue;
                        // Whole-line comments start with // or &. Both markers also cut off a
                        // trailing comment later in a line, e.g. "ClientPort:60530 // main" keeps
                        // "ClientPort:60530 ".
                        if (LineTxt.Contains("//") && LineTxt.IndexOf("//") == 0) continue;
                        if (LineTxt[0] == '&') continue;
                        else
                        {
                            if (LineTxt.Contains("//")) LineTxt = LineTxt.Substring(0, LineTxt.IndexOf("//"));
                            if (LineTxt.Contains("&")) LineTxt = LineTxt.Substring(0, LineTxt.IndexOf("&"));
                        }
                        // Keys match only at the start of the line and are case-sensitive; a line
                        // that matches no key is ignored.
                        HeadText = "DataTransceiver:";
                        if (LineTxt.StartsWith(HeadText))
                        {
                            string TempString;
                            // The value is "ip:port". The port is taken after the last colon and
                            // the IP before the first, so "DataTransceiver: host : 60525" yields
                            // IP "host" and port 60525. A value without a colon throws, which ends
                            // the load.
                            TempString = LineTxt.Substring(LineTxt.IndexOf(HeadText) + HeadText.Length);
                            DataTransceiverPort = Convert.ToInt32(TempString.Substring(TempString.LastIndexOf(':') + 1).Trim());
                            DataTransceiverIP = TempString.Substring(0, TempString.IndexOf(':'));
                            DataTransceiverIP = DataTransceiverIP.Trim();
                        }
                        HeadText = "MasterPort:";
                        if (LineTxt.StartsWith(HeadText))
                        {
                            string TempString;
                            TempString = LineTxt.Substring(LineTxt.IndexOf(HeadText) + HeadText.Length).Trim();
                            MasterPort = Convert.ToInt32(TempString);
                        }
                        HeadText = "ClientPort:";
                        if (LineTxt.StartsWith(HeadText))
                        {
                            string TempString;
                            TempString = LineTxt.Substring(LineTxt.IndexOf(HeadText) + HeadText.Length).Trim();
                            ClientPort = Convert.ToInt32(TempString);
                        }
                        HeadText = "SimulatorPort:";
                        if (LineTxt.StartsWith(HeadText))
                        {
                            string TempString;
                            TempString = LineTxt.Substring(LineTxt.IndexOf(HeadText) + HeadText.Length).Trim();
                            SimulatorPort = Convert.ToInt32(TempString);
                        }
                        HeadText = "ListeningInterval:";
                        if (LineTxt.StartsWith(HeadText))
                        {
                            string TempString;
                            TempString = LineTxt.Substring(LineTxt.IndexOf(HeadText) + HeadText.Length).Trim();
                            ListeningInterval = Convert.ToInt32(TempString);
                        }
                        HeadText = "IfSendEstimatedTimeDelay:";
                        if (LineTxt.StartsWith(HeadText))
                        {
                            string TempString;
                            TempString = LineTxt.Substring(LineTxt.IndexOf(HeadText) + HeadText.Length).Trim();
                            // Only the exact strings "0" and "No" mean false; any other value,
                            // including "no" or an empty one, sets true.
                            if (TempString == "0" || TempString == "No") IfSendEstimatedTimeDelay = false;
                            else IfSendEstimatedTimeDelay = true;
                        }
                        HeadText = "IfLocalWork:";
                        if (LineTxt.StartsWith(HeadText))
                        {
                            string TempString;
                            TempString = LineTxt.Substring(LineTxt.IndexOf(HeadText) + HeadText.Length).Trim();
                            if (TempString == "0" || TempString == "No") IfLocalWork = false;
                            else IfLocalWork = true;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any parse or I/O failure, including a missing file, ends the whole load.
                // Settings from earlier lines stay applied, later lines are not read, and the
                // remaining fields keep their defaults.
                System.Windows.Forms.MessageBox.Show("Error encounted when reading Config.txt, Line " + ReadLineNumber.ToString() + ": " + ex.Message, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Overwrites Config.txt with the current values. If writing fails, it shows an error box
        /// and returns false.
        /// </summary>
        public bool SaveConfig()
        {
            try
            {
                StreamWriter SW = new StreamWriter("Config.txt", false, Encoding.UTF8);
                // Written as "DataTransceiver:ip:port", which LoadConfig splits at the first and
                // last colon.
                SW.WriteLine("DataTransceiver:" + DataTransceiverIP + ":" + DataTransceiverPort.ToString());
                SW.WriteLine("ClientPort:" + ClientPort.ToString());
                SW.WriteLine("SimulatorPort:" + SimulatorPort.ToString());
                SW.WriteLine("MasterPort:" + MasterPort.ToString());
                SW.WriteLine("ListeningInterval:" + ListeningInterval.ToString());
                // Booleans are written as Yes/No; LoadConfig reads "No" back as false and "Yes" as
                // true.
                if (IfSendEstimatedTimeDelay) SW.WriteLine("IfSendEstimatedTimeDelay:Yes");
                else SW.WriteLine("IfSendEstimatedTimeDelay:No");
                if (IfLocalWork) SW.WriteLine("IfLocalWork:Yes");
                else SW.WriteLine("IfLocalWork:No");

                SW.Flush();
                SW.Close();
            }
            catch (Exception ex)
            {
                System.Windows.Forms.MessageBox.Show("Error encounted when saving Config.txt: " + ex.Message, "Error", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                return false;
            }

            return true;
        }
    }
}
