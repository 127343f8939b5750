/*
 * Moves text messages over TCP, one message per connection. A background thread polls a shared
 * static listener and hands each fully read message to the ContentProcessing callback, while
 * SendMessage opens a connection, writes the text and closes it. The most recently constructed
 * instance is kept in sUniExpNetwork, and the static Listening loop reads its flags, callbacks and
 * interval through it. Constructors load the config and check that the transceiver answers a ping,
 * opening a dialog to correct its address when it does not.
 */
using System;
using System.Text;
using System.Net.Sockets;
using System.Threading;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Net.NetworkInformation;

namespace UniExpCommon
{
    public class UniExpNetwork
    {
        /// <summary>
        /// Callbacks set by the owner: received messages go to ContentProcessing and errors to
        /// DisplayMsg. Either may be null, in which case it is skipped.
        /// </summary>
        public delegate void ExternalContentProcessing(string ContentTxt);
        public delegate void ExternalMsgDisplay(string MsgTxt);

        /// <summary>
        /// Static, so all instances share one listener; it is created only by the first successful
        /// Start.
        /// </summary>
        public static TcpListener Listener = null;
        public static bool ListenerActive = false;
        public Thread ListenThread;

        public UniExpConfig Config = new UniExpConfig();
        public bool IfConnected = false;
        public bool IfStarted = false;
        public bool IfTransceiverRequired = true;
        /// <summary>
        /// True until the listener has been created; while it is true, Pause and Stop do nothing.
        /// </summary>
        public bool IfToInit = true;
        /// <summary>
        /// Set during the single retry in SendMessage, so a second failure does not reopen the
        /// dialog and recurse.
        /// </summary>
        private bool IfRetrying = false;

        public string LocalClientName = "";
        public int LocalPort = 60530;
        public string LocalIP = "127.0.0.1";
        public int RemotePort = 60525;
        public string RemoteIP = "127.0.0.1";
        public DateTime TransceiverTime = DateTime.Now;

        public double EstimatedDelay = 0;
        public bool IfWorkingForTransceiver = false;
        public static UniExpNetwork sUniExpNetwork;

        /// <summary>
        /// Used by Transceiver
        /// </summary>
        public ExternalContentProcessing ContentProcessing;
        /// <summary>
        /// Used by Transceiver
        /// </summary>
        public ExternalMsgDisplay DisplayMsg;

        public UniExpNetwork()
        {
            sUniExpNetwork = this;
         
            // Config has already been loaded here by the field initializer, so IfLocalWork comes
            // from Config.txt.
            if (!Config.IfLocalWork) LocalIP = GetLocalIP();
            if (PingIpOrDomainName(Config.DataTransceiverIP))
            {
                IfConnected = true;
            }
            else
            {
                // Opens the modal address dialog, which blocks construction until it is closed.
                if(IfTransceiverRequired) CorrectNetworking();
            }
        }

        /// <summary>
        /// With IfTransceiver true, the instance is the transceiver itself: it needs no remote
        /// transceiver, takes its own address as the transceiver address and counts as connected
        /// without pinging.
        /// </summary>
        public UniExpNetwork(bool IfTransceiver)
        {
            sUniExpNetwork = this;

            if (!Config.IfLocalWork) LocalIP = GetLocalIP();
            IfWorkingForTransceiver = IfTransceiver;
            if (IfWorkingForTransceiver) IfTransceiverRequired = false;

            if (IfWorkingForTransceiver && LocalIP != Config.DataTransceiverIP)
            {
                Config.DataTransceiverIP = LocalIP;
            }

            if (IfWorkingForTransceiver || PingIpOrDomainName(Config.DataTransceiverIP))
            {
                IfConnected = true;
            }
            else
            {
                if (IfTransceiverRequired) CorrectNetworking();
            }
        }

        public void Start()
        {
            if (IfToInit)
            {
                try
                {
                    // Binds to LocalIP and LocalPort, so callers must set them before the first
                    // Start. A failure is reported and IfToInit stays true, so a later Start
                    // retries.
                    UniExpNetwork.Listener = new TcpListener(IPAddress.Parse(LocalIP), LocalPort);
                    UniExpNetwork.Listener.Start();
                    UniExpNetwork.ListenerActive = true;
                }
                catch (Exception ex)
                {
                    if (DisplayMsg != null) DisplayMsg.Invoke(ex.Message);
                    return;
                }

                IfToInit = false;
                IfStarted = true;
                ListenThread = new Thread(Listening);
                ListenThread.IsBackground = true;
                ListenThread.Start();
            }
            else
            {
                // Later calls restart the existing listener and start a fresh listen thread,
                // unless one is already running.
                if (IfStarted) return;

                IfStarted = true;
                UniExpNetwork.Listener.Start();
                UniExpNetwork.ListenerActive = true;
                ListenThread = new Thread(Listening);
                ListenThread.IsBackground = true;
                ListenThread.Start();
            }
        }

        /// <summary>
        /// Same as Start: creates the listener on first use, otherwise restarts it if it is
        /// stopped.
        /// </summary>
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

                    UniExpNetwork.Listener.Start();
                    UniExpNetwork.ListenerActive = true;
                    ListenThread = new Thread(Listening);
                    ListenThread.IsBackground = true;
                    ListenThread.Start();
                }
            }
        }

        /// <summary>
        /// Stopping the listener and clearing IfStarted both make the listen loop return. The wait
        /// then polls every 100 ms while the thread is in the Running state.
        /// </summary>
        public void Pause()
        {
            if (IfToInit) return;
            if (!IfStarted) return;

            if (UniExpNetwork.Listener != null)
            {
                Listener.Stop();
                UniExpNetwork.ListenerActive = false;
            }
            IfStarted = false;

            while (ListenThread.ThreadState == ThreadState.Running) Thread.Sleep(100);

        }

        public void Stop()
        {
            if (IfToInit) return;
            if (!IfStarted) return;

            if (UniExpNetwork.Listener != null)
            {
                Listener.Stop();
                UniExpNetwork.ListenerActive = false;
            }
            IfStarted = false;

            while (ListenThread.ThreadState == ThreadState.Running) Thread.Sleep(100);

        }

        /// <summary>
        /// Polls instead of blocking on AcceptTcpClient, so a cleared flag is seen within one
        /// ListeningInterval.
        /// </summary>
        private static void Listening()
        {
            TcpClient tcClient = null;
            StreamReader SR = null;
            NetworkStream dataStream = null;

            string RecievedTxtMessage = "";

            while (sUniExpNetwork.IfStarted)
            {
                if (!UniExpNetwork.ListenerActive)
                {
                    return;
                }

                if (UniExpNetwork.Listener.Pending())
                {
                    RecievedTxtMessage = "";
                    try
                    {
                        tcClient = UniExpNetwork.Listener.AcceptTcpClient();   //Accept connect request

                        sUniExpNetwork.RemoteIP = ((IPEndPoint)tcClient.Client.RemoteEndPoint).Address.ToString();
                        dataStream = tcClient.GetStream();
                        SR = new StreamReader(dataStream);

                        // ReadToEnd returns only when the sender closes its side, which
                        // SendMessage does right after writing.
                        RecievedTxtMessage = SR.ReadToEnd();

                        SR.Close();
                        SR = null;

                        dataStream.Close();
                        dataStream = null;

                        tcClient.Close();
                        tcClient = null;
                    }
                    catch (Exception ex)
                    {
                        if (sUniExpNetwork.DisplayMsg != null) sUniExpNetwork.DisplayMsg.Invoke(ex.Message);
                        if (SR != null) SR.Close();
                        if (dataStream != null) dataStream.Close();
                        if (tcClient != null) tcClient.Close();
                    }

                    // The callback runs on this listener thread after the connection is closed,
                    // and the next connection waits until it returns. A read that throws before
                    // ReadToEnd returns delivers nothing.
                    if (!string.IsNullOrEmpty(RecievedTxtMessage) && sUniExpNetwork.ContentProcessing != null)
                        sUniExpNetwork.ContentProcessing.Invoke(RecievedTxtMessage);
                }

                Thread.Sleep(sUniExpNetwork.Config.ListeningInterval);
            }
        }

        /// <summary>
        /// Sends ContentTxt as the whole content of one connection; empty text is dropped.
        /// </summary>
        public void SendMessage(string DestinationIP, int DestinationPort, string ContentTxt)
        {
            if (string.IsNullOrEmpty(ContentTxt)) return;
            // Without a transceiver, the message is handed straight to the local ContentProcessing
            // instead of going over the network.
            if (!IfTransceiverRequired && !IfWorkingForTransceiver)
            {
                if (sUniExpNetwork.ContentProcessing != null) sUniExpNetwork.ContentProcessing.Invoke(ContentTxt);

                return;
            }

            TcpClient tcClient = null;
            NetworkStream dataStream = null;
            StreamWriter writeStream = null;
            try
            {
                tcClient = new TcpClient(DestinationIP, DestinationPort);
                dataStream = tcClient.GetStream(); //与服务器通信的唯一通道dataStream
                writeStream = new StreamWriter(dataStream); //用于向服务器发送字符串的writeStream

                writeStream.Write(ContentTxt); writeStream.Flush();

                writeStream.Close();
                dataStream.Close();
                tcClient.Close();

            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                if (writeStream != null) writeStream.Close();
                if (dataStream != null) dataStream.Close();
                if (tcClient != null) tcClient.Close();

                // On failure, unless the text contains "RemoveClient" or a retry is already
                // running, the address dialog opens and the message is sent once more. The retry
                // goes to the configured transceiver address rather than to DestinationIP.
                if (!ContentTxt.Contains("RemoveClient") && IfTransceiverRequired && !IfRetrying)
                {
                    CorrectNetworking();
                    IfRetrying = true;
                    SendMessage(ContentTxt);
                    IfRetrying = false;
                }
            }
        }

        /// <summary>
        /// Sends to the transceiver address and port from Config.
        /// </summary>
        public void SendMessage(string ContentTxt)
        {
            string DestinationIP;
            int DestinationPort;

            DestinationIP = Config.DataTransceiverIP;
            DestinationPort = Config.DataTransceiverPort;

            SendMessage(DestinationIP, DestinationPort, ContentTxt);
        }

        public static string GetLocalIP()
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.IP);
            string localhostIP = "127.0.0.1";
            try
            {
                socket.Connect("8.8.8.8", 65530);
                IPEndPoint endPoint = socket.LocalEndPoint as IPEndPoint;
                localhostIP = endPoint.Address.ToString();
            }
            catch (Exception)
            {
            }
            socket.Close();
            return localhostIP;
        }

        /// <summary>
        /// True only for a Success reply within 120 ms. An empty payload is sent, and any
        /// exception, such as an unresolvable name, gives false.
        /// </summary>
        public static bool PingIpOrDomainName(string strIpOrDName)
        {
            try
            {
                Ping objPingSender = new Ping();
                PingOptions objPinOptions = new PingOptions();
                objPinOptions.DontFragment = true;
                string data = "";
                byte[] buffer = System.Text.Encoding.UTF8.GetBytes(data);
                int intTimeout = 120;
                PingReply objPinReply = objPingSender.Send(strIpOrDName, intTimeout, buffer, objPinOptions);
                string strInfo = objPinReply.Status.ToString();
                if (strInfo == "Success")
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Saves the config whether or not the dialog reached the transceiver, so any address typed
        /// in persists.
        /// </summary>
        public void CorrectNetworking()
        {
            ConnectTransceiver form = new ConnectTransceiver();
            form.netw = this;
            form.ShowDialog();

            Config.SaveConfig();
        }
    }

}
