using System.Buffers.Binary;
using System.Text;

namespace VpnManager.AmneziaWG.Core.Tunnel
{
    /// <summary>
    /// Reads the ring log that tunnel.dll writes (log.bin): a magic number and the count of lines
    /// written so far, both 32-bit, then <see cref="MaxLines"/> slots, each a 64-bit time in
    /// nanoseconds since 1970 and <see cref="LineLength"/> bytes of UTF-8 text padded with NULs.
    /// Line n stands in slot n mod <see cref="MaxLines"/>, so only the last MaxLines lines are kept.
    /// A cursor is the count of lines written when the last read ended.
    /// </summary>
    public class Ringlogger
    {
        public const uint CursorAll = uint.MaxValue;
        public const uint Magic = 0xbadbabe;
        public const int MaxLines = 2048;
        public const int LineLength = 512;
        private const int HeaderSize = 8;
        private const int SlotSize = 8 + LineLength;

        private readonly string _path;

        /// <summary>
        /// The file is opened on each read, so a log that the service has not written yet is no error.
        /// </summary>
        public Ringlogger(string path)
        {
            _path = path;
        }

        /// <summary>
        /// The lines written after <paramref name="cursor"/>, the oldest first, each as
        /// "time: text", and moves the cursor past them. <see cref="CursorAll"/>, or a cursor that
        /// the log has overrun or that a new log no longer knows, reads every line that the log holds.
        /// </summary>
        public List<string> FollowFromCursor(ref uint cursor)
        {
            var lines = new List<string>();
            if (!File.Exists(_path))
                return lines;

            using var file = File.OpenHandle(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var header = new byte[HeaderSize];
            if (RandomAccess.Read(file, header, 0) < HeaderSize || BinaryPrimitives.ReadUInt32LittleEndian(header) != Magic)
                return lines;

            uint next = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
            uint start = cursor == CursorAll || next - cursor > MaxLines ? next - Math.Min(next, MaxLines) : cursor;
            var slot = new byte[SlotSize];

            for (uint i = start; i != next; i++)
            {
                if (RandomAccess.Read(file, slot, HeaderSize + (long)(i % MaxLines) * SlotSize) < SlotSize)
                    break;

                long timeNs = BinaryPrimitives.ReadInt64LittleEndian(slot);
                if (timeNs == 0)
                    continue;

                int end = Array.IndexOf(slot, (byte)0, 8);
                var time = DateTime.UnixEpoch.AddTicks(timeNs / 100).ToLocalTime();
                lines.Add($"{time:yyyy-MM-dd HH:mm:ss.ffffff}: {Encoding.UTF8.GetString(slot, 8, (end < 0 ? SlotSize : end) - 8)}");
            }

            cursor = next;
            return lines;
        }
    }
}
