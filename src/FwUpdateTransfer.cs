using System;
using System.Collections.Generic;
using System.IO;

namespace CalvaVan
{
    /// <summary>
    /// Paces a serial firmware update: which setup goes out next, given the device's "FW: pos"
    /// reports (status key fwPos, taken as the number of firmware bytes the device has received).
    /// The chunks use the cmd_file form of the voice-file upload, "write,name,b64,total,offset,data",
    /// where total and offset count Base64 characters and a last write with offset = total and no
    /// data closes the file. The name "fw" makes the device take the file as its new firmware.
    /// Only one chunk is out at a time: the next one is queued when fwPos shows the previous one
    /// arrived.
    /// </summary>
    internal class FwUpdateTransfer
    {
        /// <summary>
        /// Bytes per chunk: a multiple of 3, so each chunk's Base64 text is a piece of the whole
        /// file's Base64 text (4000 characters, the chunk size of the voice-file upload).
        /// </summary>
        public const int ChunkBytes = 3000;
        /// <summary>
        /// A chunk with no fwPos report for this long is sent again from the last reported
        /// position; a report can be lost when a status reply clears the parser's status.
        /// </summary>
        public static readonly TimeSpan ResendAfter = TimeSpan.FromSeconds(10);

        private readonly byte[] image;
        private readonly int base64Length;
        private int sentEnd = -1;
        private DateTime lastSent;

        /// <summary>Bytes the device reported last.</summary>
        public int Position { get; private set; }
        /// <summary>Set once the closing write is queued.</summary>
        public bool IsSent { get; private set; }
        public int Percent => IsSent ? 100 : (int)((long)Position * 100 / image.Length);

        private FwUpdateTransfer(byte[] image)
        {
            this.image = image;
            base64Length = (image.Length + 2) / 3 * 4;
        }

        /// <summary>
        /// Returns null when the file cannot be read or is empty, so nothing reaches the device.
        /// </summary>
        public static FwUpdateTransfer FromFile(string filename)
        {
            byte[] data;
            try
            {
                data = File.ReadAllBytes(filename);
            }
            catch (Exception)
            {
                return null;
            }
            return data.Length > 0 ? new FwUpdateTransfer(data) : null;
        }

        /// <summary>
        /// The first chunk on the first call; later, the chunk from Position again when the device
        /// has been silent for ResendAfter. Null when nothing is to be sent.
        /// </summary>
        public Dictionary<string, string> Poll(DateTime now)
        {
            if (sentEnd < 0 || (!IsSent && now - lastSent >= ResendAfter))
            {
                return Chunk(Position, now);
            }
            return null;
        }

        /// <summary>
        /// A position at or past the end of the chunk out means it arrived: the next chunk, or the
        /// closing write after the last byte, is returned. A lower position is progress within it.
        /// </summary>
        public Dictionary<string, string> OnFwPos(int pos, DateTime now)
        {
            if (IsSent || sentEnd < 0)
            {
                return null;
            }
            Position = Math.Min(Math.Max(pos, 0), image.Length);
            if (Position < sentEnd)
            {
                return null;
            }
            if (Position == image.Length)
            {
                IsSent = true;
                return new Dictionary<string, string>
                {
                    ["cmd_file"] = string.Format("write,fw,b64,{0},{1},", base64Length, base64Length),
                };
            }
            return Chunk(Position, now);
        }

        /// <summary>
        /// "File packet loss" empties the send queue: the chunk is sent again from the last
        /// reported position.
        /// </summary>
        public Dictionary<string, string> OnPacketLoss(DateTime now)
        {
            return IsSent || sentEnd < 0 ? null : Chunk(Position, now);
        }

        /// <summary>
        /// Starts at the 3-byte group holding pos, so the offset falls on a Base64 boundary; bytes
        /// the device already has are written again at the same place.
        /// </summary>
        private Dictionary<string, string> Chunk(int pos, DateTime now)
        {
            int start = pos / 3 * 3;
            int count = Math.Min(ChunkBytes, image.Length - start);
            sentEnd = start + count;
            lastSent = now;
            return new Dictionary<string, string>
            {
                ["cmd_file"] = string.Format("write,fw,b64,{0},{1},{2}", base64Length, start / 3 * 4, Convert.ToBase64String(image, start, count)),
            };
        }
    }
}
