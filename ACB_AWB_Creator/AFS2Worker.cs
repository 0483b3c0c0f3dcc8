/*
 * Builds an AWB by writing a 20-byte header from AFS2Header, appending the whole input file at
 * offset 32 and patching the total length into the header gap. It then writes an ACB next to the
 * output from an embedded template, storing an MD5 of the AWB data and the AWB's first 32 bytes in
 * it. The AWB must be fully written and patched before the chunk and hash are read from it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace ACB_AWB_Creator
{
    /// <summary>
    /// AFS2Worker Class,created to make things a little bit easier to handle.
    /// </summary>
    public static class AFS2Worker
    {
        private static string APP_PATH = AppDomain.CurrentDomain.BaseDirectory;
        private static string TEMP_PATH = APP_PATH + "temp\\";
        private static void modify_acb(string acb_inout,string afs2_in,int header_size)
        {
        }
        /// <summary>
        /// create AFS2 (AWB) from the file &amp; modify ACB with it
        /// </summary>
        /// <param name="file_path_in">Source file</param>
        /// <param name="file_path_out">AWB Output path</param>
        public static void create_afs2(string file_path_in, string file_path_out)
        {
            using (FileStream afs2_out = new FileStream(file_path_out, FileMode.Create, FileAccess.ReadWrite))
            using (FileStream awb_in = new FileStream(file_path_in, FileMode.Open, FileAccess.Read))
            {
                MD5 md5Hash = new MD5CryptoServiceProvider();
                byte[] awb_data;
                using (BinaryReader reader = new BinaryReader(awb_in))
                {
                    // Convert.ToInt32 throws for inputs longer than Int32.MaxValue bytes, so the
                    // whole file is read into memory in one call.
                    awb_data = reader.ReadBytes(Convert.ToInt32(awb_in.Length));
                }
                awb_in.Close();
                afs2_out.Write(AFS2Header.signature, 0, AFS2Header.signature.Length);
                afs2_out.Write(AFS2Header.unk, 0, AFS2Header.unk.Length);
                afs2_out.Write(AFS2Header.num_files, 0, AFS2Header.num_files.Length);
                afs2_out.Write(AFS2Header.alignment, 0, AFS2Header.alignment.Length);
                afs2_out.Write(AFS2Header.unk1, 0, AFS2Header.unk1.Length);
                // Only byte 0 of the little-endian alignment (0x20 = 32) is used, so data starts
                // at offset 32 and bytes 20 to 31 are a gap.
                afs2_out.Seek(AFS2Header.alignment[0],SeekOrigin.Begin);
                afs2_out.Write(awb_data, 0, awb_data.Length);
                afs2_out.Seek(22, SeekOrigin.Begin);
                // GetBytes(long) gives 8 bytes, filling offsets 22 to 29 inside the gap; for a
                // 1000-byte input this stores 1032.
                afs2_out.Write(BitConverter.GetBytes(afs2_out.Length), 0, BitConverter.GetBytes(afs2_out.Length).Length);
                afs2_out.Seek(0,SeekOrigin.Begin);
                byte[] modified_chunk = new byte[32];
                afs2_out.Read(modified_chunk, 0, 32);
                // The read above leaves the position at 32, so the hash covers only the appended
                // data, not the header.
                byte[] afs2_hash = md5Hash.ComputeHash(afs2_out);
                afs2_out.Close();
                FileStream acb_out = new FileStream(Path.GetDirectoryName(file_path_out) + "\\" + Path.GetFileNameWithoutExtension(file_path_out) + ".acb", FileMode.Create, FileAccess.ReadWrite);
                // If the resource cannot be copied, the empty catch leaves acb_out empty and the
                // writes below still run.
                try
                {
                    Stream acb_base = Assembly.GetExecutingAssembly().GetManifestResourceStream("ACB_AWB_Creator.M002_preview.acb");
                    acb_base.CopyTo(acb_out);
                    acb_base.Close();
                }
                catch
                {

                }
                acb_out.Seek(3264, SeekOrigin.Begin);
                acb_out.Write(afs2_hash, 0, afs2_hash.Length);
                acb_out.Seek(-32, SeekOrigin.End);
                // The template's last 32 bytes are replaced by the patched AWB header.
                acb_out.Write(modified_chunk, 0, modified_chunk.Length);
                acb_out.Close();
            }
        }
    }
    /// <summary>
    /// AFS2 Header with default data for the generation
    /// </summary>
    internal static class AFS2Header
    {
        /// <summary>
        /// Each field is 4 bytes from BitConverter.GetBytes(int), in machine byte order.
        /// </summary>
        public static byte[] signature = BitConverter.GetBytes(0x32534641);
        public static byte[] unk = BitConverter.GetBytes(0x00020201);
        public static byte[] unk1 = BitConverter.GetBytes(0x001A0000);
        public static byte[] num_files = BitConverter.GetBytes(0x00000001);
        public static byte[] alignment = BitConverter.GetBytes(0x00000020);
    }
}
