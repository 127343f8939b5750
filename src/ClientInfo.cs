/*
 * Holds one registered client's record for the transceiver: its identity, address and subscribed
 * domains, plus the timing stamps and estimated one-way delay from the test exchange.
 */
using System.Collections.Generic;

namespace UniExpCommon
{
    public class ClientInfo
    {
        public string ClientType = "";
        public string ClientName = "";
        public string ClientIP = "";
        public int ClientPort = 60530;
        public List<string> ClientDomains = new List<string>();
        public double EstimatedDelay = 0;
        public string ClientTime = "";
        public string TestSentTime = "";
        public string TestRepliedTime = "";
    }
}
