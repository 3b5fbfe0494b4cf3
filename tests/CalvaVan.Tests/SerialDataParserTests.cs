/*
 * Tests SerialDataParser, which takes raw serial text through AddData and hands out parsed
 * SerialDataDesc results through Poll. Poll returns null when nothing is pending. The parser's
 * state is static, so each test first drains old results with PollAll.
 */
using System.Threading;
using Xunit;

namespace CalvaVan.Tests
{
    /// <summary>
    /// SerialDataParser keeps static state, so every test that feeds it runs in this one collection.
    /// </summary>
    [CollectionDefinition("serial", DisableParallelization = true)]
    public class SerialCollection
    {
    }

    [Collection("serial")]
    public class SerialDataParserTests
    {
        /// <summary>
        /// Calls Poll until it returns null and keeps the last result, which is null if nothing was
        /// pending.
        /// </summary>
        private static SerialDataParser.SerialDataDesc PollAll()
        {
            SerialDataParser.SerialDataDesc last = null;
            SerialDataParser.SerialDataDesc data;
            while ((data = SerialDataParser.Poll()) != null)
            {
                last = data;
            }
            return last;
        }

        [Fact]
        public void StatusAndConfigReachTheProgramAsOneSetup()
        {
            PollAll();
            // STATUS lines fill Status and DCFG lines fill Config, and only the text after the
            // first '=' becomes the value. So "apn=internet=x" gives apn → "internet=x". "modem
            // ready" comes after the block and lands in Log.
            string lines = "[SERIALSETUP]\r\nSTATUS: product=DCom\r\nSTATUS: fwv=v2.4.621\r\nDCFG: apn=internet=x\r\nSerialsetup finished\r\nmodem ready\r\n";
            // Chunks split in the middle of lines, as the serial port hands them over.
            for (int i = 0; i < lines.Length; i += 7)
            {
                SerialDataParser.AddData(lines.Substring(i, System.Math.Min(7, lines.Length - i)));
            }

            var data = SerialDataParser.Poll();

            Assert.NotNull(data);
            Assert.Equal("DCom", data.Status["product"]);
            Assert.Equal("v2.4.621", data.Status["fwv"]);
            Assert.Equal("internet=x", data.Config["apn"]);
            Assert.Equal(new[] { "modem ready" }, data.Log);
            // All of it arrives in one result, so a second Poll finds nothing.
            Assert.Null(SerialDataParser.Poll());
        }

        [Fact]
        public void StatusLinesOutsideASetupAreNeitherParsedNorLogged()
        {
            PollAll();
            // Outside a setup block, the STATUS line is not parsed and the "I (123)" line is not
            // logged, leaving only "hello" in Log.
            SerialDataParser.AddData("STATUS: product=DCom\nI (123) wifi: start\nhello\n");

            var data = SerialDataParser.Poll();

            Assert.Empty(data.Status);
            Assert.Equal(new[] { "hello" }, data.Log);
        }

        [Fact]
        public void FirmwarePositionIsDeliveredOnItsOwnAndPacketLossEmptiesTheSendQueue()
        {
            PollAll();
            // Queues a pending send. The device's "File packet loss" line is expected to clear
            // this list, while "FW: 4096" becomes Status["fwPos"].
            SerialDataParser.sendSerialDataList.Add("[SERIALSETUP]\ncmd_file=...\n[END]\n");
            SerialDataParser.AddData("FW: 4096\nFile packet loss\n");

            var data = SerialDataParser.Poll();

            Assert.Equal("4096", data.Status["fwPos"]);
            Assert.Empty(SerialDataParser.sendSerialDataList);
        }
    }
}
