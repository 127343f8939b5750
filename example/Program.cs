/*
 * Console demo that runs either a data transceiver or a client, chosen by the first argument. The
 * transceiver binds to the local IP and the configured transceiver port. The client uses the
 * configured client port and writes both received content and status messages to the console.
 */
using System;
using UniExpCommon;

namespace Example
{
    class Program
    {
        static void Main(string[] args)
        {
            string LineTxt;
            if (args.Length > 0 && args[0] == "transceiver")
            {
                UniExpTransceiver Transceiver = new UniExpTransceiver();
                Transceiver.SetLocalInfo(Transceiver.NetProcessing.LocalIP, Transceiver.NetProcessing.Config.DataTransceiverPort);
                Transceiver.Start();
                // Reads commands until an empty line or end of input; lines other than pause and
                // resume are ignored.
                while (!string.IsNullOrEmpty(LineTxt = Console.ReadLine()))
                {
                    if (LineTxt == "pause") Transceiver.Pause();
                    if (LineTxt == "resume") Transceiver.Resume();
                }
                Transceiver.Stop();
            }
            else if (args.Length > 0 && args[0] == "client")
            {
                UniExpNetwork Network = new UniExpNetwork();
                Network.LocalPort = Network.Config.ClientPort;
                Network.ContentProcessing = new UniExpNetwork.ExternalContentProcessing(Console.WriteLine);
                Network.DisplayMsg = new UniExpNetwork.ExternalMsgDisplay(Console.WriteLine);
                Network.Start();
                while ((LineTxt = Console.ReadLine()) != null) Network.SendMessage(LineTxt);
                Network.Stop();
            }
            else Console.WriteLine("Usage: mono Example.exe transceiver|client");
        }
    }
}
