/*
 * PRM9LogDecode on event-log blocks built here: the block header, records decoded to their JSON,
 * the record header bits, and where ReadLog stops.
 */
using System;
using System.Collections.Generic;
using PRM9_mobile.Objects;
using UtilsLib;
using Xunit;

namespace QUANETIX.Tests
{
    /// <summary>
    /// Builds event-log blocks from a 12-byte header and typed records, then checks what
    /// PRM9LogDecode reads from them.
    /// </summary>
    public class PRM9LogDecodeTests
    {
        /// <summary>
        /// Three 32-bit words: the magic, the block number and the hour count that record
        /// timestamps are added to.
        /// </summary>
        internal static ByteBuffer BlockHeader(uint magic, uint block, uint hours)
        {
            var b = new ByteBuffer();
            b.Write(magic);
            b.Write(block);
            b.Write(hours);
            return b;
        }

        internal static void Record(ByteBuffer b, PRM9LogDecode.RecType type, ByteBuffer body)
        {
            // The type goes in the top 5 bits and the body size in the low 11, so a body can be at
            // most 2047 bytes; a Connect body of 2 + 1 + 1 + 4 + 20 = 28 bytes gives (10 << 11) |
            // 28 = 0x501C.
            b.Write((ushort)(((int)type << 11) | body.Count));
            b.Write(body.ToArray());
        }

        internal static ByteBuffer Body(params object[] fields)
        {
            var b = new ByteBuffer();
            foreach (var f in fields)
            {
                // Only these types are written; a bare int literal matches no case and adds
                // nothing, so callers cast each number.
                switch (f)
                {
                    case byte v: b.Write(v); break;
                    case ushort v: b.Write(v); break;
                    case short v: b.Write(v); break;
                    case uint v: b.Write(v); break;
                    // Strings take a fixed 20-byte zero-padded field.
                    case string v: b.Write_ZeroString(v, 20); break;
                }
            }
            return b;
        }

        internal static List<string> ReadAll(PRM9LogDecode log)
        {
            var json = new List<string>();
            ILogRecord rec;
            // ReadLog gives null once the block has no more records.
            while ((rec = log.ReadLog()) != null)
                json.Add(rec.JsonValue.ToString());
            return json;
        }

        [Fact]
        public void DecodesBlockRecordsToJson()
        {
            var b = BlockHeader(0x4C4F4731, 7, 36000);
            // The start body 0x01500203 is read one byte per version part, and 0x50 is 80, hence
            // 1.80.2.3.
            Record(b, PRM9LogDecode.RecType.Start, Body(0x01500203u));
            // Timestamps are added to the block hours: 36000 + 100 gives 36100, and the button
            // body 9 gives 36009.
            Record(b, PRM9LogDecode.RecType.Timestamp, Body((ushort)100));
            Record(b, PRM9LogDecode.RecType.Connect, Body((ushort)5, (byte)3, (byte)2, 0x01020304u, "2024-05-06 07:08:09"));
            Record(b, PRM9LogDecode.RecType.WriteConf, Body(1u, 2u, (ushort)3));
            Record(b, PRM9LogDecode.RecType.ButtonLong, Body((ushort)9));
            Record(b, PRM9LogDecode.RecType.AinLimitWarning, Body((ushort)1, (short)-250, (byte)2, (byte)1));
            Record(b, PRM9LogDecode.RecType.CoilBLimitWarning, Body((ushort)2, (byte)0));
            // 0xFF bytes pad the block to 256 like erased flash, where reading stops after the
            // last record.
            while (b.Count < 256)
                b.Write((byte)0xFF);

            var log = new PRM9LogDecode(new ByteBuffer(b.ToArray()));

            Assert.True(log.HeaderVerified);
            Assert.Equal(7u, log.Block);
            Assert.Equal(36000u, log.Hours);
            // The records are compared as exact text, so the key order and number format of each
            // record's JSON count too.
            Assert.Equal(new[]
            {
                "{\"type\":\"start\",\"version\":\"1.80.2.3\"}",
                "{\"timestamp\":36100,\"type\":\"timestamp\"}",
                "{\"datetime\":\"2024-05-06 07:08:09\",\"foregin_version\":\"1.2.3.4\",\"privileges\":\"service\",\"source\":\"bluetooth\",\"state\":\"login_success\",\"type\":\"connection\"}",
                "{\"action\":\"write\",\"timestamp\":0,\"type\":\"configuration\"}",
                "{\"action\":\"long\",\"timestamp\":36009,\"type\":\"button\"}",
                "{\"ainsetp\":-250,\"type\":\"ain_limit_warning\",\"value\":\"below\"}",
                "{\"type\":\"coil_b_warning\",\"value\":\"above\"}",
            }, ReadAll(log));
        }

        [Fact]
        public void ConnectRecordWrittenBackReadsTheSame()
        {
            var b = BlockHeader(0x4C4F4731, 1, 0);
            var rec = new PRM9Connect { Timestamp = 5, State = 2, Source = 1, Version = 0x01020304u, Date = "2024-05-06 07:08" };
            Assert.True(rec.Write(b, 64));

            var read = new PRM9LogDecode(new ByteBuffer(b.ToArray())).ReadLog() as PRM9Connect;

            Assert.Equal(5u, read.Timestamp);
            // The JSON built from the record's own fields must match the JSON decoded from its
            // bytes.
            Assert.Equal(rec.JsonValue.ToString(), read.JsonValue.ToString());
        }

        [Fact]
        public void RecordHeaderHoldsTypeInTop5BitsAndSizeInLow11()
        {
            // Read high byte first, 0x50 0x1C is 0x501C: 0x501C >> 11 = 10, the Connect type, and
            // 0x501C & 0x7FF = 28.
            var type = PRM9LogDecode.ReadRecordHeader(new ByteBuffer(new byte[] { 0x50, 0x1C }), out var size);

            Assert.Equal(PRM9LogDecode.RecType.Connect, type);
            Assert.Equal(28, size);
        }

        [Fact]
        public void ErasedBlockIsNotVerified()
        {
            var erased = new byte[64];
            Array.Fill(erased, (byte)0xFF);

            // An all-0xFF block fails the header check, and ReadLog then returns nothing.
            var log = new PRM9LogDecode(new ByteBuffer(erased));

            Assert.False(log.HeaderVerified);
            Assert.Null(log.ReadLog());
        }

        // After one timestamp record the block ends, is erased, holds an unknown type (0 and 20),
        // or holds a start record whose 4-byte body runs past the block.
        [Theory]
        [InlineData(new byte[0])]
        [InlineData(new byte[] { 0xFF, 0xFF, 0x08, 0x02, 0x00, 0x01 })]
        [InlineData(new byte[] { 0x00, 0x00, 0x08, 0x02, 0x00, 0x01 })]
        [InlineData(new byte[] { 0xA0, 0x02, 0x08, 0x02, 0x00, 0x01 })]
        [InlineData(new byte[] { 0x10, 0x04, 0x00, 0x00 })]
        public void ReadLogStopsAtEndErasedUnknownOrOverrun(byte[] tail)
        {
            var b = BlockHeader(0x4C4F4731, 1, 0);
            Record(b, PRM9LogDecode.RecType.Timestamp, Body((ushort)60));
            // Each bad header is followed by 0x0802 0x0001, which would read as a type 1 record
            // with a 2-byte body, so a reader that skipped the bad header would return an extra
            // record; likewise 0xA002 >> 11 = 20, and 0x1004 is type 2 with size 4 but only two
            // bytes follow.
            b.Write(tail);

            var log = new PRM9LogDecode(new ByteBuffer(b.ToArray()));

            Assert.Equal(new[] { "{\"timestamp\":60,\"type\":\"timestamp\"}" }, ReadAll(log));
            // ReadLog keeps returning null once it has stopped.
            Assert.Null(log.ReadLog());
        }
    }
}
