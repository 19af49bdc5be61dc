// Stand-in for the game's patch server (which can't be had): lays out a folder the way that server
// does, for PatchServer to serve: config.xml at the top (news.xml, beside it, is the caller's), and in patch/1/ the crclist
// (one line a file: CRC-32 in hex, size, file time high and low, path) and each file as <path>.lz,
// packed by liblzo2's lzo1x_1_compress (Debian's liblzo2-2).
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace VelbeTo.Stubs
{
    public sealed class PatchPublisher
    {
        private readonly string _root;
        private readonly string _url;

        /// <summary>The folder that holds crclist and the .lz files.</summary>
        public string PatchDir { get; }

        public PatchPublisher(string root, string url)
        {
            _root = root;
            _url = url;
            PatchDir = Path.Combine(root, "patch", "1");
            Directory.CreateDirectory(PatchDir);
            File.WriteAllText(Path.Combine(PatchDir, "crclist"), "");
        }

        public void WriteConfig(string runPath, uint newPatcherCrc = 0, params string[] deletePaths)
        {
            var config = new XElement("config",
                new XAttribute("run_path", runPath),
                new XAttribute("new_patcher_crc32", "0x" + newPatcherCrc.ToString("x8")),
                new XElement("foreground_patch",
                    new XAttribute("crcpatch_url", _url + "patch"),
                    new XAttribute("crcversion", "1")));
            foreach (string path in deletePaths)
                config.Add(new XElement("delete_info", new XAttribute("path", path)));
            config.Save(Path.Combine(_root, "config.xml"));
        }

        public void Publish(string path, byte[] content, DateTime timeUtc)
        {
            long time = timeUtc.ToFileTimeUtc();
            uint crc = System.IO.Hashing.Crc32.HashToUInt32(content);
            File.AppendAllText(Path.Combine(PatchDir, "crclist"),
                $"{crc:x8} {content.Length} {(uint)(time >> 32)} {(uint)time} {path}\r\n");
            string lz = Path.Combine(PatchDir, path + ".lz");
            Directory.CreateDirectory(Path.GetDirectoryName(lz)!);
            File.WriteAllBytes(lz, Compress(content));
        }

        /// <summary>The whole of data as one raw LZO1X stream.</summary>
        public static byte[] Compress(byte[] data)
        {
            var packed = new byte[data.Length + data.Length / 16 + 67];
            nuint packedLength = (nuint)packed.Length;
            int result = lzo1x_1_compress(data, (nuint)data.Length, packed, ref packedLength, new byte[1 << 16]);
            if (result != 0) throw new InvalidOperationException("lzo1x_1_compress: " + result);
            return packed.AsSpan(0, (int)packedLength).ToArray();
        }

        [DllImport("liblzo2.so.2")]
        private static extern int lzo1x_1_compress(byte[] src, nuint srcLen, byte[] dst, ref nuint dstLen, byte[] wrkmem);
    }
}
