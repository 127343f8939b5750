/*
 * Central relay: it listens as the transceiver, keeps a list of registered clients and forwards
 * each incoming message to the clients it targets. Every message arrives through ContentProcessing
 * on NetProcessing's listener thread. Registration and removal messages edit ClientInfoList,
 * timing control messages are answered directly, and bracketed messages are routed by target and
 * domain. On registration each client is sent "Test", and its ReplyTest answer sets that client's
 * EstimatedDelay.
 */
using System;
using System.Collections.Generic;
using UniExpTools;
using UniExpCommon;
using System.Net.Sockets;
using System.Windows.Forms;

namespace UniExpCommon
{
    public class UniExpTransceiver
    {
        public static UniExpTransceiver sUniExpTransceiver;
        public UniExpTools.UniExpTools MyTools = new UniExpTools.UniExpTools();
        /// <summary>
        /// Constructed in transceiver mode, so it takes this machine's address as the transceiver
        /// address and never pings or shows the address dialog.
        /// </summary>
        public UniExpNetwork NetProcessing = new UniExpNetwork(true);
        public List<ClientInfo> ClientInfoList = new List<ClientInfo>();
        /// <summary>
        /// Microsecond stamps with a colon before the fraction, used for timestamps sent to clients
        /// and for the delay measurement.
        /// </summary>
        public string DateTimeFormat = "yyyy-MM-dd HH:mm:ss:ffffff";
        
        public int LocalPort;
        public bool IfStarted = false;
        public string LocalIP = "127.0.0.1";
        public bool IfToInit = true;

        /// <summary>
        /// Stays false when the constructor's date check fails, and ContentProcessing then ignores
        /// every message.
        /// </summary>
        private bool IfValid = false;

        public UniExpTransceiver()
        {
            if (DateTime.Now.Year + 5 > 2032)
            {
                IfValid = false;
                MessageBox.Show("软件使用期已过，请联系更新。", "提示",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            else IfValid = true;

            // Hooking both callbacks routes every received message into ContentProcessing and
            // every network error to the console.
            NetProcessing.DisplayMsg = new UniExpNetwork.ExternalMsgDisplay(DisplayMsg);
            NetProcessing.ContentProcessing = new UniExpNetwork.ExternalContentProcessing(ContentProcessing);
            sUniExpTransceiver = this;
        }

        public void DisplayMsg(string MsgTxt)
        {
            Console.WriteLine(MsgTxt);
        }

        /// <summary>
        /// The checks use Contains on the whole text and run in this order, so, for example, a
        /// routed message whose text includes "NewClient#" is handled as a registration.
        /// </summary>
        public void ContentProcessing(string ContentTxt)
        {
            string DestinationIP = "";
            int DestinationPort = 0;
            string ClientName = "";
            ClientInfo objClientInfo = null;
            ClientInfo objInfo;
            int ClientIndex;

            if (!IfValid) return;

            if (string.IsNullOrEmpty(ContentTxt)) return;
            if (ContentTxt.Contains("NewClient#"))
            {
                // Everything after the first "#" is the client's key:value list.
                sUniExpTransceiver.AddClient(ContentTxt.Substring(ContentTxt.IndexOf("#") + 1));
                return;
            }
            if (ContentTxt.Contains("RemoveClient#"))
            {
                sUniExpTransceiver.RemoveClient(ContentTxt.Substring(ContentTxt.IndexOf("#") + 1));
                return;
            }
            // The sender names itself with "Name:" up to the next ";". If several entries share
            // that name, the last one in the list is used.
            if (ContentTxt.Contains("Name:"))
            {
                ClientName = ContentTxt.Substring(ContentTxt.IndexOf("Name:") + "Name:".Length);
                if (ClientName.Contains(";")) ClientName = ClientName.Substring(0, ClientName.IndexOf(";"));
                for (ClientIndex = 0; ClientIndex < ClientInfoList.Count; ClientIndex++)
                {
                    objInfo = ClientInfoList[ClientIndex];
                    if (objInfo.ClientName == ClientName)
                    {
                        DestinationIP = objInfo.ClientIP; DestinationPort = objInfo.ClientPort; objClientInfo = objInfo;
                    }
                }

            }
            if (ContentTxt.Contains("ReplyTest#"))
            {
                // Each timing message below needs a registered sender; otherwise it is dropped.
                if (string.IsNullOrEmpty(ClientName) || objClientInfo == null) return;
                objClientInfo.TestRepliedTime = DateTime.Now.ToString(DateTimeFormat);
                // One-way delay is half the round trip between sending "Test" in AddClient and
                // this reply; a difference of 40 ms gives 20.
                objClientInfo.EstimatedDelay = MyTools.CalTimeDiffInMS(objClientInfo.TestRepliedTime, objClientInfo.TestSentTime) / 2.0;
                return;
            }
            if (ContentTxt.Contains("QueryTransceiverTime#"))
            {
                if (string.IsNullOrEmpty(ClientName) || objClientInfo == null) return;
                // Answers go back to the sender's registered address and port, not to the
                // connection's source.
                NetProcessing.SendMessage(DestinationIP, DestinationPort, "ReplyTransceiverTime#" + DateTime.Now.ToString(DateTimeFormat));
                return;
            }
            if (ContentTxt.Contains("QueryNetworkTimeDelay#"))
            {
                if (string.IsNullOrEmpty(ClientName) || objClientInfo == null) return;
                NetProcessing.SendMessage(DestinationIP, DestinationPort, "ReplyNetworkTimeDelay#" + objClientInfo.EstimatedDelay.ToString("0.##"));
                return;
            }
            if (ContentTxt.Contains("ReplyLocalTime#"))
            {
                if (string.IsNullOrEmpty(ClientName) || objClientInfo == null) return;
                if (ContentTxt.Contains("CurrentTime:"))
                {
                    // Stores everything after "CurrentTime:" as text without parsing it.
                    objClientInfo.ClientTime = ContentTxt.Substring(ContentTxt.IndexOf("CurrentTime:") + "CurrentTime:".Length);
                }
                return;
            }

            // Only messages containing "[" are routed. Other unmatched text is dropped silently,
            // while a malformed bracketed message is reported.
            if (!ContentTxt.Contains("[")) return;
            UniExpMessageContent MessageObject = new UniExpMessageContent();
            if (MessageObject.SeparateMessage(ContentTxt) == 0)
            {
                DisplayMsg("Message with incorrect format:" + ContentTxt);
                return;
            }
            for (ClientIndex = 0; ClientIndex < ClientInfoList.Count; ClientIndex++)
            {
                objInfo = ClientInfoList[ClientIndex];
                // A type target reaches every client of that type, a name target only that client,
                // and an empty target any client.
                if (MessageObject.IfByType && objInfo.ClientType != MessageObject.TargetClientName) continue;
                if (!MessageObject.IfByType && !string.IsNullOrEmpty(MessageObject.TargetClientName) &&
                    MessageObject.TargetClientName != objInfo.ClientName) continue;
                // Master clients receive only FOR_MASTER messages or the variable commands
                // SetVariable, RemoveVariable and ResetVariable; even these still have to pass the
                // domain test below.
                if (objInfo.ClientType == "Master" && MessageObject.Domain != "FOR_MASTER" &&
                    MessageObject.Command != "SetVariable" &&
                    MessageObject.Command != "RemoveVariable" &&
                    MessageObject.Command != "ResetVariable") continue;


                // A client gets the message when the domain is FOR_ALL or MASTER_EVENT, when the
                // domain is empty and the client matches a type target, or when the client
                // subscribed to the domain. Since && binds tighter than ||, the third case is one
                // condition.
                if (MessageObject.Domain == "FOR_ALL" ||
                    MessageObject.Domain == "MASTER_EVENT" ||
                    string.IsNullOrEmpty(MessageObject.Domain) && MessageObject.IfByType && objInfo.ClientType == MessageObject.TargetClientName ||
                    objInfo.ClientDomains.Contains(MessageObject.Domain))
                {
                    if (sUniExpTransceiver.NetProcessing.Config.IfSendEstimatedTimeDelay)
                    {
                        // The suffix "[time][EstimatedDelay:x]" is appended to the original text;
                        // e.g. a delay of 20.5 is sent as "20.5" and 0 as "0".
                        NetProcessing.SendMessage(objInfo.ClientIP, objInfo.ClientPort, ContentTxt + "[" +
                            DateTime.Now.ToString(DateTimeFormat) + "][EstimatedDelay:" +
                            objInfo.EstimatedDelay.ToString("0.##") + "]");
                    }
                    else
                    {
                        NetProcessing.SendMessage(objInfo.ClientIP, objInfo.ClientPort, ContentTxt);
                    }
                }
            }
        }

        /// <summary>
        /// Registers a client from its key:value text, and ignores the message unless Type, Name,
        /// IP, Port and InterestedData are all present.
        /// </summary>
        private void AddClient(string ClientInfoTxt)
        {
            Dictionary<string, string> ReplyObject = new Dictionary<string, string>();
            MyTools.GetPairs(ReplyObject, ClientInfoTxt);
            if (!ReplyObject.ContainsKey("Type")) return;
            if (!ReplyObject.ContainsKey("Name")) return;
            if (!ReplyObject.ContainsKey("IP")) return;
            if (!ReplyObject.ContainsKey("Port")) return;
            if (!ReplyObject.ContainsKey("InterestedData")) return;

            string ClientName = ReplyObject["Name"];
            ClientInfo objClientInfo;
            int ClientInfoIndex;
            for (ClientInfoIndex = 0; ClientInfoIndex < ClientInfoList.Count; ClientInfoIndex++)
            {
                if (ClientInfoList[ClientInfoIndex].ClientName == ClientName) break;
            }
            // A known name keeps its type, IP and port, and only the new domain is added, without
            // duplicates, so one client can subscribe to several domains.
            if (ClientInfoIndex < ClientInfoList.Count)
            {
                objClientInfo = ClientInfoList[ClientInfoIndex];

            }
            else
            {
                objClientInfo = new ClientInfo();
                ClientInfoList.Add(objClientInfo);
                objClientInfo.ClientName = ClientName;
                objClientInfo.ClientType = ReplyObject["Type"];
                objClientInfo.ClientIP = ReplyObject["IP"];
                objClientInfo.ClientPort = Convert.ToInt32(ReplyObject["Port"]);
            }
            if (!objClientInfo.ClientDomains.Contains(ReplyObject["InterestedData"]))
                objClientInfo.ClientDomains.Add(ReplyObject["InterestedData"]);

            // Stamping before the send lets the ReplyTest handler measure the full round trip;
            // each registration restarts the measurement.
            objClientInfo.TestSentTime = DateTime.Now.ToString(DateTimeFormat);
            NetProcessing.SendMessage(objClientInfo.ClientIP, objClientInfo.ClientPort, "Test");
            
        }

        /// <summary>
        /// Removes one domain from the first client with that name that has it, and drops the
        /// client entry once no domains remain.
        /// </summary>
        private void RemoveClient(string ClientInfoTxt)
        {
            if (!ClientInfoTxt.Contains("Name:")) return;
            if (!ClientInfoTxt.Contains("InterestedData:")) return;
            string ClientName = MyTools.GetValueByNameFromPairsText(ClientInfoTxt, "Name");
            string DomainName = MyTools.GetValueByNameFromPairsText(ClientInfoTxt, "InterestedData");
            ClientInfo objClientInfo;
            for (int ClientInfoIndex = 0; ClientInfoIndex < ClientInfoList.Count; ClientInfoIndex++)
            {
                objClientInfo = ClientInfoList[ClientInfoIndex];
                if (objClientInfo.ClientName == ClientName && objClientInfo.ClientDomains.Contains(DomainName))
                {
                    objClientInfo.ClientDomains.Remove(DomainName);
                    if (objClientInfo.ClientDomains.Count == 0)
                    {
                        ClientInfoList.RemoveAt(ClientInfoIndex);
                        return;
                    }
                    else break;
                }
            }
            
        }

        /// <summary>
        /// Sets the listening address. The listener is bound only on the first Start, so this must
        /// be called before it.
        /// </summary>
        public void SetLocalInfo(string TransceiverIPTxt, int TransceiverPort)
        {
            LocalIP = TransceiverIPTxt;
            LocalPort = TransceiverPort;
            NetProcessing.LocalIP = LocalIP;
            NetProcessing.LocalPort = LocalPort;
        }
  
        public void Start()
        {
            if (IfToInit)
            {
                IfToInit = false;
                IfStarted = true;

                NetProcessing.LocalIP = LocalIP;
                NetProcessing.LocalPort = LocalPort;
                NetProcessing.Start();
            }
            else
            {
                if (IfStarted) return;

                IfStarted = true;
                NetProcessing.Resume();       
            }
        }

        public void Resume()
        {
            if (IfToInit)
            {
                Start();
            }
            else
            {
                if (!IfStarted)
                {
                    IfStarted = true;
                    NetProcessing.Resume();
                }
            }
        }

        /// <summary>
        /// Clears IfStarted and stops the network listener, which also ends its listen thread; Stop
        /// below does the same.
        /// </summary>
        public void Pause()
        {
            if (IfToInit) return;


            if (IfStarted)
            {
                IfStarted = false;

                NetProcessing.Pause();
            }
        }

        public void Stop()
        {
            if (IfToInit) return;


            if (IfStarted)
            {
                IfStarted = false;

                NetProcessing.Stop();
            }
        }
    }
}
