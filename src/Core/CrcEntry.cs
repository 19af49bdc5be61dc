namespace VelbeTo.Core
{
    /// <summary>crclist'in bir satırı.</summary>
    public sealed class CrcEntry
    {
        public uint Crc { get; set; }
        public long Size { get; set; }
        public long FileTime { get; set; }   // Windows FILETIME (UTC)
        public string Path { get; set; } = "";
    }
}
