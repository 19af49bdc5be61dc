using System.Collections.Generic;

namespace VelbeTo.Core
{
    /// <summary>Sunucunun config.xml dosyası.</summary>
    public sealed class RemoteConfig
    {
        public string? RunPath { get; set; }          // oyunun exe'si, oyun klasörüne göre
        public uint NewPatcherCrc { get; set; }       // güncel launcher'ın CRC-32'si; 0: kendini güncelleme yok
        public string PatchUrl { get; set; } = "";    // crclist ve .lz dosyalarının klasörü, "/" ile biter
        public List<string?> DeleteList { get; } = new List<string?>();
    }
}
