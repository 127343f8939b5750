/*
 * Exercises the network class end to end. A started instance receives its own sends and raw TCP
 * texts, refuses connections while paused and accepts them again after resume. A send to a closed
 * transceiver port must open the connection dialog only once. With no transceiver required, sent
 * text goes straight to the content callback.
 */
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using UniExpCommon;
using Xunit;

namespace UniExpCommon.Tests
{
    public class NetworkTests
    {
        /// <summary>
        /// Polls for about one second, 50 tries 20 ms apart, and returns false rather than hanging;
        /// the lock matches the one in the callback so reads and adds don't overlap.
        /// </summary>
        private static bool WaitFor(List<string> ReceivedList, string ContentTxt)
        {
            for (int i = 0; i < 50; i++)
            {
                lock (ReceivedList) if (ReceivedList.Contains(ContentTxt)) return true;
                Thread.Sleep(20);
            }
            return false;
        }

        [Fact]
        public void StartedNetworkHandsOnTextsUntilPausedAndAgainAfterResume()
        {
            List<string> ReceivedList = new List<string>();
            UniExpNetwork Network = new UniExpNetwork(true);
            Network.LocalPort = 61010;
            // Listening and transceiver ports are the same, so SendMessage without an address
            // loops back to this instance.
            Network.Config.DataTransceiverPort = 61010;
            Network.ContentProcessing = ContentTxt => { lock (ReceivedList) ReceivedList.Add(ContentTxt); };
            Network.Start();
            try
            {
                Network.SendMessage("Hello");
                Assert.True(WaitFor(ReceivedList, "Hello"));

                using (TcpClient Sender = new TcpClient("127.0.0.1", 61010))
                {
                    StreamWriter SW = new StreamWriter(Sender.GetStream());
                    SW.Write("[Speed][]"); SW.Flush();
                    // The pause splits the text over two writes; the expected single item shows
                    // the receiver joins everything read before the connection closes.
                    Thread.Sleep(300);
                    SW.Write("SetSpeed#50"); SW.Flush();
                }
                Assert.True(WaitFor(ReceivedList, "[Speed][]SetSpeed#50"));

                Network.Pause();
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 61010));
                // Sent while paused, this text must never arrive, which the final DoesNotContain
                // checks only after Again has come in.
                Network.SendMessage("127.0.0.1", 61010, "Lost");

                Network.Resume();
                Network.SendMessage("127.0.0.1", 61010, "Again");
                Assert.True(WaitFor(ReceivedList, "Again"));
                Assert.DoesNotContain("Lost", ReceivedList);
            }
            finally
            {
                Network.Stop();
            }
        }

        [Fact]
        public void FailedSendOpensTheDialogOnceWhenTheTransceiverPortStaysClosed()
        {
            // The file is restored in finally, so whatever the send path writes to Config.txt
            // doesn't leak into other tests.
            string OriginalTxt = File.ReadAllText("Config.txt");
            UniExpNetwork Network = new UniExpNetwork();
            Network.Config.DataTransceiverPort = 61011;
            TcpListener LateTransceiver = new TcpListener(IPAddress.Loopback, 61011);
            int DialogCount = 0;
            // A Forms timer ticks on this thread only while a message loop runs, so its handler
            // can reach dialogs shown during SendMessage.
            System.Windows.Forms.Timer Clicker = new System.Windows.Forms.Timer();
            Clicker.Interval = 100;
            Clicker.Tick += (sender, e) =>
            {
                foreach (Form Item in Application.OpenForms)
                {
                    // The Tag marks dialogs already handled, so each is counted and clicked once;
                    // opening the port at a second dialog would let a retry succeed with the count
                    // at 2, failing the assert.
                    if (!(Item is ConnectTransceiver) || Item.Tag != null) continue;
                    Item.Tag = ++DialogCount;
                    if (DialogCount == 2) LateTransceiver.Start();
                    ((Button)Item.Controls["btn_Try"]).PerformClick();
                    return;
                }
            };
            Clicker.Start();
            try
            {
                Network.SendMessage("Hello");
                Assert.Equal(1, DialogCount);
            }
            finally
            {
                Clicker.Stop();
                LateTransceiver.Stop();
                File.WriteAllText("Config.txt", OriginalTxt);
            }
        }

        [Fact]
        public void WithoutTransceiverSendMessageHandsTextStraightOn()
        {
            List<string> ReceivedList = new List<string>();
            UniExpNetwork Network = new UniExpNetwork();
            Assert.True(Network.IfConnected);
            Network.IfTransceiverRequired = false;
            Network.ContentProcessing = ContentTxt => ReceivedList.Add(ContentTxt);
            // No wait is needed: the assert right after shows the text reached the callback within
            // the call.
            Network.SendMessage("[Speed][]SetSpeed#50");
            Assert.Equal(new[] { "[Speed][]SetSpeed#50" }, ReceivedList);
        }
    }
}
