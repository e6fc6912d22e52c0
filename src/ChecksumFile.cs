using System;
using System.Collections.Generic;
using System.Linq;

namespace Quantum
{
    /// <summary>
    /// This sample code shows how to use the Quantum ChecksumFile to store and verify checksums for tick numbers.
    /// </summary>	
    [Serializable]
    public class ChecksumFile
    {
        public ChecksumEntry[] Checksums;

        private int writeIndex;

        public Dictionary<int, ChecksumEntry> ToDictionary()
        {
            // Null slots are skipped because the array grows in blocks of 64 and the unused tail
            // stays null. Two entries with the same frame make ToDictionary throw.
            return Checksums.Where(item => item != null).ToDictionary(item => item.Frame);
        }

        // called from the session each frame
        internal void RecordChecksum(QuantumGame game, int frame, ulong checksum)
        {
            Profiler.Start("QuantumGame.RecordingChecksum");
            var entry = new ChecksumFile.ChecksumEntry()
            {
                Frame = frame,
                // storing the checksum as long to make json readable
                ChecksumAsLong = ChecksumFileHelper.UlongToLong(checksum),
            };

            if (Checksums == null)
            {
                Checksums = new ChecksumEntry[64];
            }
            // Grows by 64 only when the array is full. For example, with 64 entries written,
            // writeIndex is 64 and the length becomes 128.
            if (writeIndex + 1 > Checksums.Length)
            {
                Array.Resize(ref Checksums, Checksums.Length + 64);
            }
            Checksums[writeIndex++] = entry;
            Profiler.End();
        }

        // called from the session comparing checksums
        internal void VerifyChecksum(QuantumGame game, int frame, ulong checksum)
        {
            Profiler.Start("QuantumGame.VerifyingChecksum");
            // find the entry for the given frame
            var entry = Checksums?.FirstOrDefault(item => item != null && item.Frame == frame);
            // A frame with no recorded entry is not checked at all.
            if (entry != null)
            {
                // if the entry exists, compare the checksums
                var expectedChecksum = ChecksumFileHelper.UlongToLong(checksum);
                if (entry.ChecksumAsLong != expectedChecksum)
                {
                    Log.Error("Checksum mismatch in frame {0}: {1} != {2}", frame, entry.ChecksumAsLong, expectedChecksum);
                }
            }

            Profiler.End();
        }

        public class ChecksumEntry
        {
            public Int32 Frame;
            public Int64 ChecksumAsLong;
        }
    }

    public static class ChecksumFileHelper
    {
        /// <summary>
        /// Helper method to convert a ulong to a long without changing the bit representation.
        /// </summary>
        public static Int64 UlongToLong(UInt64 value)
        {
            unsafe
            {
                // Reinterprets the bits without converting. For example, ulong.MaxValue becomes
                // -1, so every checksum survives a round trip through LongToULong.
                return *((Int64*)&value);
            }
        }

        ///<summary>
        /// Helper method to convert a long to a ulong without changing the bit representation.
        /// </summary>
        public static UInt64 LongToULong(Int64 value)
        {
            unsafe
            {
                return *((UInt64*)&value);
            }
        }
    }
}
