/*
 * Checks config loading and saving against Config.txt, restoring the file afterwards. Also checks
 * how message texts of the form [Domain][Target]Command#Content[Additional are split or refused.
 */
using System.IO;
using System.Reflection;
using UniExpCommon;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UniExpCommon.Tests
{
    /// <summary>
    /// Tests in this assembly run one at a time, as several rewrite Config.txt and bind fixed
    /// ports.
    /// </summary>
    public class SettingsAndMessageTests
    {
        [Fact]
        public void ConfigSkipsCommentsLoadsEveryKeyAndSavesItBack()
        {
            string OriginalTxt = File.ReadAllText("Config.txt");
            try
            {
                // The text mixes lines starting with // or &, a blank line, spaces around
                // separators and a trailing // comment. The asserts expect only the values of the
                // plain key lines, with Yes read as true and DataTransceiver giving both IP and
                // port.
                File.WriteAllText("Config.txt", "// DataTransceiver:1:1\n&ClientPort:1\n\nDataTransceiver: 127.0.0.1 : 61000\n" +
                    "ClientPort:61001 // client\nSimulatorPort:61002\nMasterPort:61003\nListeningInterval:50\n" +
                    "IfSendEstimatedTimeDelay:Yes\nIfLocalWork:Yes\n");
                UniExpConfig Config = new UniExpConfig();
                Assert.Equal("127.0.0.1", Config.DataTransceiverIP);
                Assert.Equal(61000, Config.DataTransceiverPort);
                Assert.Equal(61001, Config.ClientPort);
                Assert.Equal(61002, Config.SimulatorPort);
                Assert.Equal(61003, Config.MasterPort);
                Assert.Equal(50, Config.ListeningInterval);
                Assert.True(Config.IfSendEstimatedTimeDelay);
                Assert.True(Config.IfLocalWork);

                Config.DataTransceiverIP = "localhost";
                Config.IfSendEstimatedTimeDelay = false;
                Assert.True(Config.SaveConfig());
                UniExpConfig Loaded = new UniExpConfig();
                // Comparing every public field by reflection catches any field SaveConfig leaves
                // out, not just the two changed ones.
                foreach (FieldInfo Field in typeof(UniExpConfig).GetFields())
                    Assert.Equal(Field.GetValue(Config), Field.GetValue(Loaded));
            }
            finally
            {
                File.WriteAllText("Config.txt", OriginalTxt);
            }
        }

        [Fact]
        public void SeparateMessageSplitsEachPart()
        {
            UniExpMessageContent Message = new UniExpMessageContent();
            // AdditionalContent is everything after the first [ that follows the content, so the
            // rest keeps its inner ][ and has no trailing bracket.
            Assert.Equal(1, Message.SeparateMessage("[Speed][P1]SetSpeed#50[2026-01-01 00:00:00:000000][EstimatedDelay:3"));
            Assert.Equal("Speed", Message.Domain);
            Assert.Equal("P1", Message.TargetClientName);
            Assert.False(Message.IfByType);
            Assert.Equal("SetSpeed", Message.Command);
            Assert.Equal("50", Message.CommandContent);
            Assert.Equal("2026-01-01 00:00:00:000000][EstimatedDelay:3", Message.AdditionalContent);

            // With no # the content is empty, a Simulator target sets IfByType where P1 did not,
            // and AdditionalContent from the previous parse is cleared.
            Assert.Equal(1, Message.SeparateMessage("[][Simulator]Reset"));
            Assert.Equal("", Message.Domain);
            Assert.True(Message.IfByType);
            Assert.Equal("Reset", Message.Command);
            Assert.Equal("", Message.CommandContent);
            Assert.Equal("", Message.AdditionalContent);

            Assert.Equal(1, Message.SeparateMessage("[Speed][]SetSpeed#50"));
            Assert.Equal("", Message.TargetClientName);
            Assert.Equal("50", Message.CommandContent);
            Assert.Equal("", Message.AdditionalContent);
        }

        [Fact]
        public void SeparateMessageRefusesOtherTexts()
        {
            UniExpMessageContent Message = new UniExpMessageContent();
            // Return 0 marks a refused text: an unclosed bracket, a space between the two bracket
            // groups, or an unclosed target bracket.
            Assert.Equal(0, Message.SeparateMessage("[abc"));
            Assert.Equal(0, Message.SeparateMessage("[Speed] [P1]Cmd"));
            Assert.Equal(0, Message.SeparateMessage("[Speed][P1Cmd"));
        }
    }
}
