/*
 * Checks that AFS2Worker.create_afs2 wraps one audio file into an .awb container and also writes a
 * .acb beside it, by comparing bytes of both outputs against the input payload.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using ACB_AWB_Creator;
using Xunit;

namespace IAVTModTools.Tests
{
    public class AudioJobTests
    {
        private static readonly string APP_PATH = AppDomain.CurrentDomain.BaseDirectory;

        [Fact]
        public void CreateAfs2WrapsThePayloadAndWritesTheCueSheetBesideIt()
        {
            Directory.CreateDirectory(APP_PATH + "out");
            // Each value i*7+1 wraps modulo 256 (i=40 gives 281, stored as 25), so a shifted or
            // truncated copy would not match.
            byte[] payload = Enumerable.Range(0, 1000).Select(i => (byte)(i * 7 + 1)).ToArray();
            File.WriteAllBytes(APP_PATH + "out\\song.at9", payload);

            AFS2Worker.create_afs2(APP_PATH + "out\\song.at9", APP_PATH + "out\\song.awb");

            byte[] awb = File.ReadAllBytes(APP_PATH + "out\\song.awb");
            byte[] header = new byte[] { 0x41, 0x46, 0x53, 0x32, 0x01, 0x02, 0x02, 0x00, 0x01, 0x00, 0x00, 0x00, 0x20, 0x00, 0x00, 0x00, 0x00, 0x00, 0x1A, 0x00 };
            Assert.Equal(header, awb.Take(20));
            // Bytes 20-21 and 30-31 must be zero, while the eight bytes from offset 22 must hold
            // the whole file's length.
            Assert.Equal(new byte[4], awb.Skip(20).Take(2).Concat(awb.Skip(30).Take(2)));
            Assert.Equal(awb.LongLength, BitConverter.ToInt64(awb, 22));
            Assert.Equal(payload, awb.Skip(32));

            byte[] acb = File.ReadAllBytes(APP_PATH + "out\\song.acb");
            // The cue sheet must carry the payload's MD5 at offset 3264 and end with the
            // container's first 32 bytes.
            Assert.Equal(MD5.Create().ComputeHash(payload), acb.Skip(3264).Take(16));
            Assert.Equal(awb.Take(32), acb.Skip(acb.Length - 32));
        }
    }
}
