/*
 * Raised when files must change while the game runs; Count tells how many running instances were
 * found and also appears in the message.
 */
using System;

namespace VelbeTo.Core
{
    /// <summary>Dosyalar değişmeli ama oyun açık.</summary>
    public sealed class GameRunningException : Exception
    {
        public int Count { get; }

        public GameRunningException(int count)
            : base(count + " oyun açık: güncelleme için oyunu kapatın.")
        {
            Count = count;
        }
    }
}
