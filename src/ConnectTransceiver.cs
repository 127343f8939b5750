/*
 * Modal dialog for re-entering the transceiver address when it cannot be pinged: edits go straight
 * into the owning UniExpNetwork's Config, and a successful ping marks that network connected and
 * closes the dialog.
 */
using System;
using System.Windows.Forms;

namespace UniExpCommon
{
    public partial class ConnectTransceiver : System.Windows.Forms.Form
    {
        /// <summary>
        /// Must be assigned before the form is shown, because Load dereferences it.
        /// </summary>
        public UniExpNetwork netw;

        public ConnectTransceiver()
        {
            InitializeComponent();
        }

        private void textBox_TransIP_TextChanged(object sender, EventArgs e)
        {
            if (netw != null)
            {
                netw.Config.DataTransceiverIP = textBox_TransIP.Text;
            }
        }

        private void btn_Try_Click(object sender, EventArgs e)
        {
            if (UniExpNetwork.PingIpOrDomainName(netw.Config.DataTransceiverIP))
            {
                netw.IfConnected = true;
                Close();
            }
            else
            {
                MessageBox.Show("仍然连不通。");
            }
        }

        private void ConnectTransceiver_Load(object sender, EventArgs e)
        {
            this.Text = "数据转发器连接：" + netw.LocalClientName;
            textBox_TransIP.Text = netw.Config.DataTransceiverIP;
        }
    }
}
