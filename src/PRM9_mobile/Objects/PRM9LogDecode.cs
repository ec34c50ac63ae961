/*
 * Decodes one block of the device event log. A block starts with a 12-byte header: the magic
 * 0x4C4F4731 ("LOG1"), the block number and the block's base time in seconds, all u32 big-endian.
 * Records follow, each a u16 big-endian header (record type in the top 5 bits, body size in the
 * low 11 bits) and then the body that the matching PRM9Log class reads. Erased flash (0xFF) fails
 * the magic check and ends the records. This layout is this program's own reading of the log and
 * must match what the device writes.
 */
using System;
using UtilsLib;

namespace PRM9_mobile.Objects
{
    public class PRM9LogDecode
    {
        public enum RecType
        {
            Timestamp = 1,
            Start,
            ManyLogs,
            ReadConf,
            WriteConf,
            ButtonShort,
            ButtonLong,
            ReadLog,
            ClearLog,
            Connect,
            AinLimitWarning,
            CoilALimitWarning,
            CoilBLimitWarning,
        }

        public const uint BLOCK_MAGIC = 0x4C4F4731;
        public const int TYPE_SHIFT = 11;
        public const int SIZE_MASK = 0x7FF;

        public bool HeaderVerified;
        public uint Block;
        public uint Hours;

        private readonly ByteBuffer buffer;
        private uint hours;

        public PRM9LogDecode(ByteBuffer block)
        {
            buffer = block;
            HeaderVerified = buffer.Read_UInt32() == BLOCK_MAGIC;
            Block = buffer.Read_UInt32();
            Hours = buffer.Read_UInt32();
            hours = Hours;
        }

        /// <summary>
        /// Reads one record header and returns its type; size gets the body size that follows.
        /// </summary>
        public static RecType ReadRecordHeader(ByteBuffer buffer, out int size)
        {
            int header = buffer.Read_UInt16();
            size = header & SIZE_MASK;
            return (RecType)(header >> TYPE_SHIFT);
        }

        public static string VersionToString(uint version)
        {
            return CmdInfo.VersionStr(version);
        }

        /// <summary>
        /// The next record, or null at the end of the block, on an erased or unknown header, or
        /// when the body would run past the block. A null leaves the read position on that header,
        /// so later calls return null too.
        /// </summary>
        public ILogRecord? ReadLog()
        {
            if (!HeaderVerified || buffer.Available < 2)
                return null;

            int start = buffer.ReadIndex;
            var type = ReadRecordHeader(buffer, out var size);
            ILogRecord? rec = size <= buffer.Available ? CreateRecord(type) : null;
            if (rec == null)
            {
                buffer.ReadIndex = start;
                return null;
            }

            hours = rec.Init(buffer, hours);
            return rec;
        }

        private static ILogRecord? CreateRecord(RecType type)
        {
            switch (type)
            {
                case RecType.Timestamp: return new PRM9TimestampRecord();
                case RecType.Start: return new PRM9Start();
                case RecType.ManyLogs: return new PRM9ManyLogs();
                case RecType.ReadConf: return new PRM9ReadConf();
                case RecType.WriteConf: return new PRM9WriteConf();
                case RecType.ButtonShort: return new PRM9ButtonShort();
                case RecType.ButtonLong: return new PRM9ButtonLong();
                case RecType.ReadLog: return new PRM9ReadLog();
                case RecType.ClearLog: return new PRM9ClearLog();
                case RecType.Connect: return new PRM9Connect();
                case RecType.AinLimitWarning: return new PRM9AinLimitWarning();
                case RecType.CoilALimitWarning: return new PRM9CoilALimitWarning();
                case RecType.CoilBLimitWarning: return new PRM9CoilBLimitWarning();
                default: return null;
            }
        }
    }
}
