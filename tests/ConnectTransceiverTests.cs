/*
 * Shows the transceiver connection dialog for a client named P1 and checks several things. Its
 * title and prefilled IP must be right, and every label and button must have text and fit the
 * client area. IP edits must write straight into the network's config, and clicking Try must mark
 * the network connected and close the dialog.
 */
using System.Windows.Forms;
using UniExpCommon;
using Xunit;

namespace UniExpCommon.Tests
{
    public class ConnectTransceiverTests
    {
        [Fact]
        public void DialogShowsClientAndIPAndTryConnects()
        {
            UniExpNetwork Network = new UniExpNetwork(true);
            Network.LocalClientName = "P1";
            // Starts disconnected so the later IfConnected check shows the Try click set it.
            Network.IfConnected = false;
            ConnectTransceiver Form = new ConnectTransceiver();
            Form.netw = Network;
            Form.Show();
            Assert.Equal("数据转发器连接：P1", Form.Text);
            TextBox IPBox = (TextBox)Form.Controls["textBox_TransIP"];
            Assert.Equal("127.0.0.1", IPBox.Text);
            foreach (Control Item in Form.Controls)
            {
                if (!(Item is TextBox)) Assert.NotEqual("", Item.Text);
                Assert.True(Form.ClientRectangle.Contains(Item.Bounds), Item.Name);
            }

            IPBox.Text = "";
            Assert.Equal("", Network.Config.DataTransceiverIP);
            IPBox.Text = "127.0.0.1";
            Assert.Equal("127.0.0.1", Network.Config.DataTransceiverIP);

            ((Button)Form.Controls["btn_Try"]).PerformClick();
            Assert.True(Network.IfConnected);
            Assert.True(Form.IsDisposed);
        }
    }
}
