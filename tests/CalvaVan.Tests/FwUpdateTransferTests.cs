/*
 * Drives FwUpdateTransfer the way a device would. Poll sends the first chunk, and each OnFwPos
 * byte position sends the next chunk once the current one is done. OnPacketLoss resends from the
 * last reported position, and Poll resends after ResendAfter of silence. Each cmd_file command
 * reads write,fw,b64, then the total base64 length, the base64 offset of the chunk and its base64
 * text.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;

namespace CalvaVan.Tests
{
    public class FwUpdateTransferTests
    {
        private static readonly DateTime T0 = new DateTime(2024, 1, 1);

        private static byte[] Image(int length)
        {
            // Bytes vary with position, so a chunk taken from the wrong offset would not match.
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7)).ToArray();
        }

        private static FwUpdateTransfer FromBytes(byte[] data)
        {
            string path = Path.GetTempFileName();
            File.WriteAllBytes(path, data);
            var transfer = FwUpdateTransfer.FromFile(path);
            File.Delete(path);
            return transfer;
        }

        private static string[] Parts(System.Collections.Generic.Dictionary<string, string> setup)
        {
            return setup["cmd_file"].Split(',');
        }

        [Fact]
        public void FileGoesOutChunkByChunkAsTheDeviceReportsEachOne()
        {
            byte[] image = Image(7000);
            var transfer = FromBytes(image);
            string total = Convert.ToBase64String(image).Length.ToString();

            var sent = new[]
            {
                transfer.Poll(T0),
                transfer.OnFwPos(3000, T0),
                transfer.OnFwPos(6000, T0),
            };
            Assert.Null(transfer.Poll(T0));
            var last = transfer.OnFwPos(7000, T0);

            // The 7000 bytes make 9336 base64 characters; reports at 3000 and 6000 bytes give
            // offsets 4000 and 8000, since every 3 bytes are 4 characters.
            Assert.Equal(new[] { "0", "4000", "8000" }, sent.Select(s => Parts(s)[4]));
            Assert.All(sent, s => Assert.Equal(new[] { "write", "fw", "b64", total }, Parts(s).Take(4)));
            Assert.Equal(Convert.ToBase64String(image), string.Concat(sent.Select(s => Parts(s)[5])));
            // Reaching the file length yields a closing command whose offset equals the total and
            // whose data is empty.
            Assert.Equal("write,fw,b64," + total + "," + total + ",", last["cmd_file"]);
            Assert.True(transfer.IsSent);
            Assert.Equal(100, transfer.Percent);
            Assert.Null(transfer.Poll(T0.AddMinutes(1)));
        }

        [Theory]
        [InlineData(1500, 1500)]
        [InlineData(1502, 1500)]
        public void PacketLossResumesFromTheReportedPositionOnABase64Boundary(int fwPos, int resumeByte)
        {
            byte[] image = Image(7000);
            var transfer = FromBytes(image);
            transfer.Poll(T0);

            Assert.Null(transfer.OnFwPos(fwPos, T0));
            // A mid-chunk report sends nothing yet but moves Percent, for example 1500 * 100 /
            // 7000 = 21.
            Assert.Equal(fwPos * 100 / 7000, transfer.Percent);
            var resumed = Parts(transfer.OnPacketLoss(T0));

            // A report of 1502 is cut back to 1500, the last multiple of 3, so the offset is 1500
            // / 3 * 4 = 2000 and the text lines up with the whole file's encoding.
            Assert.Equal((resumeByte / 3 * 4).ToString(), resumed[4]);
            Assert.Equal(Convert.ToBase64String(image, resumeByte, FwUpdateTransfer.ChunkBytes), resumed[5]);
        }

        [Fact]
        public void SilentDeviceGetsTheChunkAgainFromTheLastReport()
        {
            var transfer = FromBytes(Image(7000));
            transfer.Poll(T0);
            transfer.OnFwPos(3000, T0);
            transfer.OnFwPos(4500, T0);

            Assert.Null(transfer.Poll(T0 + FwUpdateTransfer.ResendAfter - TimeSpan.FromSeconds(1)));
            // The timer counts from the last report at T0, and the resent chunk starts at byte
            // 4500, which is base64 offset 6000.
            Assert.Equal("6000", Parts(transfer.Poll(T0 + FwUpdateTransfer.ResendAfter))[4]);
        }

        [Fact]
        public void UnreadableOrEmptyFileGivesNoTransfer()
        {
            Assert.Null(FwUpdateTransfer.FromFile(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".bin")));
            Assert.Null(FromBytes(new byte[0]));
        }
    }
}
