/*
 * Progress snapshot the patcher reports to the UI: stage text, current file, per-file and overall
 * percentages (100 means done), speed and time left.
 */
namespace VelbeTo.Core
{
    /// <summary>Patcher'ın arayüze bildirdiği ilerleme.</summary>
    public sealed class PatchStatus
    {
        public string Stage { get; set; } = "";
        public string? FileName { get; set; }
        public double FilePercent { get; set; }
        public double TotalPercent { get; set; }
        public long BytesPerSecond { get; set; }
        public long SecondsLeft { get; set; } = -1;   // -1: tahmin yok
    }
}
