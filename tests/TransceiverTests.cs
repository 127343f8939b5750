/*
 * Drives the transceiver's content handling directly and checks what reaches four TCP listeners on
 * ports 61021 to 61024, which act as clients P1, P2, S1 and M1. xUnit builds a new instance for
 * each test, so each test gets a fresh transceiver and fresh listeners, and Dispose stops them.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using UniExpCommon;
using Xunit;

namespace UniExpCommon.Tests
{
    public class TransceiverTests : IDisposable
    {
        private UniExpTransceiver Transceiver = new UniExpTransceiver();
        private TcpListener P1 = StartClient(61021);
        private TcpListener P2 = StartClient(61022);
        private TcpListener S1 = StartClient(61023);
        private TcpListener M1 = StartClient(61024);

        private static TcpListener StartClient(int Port)
        {
            TcpListener Client = new TcpListener(System.Net.IPAddress.Loopback, Port);
            Client.Start();
            return Client;
        }

        private static string Receive(TcpListener Client)
        {
            // Waits up to about one second for a connection and returns null if none came; each
            // message is expected on its own connection, read until the sender closes it.
            for (int i = 0; i < 50 && !Client.Pending(); i++) Thread.Sleep(20);
            if (!Client.Pending()) return null;
            using (TcpClient tcClient = Client.AcceptTcpClient())
            using (StreamReader SR = new StreamReader(tcClient.GetStream()))
                return SR.ReadToEnd();
        }

        private void Register(string Type, string Name, int Port, string Domain)
        {
            Transceiver.ContentProcessing("NewClient#Type:" + Type + ";Name:" + Name + ";IP:127.0.0.1;Port:" + Port + ";InterestedData:" + Domain);
        }

        /// <summary>
        /// Sends ContentTxt and checks which clients got it
        /// </summary>
        private void Route(string ContentTxt, params TcpListener[] Targets)
        {
            Transceiver.ContentProcessing(ContentTxt);
            foreach (TcpListener Client in new[] { P1, P2, S1, M1 })
            {
                // Targets must get exactly the sent text; the others are checked without waiting,
                // so the send is expected to be done when ContentProcessing returns.
                if (Array.IndexOf(Targets, Client) >= 0) Assert.Equal(ContentTxt, Receive(Client));
                else Assert.False(Client.Pending(), ContentTxt);
            }
        }

        public void Dispose()
        {
            foreach (TcpListener Client in new[] { P1, P2, S1, M1 }) Client.Stop();
        }

        [Fact]
        public void NewClientIsRegisteredAndTested()
        {
            Register("Participant", "P1", 61021, "Speed");
            // Each registration, even a repeat, is answered with a Test message to the client's
            // port.
            Assert.Equal("Test", Receive(P1));
            Register("Participant", "P1", 61021, "Angle");
            Assert.Equal("Test", Receive(P1));
            // A second registration under the same name adds its domain to the one entry instead
            // of making a new client.
            ClientInfo Info = Assert.Single(Transceiver.ClientInfoList);
            Assert.Equal("Participant", Info.ClientType);
            Assert.Equal(61021, Info.ClientPort);
            Assert.Equal(new[] { "Speed", "Angle" }, Info.ClientDomains);
        }

        [Fact]
        public void RoutedMessagesReachTheClientsTheyAreFor()
        {
            Register("Participant", "P1", 61021, "Speed");
            Register("Participant", "P2", 61022, "Angle");
            Register("Simulator", "S1", 61023, "Speed");
            Register("Master", "M1", 61024, "FOR_MASTER");
            foreach (TcpListener Client in new[] { P1, P2, S1, M1 }) Assert.Equal("Test", Receive(Client));

            // Empty target: every client holding the Speed domain, here P1 and S1.
            Route("[Speed][]SetSpeed#50", P1, S1);
            Route("[Speed][S1]SetSpeed#50", S1);
            // A type name as target narrows Speed to Participants, so P2, which holds Angle, is
            // left out.
            Route("[Speed][Participant]SetSpeed#50", P1);
            // Empty domain with a Participant target reaches both participants whatever their
            // domains.
            Route("[][Participant]Reset", P1, P2);
            // FOR_ALL and MASTER_EVENT skip the Master, except the SetVariable command, which
            // reaches M1 as well.
            Route("[FOR_ALL][]Reset", P1, P2, S1);
            Route("[MASTER_EVENT][]Start", P1, P2, S1);
            Route("[FOR_ALL][]SetVariable#A:1", P1, P2, S1, M1);
            Route("[FOR_MASTER][]Log#x", M1);
        }

        [Fact]
        public void EstimatedTimeDelayIsAppendedWhenSet()
        {
            Register("Participant", "P1", 61021, "Speed");
            // Drains the Test message so the next Receive gets the forwarded text.
            Receive(P1);
            Transceiver.NetProcessing.Config.IfSendEstimatedTimeDelay = true;
            Transceiver.ContentProcessing("[Speed][]SetSpeed#50");
            UniExpMessageContent Message = new UniExpMessageContent();
            Assert.Equal(1, Message.SeparateMessage(Receive(P1)));
            Assert.Equal("50", Message.CommandContent);
            // With no ReplyTest measured yet the estimate is 0; the appended part is a bracketed
            // time stamp followed by EstimatedDelay, and the time is parsed below in the
            // transceiver's format.
            Assert.EndsWith("][EstimatedDelay:0]", Message.AdditionalContent);
            DateTime.ParseExact(Message.AdditionalContent.Substring(0, Message.AdditionalContent.IndexOf("]")),
                Transceiver.DateTimeFormat, CultureInfo.InvariantCulture);
        }

        [Fact]
        public void QueriesAreAnsweredToTheAskingClient()
        {
            Register("Participant", "P1", 61021, "Speed");
            Receive(P1);
            // The pause before ReplyTest must show as an estimated delay of at least 20 ms.
            Thread.Sleep(40);
            Transceiver.ContentProcessing("ReplyTest#Name:P1");
            Assert.True(Transceiver.ClientInfoList[0].EstimatedDelay >= 20);

            Transceiver.ContentProcessing("QueryNetworkTimeDelay#Name:P1");
            // The delay is formatted with at most two decimals, e.g. 41.567 becomes 41.57.
            Assert.Equal("ReplyNetworkTimeDelay#" + Transceiver.ClientInfoList[0].EstimatedDelay.ToString("0.##"), Receive(P1));

            Transceiver.ContentProcessing("QueryTransceiverTime#Name:P1");
            string ReplyTxt = Receive(P1);
            Assert.StartsWith("ReplyTransceiverTime#", ReplyTxt);
            DateTime.ParseExact(ReplyTxt.Substring(ReplyTxt.IndexOf("#") + 1), Transceiver.DateTimeFormat, CultureInfo.InvariantCulture);

            // The value holds colons yet must be stored whole as ClientTime.
            Transceiver.ContentProcessing("ReplyLocalTime#Name:P1;CurrentTime:2026-12-13 10:00:00:000001");
            Assert.Equal("2026-12-13 10:00:00:000001", Transceiver.ClientInfoList[0].ClientTime);
        }

        [Fact]
        public void RemoveClientDropsADomainAndTheClientWithItsLast()
        {
            Register("Participant", "P1", 61021, "Speed");
            Register("Participant", "P1", 61021, "Angle");
            // Removing one domain keeps the entry; removing its last domain drops the client.
            Transceiver.ContentProcessing("RemoveClient#Name:P1;InterestedData:Speed");
            Assert.Equal(new[] { "Angle" }, Transceiver.ClientInfoList[0].ClientDomains);
            Transceiver.ContentProcessing("RemoveClient#Name:P1;InterestedData:Angle");
            Assert.Empty(Transceiver.ClientInfoList);
        }

        [Fact]
        public void MessageInWrongFormatIsReported()
        {
            StringWriter Output = new StringWriter();
            TextWriter OriginalOut = Console.Out;
            Console.SetOut(Output);
            try
            {
                Transceiver.ContentProcessing("[abc");
            }
            finally
            {
                // Console output is restored in finally so later tests don't write into the
                // captured writer.
                Console.SetOut(OriginalOut);
            }
            Assert.Equal("Message with incorrect format:[abc" + Environment.NewLine, Output.ToString());
        }

        [Fact]
        public void StartedTransceiverRelaysUntilPausedAndAgainAfterResume()
        {
            Transceiver.SetLocalInfo("127.0.0.1", 61020);
            Transceiver.Start();
            try
            {
                using (TcpClient Sender = new TcpClient("127.0.0.1", 61020))
                using (StreamWriter SW = new StreamWriter(Sender.GetStream()))
                    SW.Write("NewClient#Type:Participant;Name:P1;IP:127.0.0.1;Port:61021;InterestedData:Speed");
                Assert.Equal("Test", Receive(P1));

                Transceiver.Pause();
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 61020));
                Transceiver.Resume();
                // The transceiver's own network sends to its listening port, and the text is
                // routed to P1 as in direct handling.
                Transceiver.NetProcessing.SendMessage("127.0.0.1", 61020, "[Speed][]SetSpeed#50");
                Assert.Equal("[Speed][]SetSpeed#50", Receive(P1));
            }
            finally
            {
                Transceiver.Stop();
            }
        }
    }
}
