/*
 * Decodes, re-encodes and renders as JSON the device's event-log records, one class per record
 * kind, each overriding the PRM9LogBase hooks. InitVirtual reads a record's payload from a
 * ByteBuffer positioned after the record header. Where a record holds a time, InitVirtual adds the
 * stored 16-bit offset to the hours base passed in; every InitVirtual shown hands that base back
 * unchanged. WriteVirtual lets the base write first and then writes the payload fields in the
 * order InitVirtual reads them. SizeVirtual gives the payload byte count InitVirtual consumes, and
 * JsonValueVirtual adds the record's own keys to the base object.
 */
using System;
using System.Runtime.CompilerServices;
using UtilsLib;
using JsonLParser;
namespace PRM9_mobile.Objects
{
    /// <summary>
    /// Carries only a packed UInt32 version and no time offset, so Timestamp is left as the base
    /// has it.
    /// </summary>
    public class PRM9Start : PRM9LogBase
    {
        public uint Version;
        protected override PRM9LogDecode.RecType TypeVirtual()
        {
            return PRM9LogDecode.RecType.Start;
        }

        protected override int SizeVirtual()
        {
            // Four bytes: the UInt32 Version read by InitVirtual.
            return 4;
        }

        protected override string TypeName()
        {
            return "start";
        }

        protected override JsonValue JsonValueVirtual()
        {
            JsonValue rel =  base.JsonValueVirtual();
            rel.Add("version", $"{((Version>>24)&0xff)}.{((Version >>16) & 0xff)}.{((Version >> 8) & 0xff)}.{((Version) & 0xff)}");
            return rel;
        }

        public override uint InitVirtual(ByteBuffer buffer, uint hours)
        {
            Hours = hours;
            Version = buffer.Read_UInt32();
            return hours;
        }

        public override void WriteVirtual(ByteBuffer buffer)
        {
            base.WriteVirtual(buffer);
            buffer.Write(Version);
        }
    }

    /// <summary>
    /// Shared base for records whose payload starts with a UInt16 offset. Subclasses that add
    /// fields read them after it, and subclasses that override nothing else keep the 2-byte size
    /// and this layout.
    /// </summary>
    public class PRM9TimestampRecord : PRM9LogBase
    {
        protected override int SizeVirtual()
        {
            return 2;
        }

        protected override string TypeName()
        {
            return "timestamp";
        }

        protected override JsonValue JsonValueVirtual()
        {
            JsonValue rel = base.JsonValueVirtual();
            rel.Add("timestamp", (double)Timestamp);
            return rel;
        }

        public override uint InitVirtual(ByteBuffer buffer, uint hours)
        {
            Hours = hours;
            // The offset is added to the hours base, e.g. hours 1000 and offset 25 give Timestamp
            // 1025.
            Timestamp = hours + buffer.Read_UInt16();
            return hours;
        }

        public override void WriteVirtual(ByteBuffer buffer)
        {
            base.WriteVirtual(buffer);
            // Writes the low 16 bits of the absolute Timestamp, e.g. 1025 is written as 1025 and
            // 70000 as 4464.
            buffer.Write((UInt16)(Timestamp));
        }
    }

    /// <summary>
    /// A timestamp record followed by one RecordType byte, giving 3 = 2 + 1 payload bytes.
    /// </summary>
    class PRM9ManyLogs : PRM9TimestampRecord
    {
        public uint RecordType;
        protected override PRM9LogDecode.RecType TypeVirtual()
        {
            return PRM9LogDecode.RecType.ManyLogs;
        }

        protected override int SizeVirtual()
        {
            return 3;
        }

        protected override string TypeName()
        {
            return "too_many_events";
        }

        protected override JsonValue JsonValueVirtual()
        {
            JsonValue rel = base.JsonValueVirtual();
            rel.Add("record_type", (double)RecordType);
            return rel;
        }

        public override uint InitVirtual(ByteBuffer buffer, uint hours)
        {
            // The base reads the UInt16 offset first, so RecordType comes from the byte after it;
            // WriteVirtual keeps the same order.
            hours = base.InitVirtual(buffer, hours);
            RecordType = buffer.Read_Byte();
            return hours;
        }

        public override void WriteVirtual(ByteBuffer buffer)
        {
            base.WriteVirtual(buffer);
            buffer.Write((byte)RecordType);
        }
    }






    /// <summary>
    /// Keeps the base's 2-byte timestamp payload. It shares the "configuration" name with
    /// PRM9WriteConf and is told apart only by its type and its "read" action.
    /// </summary>
    public class PRM9ReadConf : PRM9TimestampRecord
    {
        protected override PRM9LogDecode.RecType TypeVirtual()
        {
            return PRM9LogDecode.RecType.ReadConf;
        }

        protected override int SizeVirtual()
        {
            return 2;
        }

        protected override string TypeName()
        {
            return "configuration";
        }

        protected override JsonValue JsonValueVirtual()
        {
            JsonValue rel = base.JsonValueVirtual();
            rel.Add("action", "read");
            return rel;
        }
    }

    public class PRM9WriteConf : PRM9TimestampRecord
    {
        public QUANETIX.Objects.PRM9Config Config = new QUANETIX.Objects.PRM9Config();
        protected override PRM9LogDecode.RecType TypeVirtual()
        {
            return PRM9LogDecode.RecType.WriteConf;
        }

        protected override int SizeVirtual()
        {
            // -1 marks a length that the type does not fix; InitVirtual takes the real length from
            // the record header.
            return -1;

        }

        public override uint InitVirtual(ByteBuffer buffer, uint hours)
        {
            // With fewer than 2 bytes already read, the rewind below would go negative, so the
            // buffer is left untouched and nothing is skipped.
            if(buffer.ReadIndex >= 2)
            {
                // Steps back over the two bytes just before ReadIndex so that ReadRecordHeader
                // parses them again and yields the configuration length.
                buffer.ReadIndex -= 2;
                PRM9LogDecode.ReadRecordHeader(buffer, out var config_size);
                if (config_size > 0)
                {
                    ByteBuffer data = new ByteBuffer(buffer.GetInternalBuffer(), buffer.ReadIndex, config_size);
                    // Skipping config_size bytes leaves ReadIndex at the next record. This record
                    // sets no Timestamp.
                    buffer.ReadIndex += config_size;
                }
            }
            return hours;
        }

        public override void WriteVirtual(ByteBuffer buffer)
        {
            base.WriteVirtual(buffer);
        }

        protected override string TypeName()
        {
            return "configuration";
        }

        protected override JsonValue JsonValueVirtual()
        {
            JsonValue rel = base.JsonValueVirtual();
            rel.Add("action", "write");
            return rel;
        }
    }

    /// <summary>
    /// The button records share the "button" name and differ only in type and in the short or long
    /// action. Both keep the 2-byte timestamp payload.
    /// </summary>
    public class PRM9ButtonShort : PRM9TimestampRecord
    {
        protected override PRM9LogDecode.RecType TypeVirtual()
        {
            return PRM9LogDecode.RecType.ButtonShort;
        }

        protected override string TypeName()
        {
            return "button";
        }

        protected override JsonValue JsonValueVirtual()
        {
            JsonValue rel = base.JsonValueVirtual();
            rel.Add("action", "short");
            return rel;
        }
    }

    public class PRM9ButtonLong : PRM9TimestampRecord
    {
        protected override PRM9LogDecode.RecType TypeVirtual()
        {
            return PRM9LogDecode.RecType.ButtonLong;
        }

        protected override string TypeName()
        {
            return "button";
        }

        protected override JsonValue JsonValueVirtual()
        {
            JsonValue rel = base.JsonValueVirtual();
            rel.Add("action", "long");
            return rel;
        }
    }

    /// <summary>
    /// The log records share the "log" name and differ only in type and in the read or erase
    /// action.
    /// </summary>
    public class PRM9ReadLog : PRM9TimestampRecord
    {
        protected override PRM9LogDecode.RecType TypeVirtual()
        {
            return PRM9LogDecode.RecType.ReadLog;
        }

        protected override string TypeName()
        {
            return "log";
        }

        protected override JsonValue JsonValueVirtual()
        {
            JsonValue rel = base.JsonValueVirtual();
            rel.Add("action", "read");
            return rel;
        }
    }

    public class PRM9ClearLog : PRM9TimestampRecord
    {
        protected override PRM9LogDecode.RecType TypeVirtual()
        {
            return PRM9LogDecode.RecType.ClearLog;
        }

        protected override string TypeName()
        {
            return "log";
        }

        protected override JsonValue JsonValueVirtual()
        {
            JsonValue rel = base.JsonValueVirtual();
            rel.Add("action", "erase");
            return rel;
        }
    }

    /// <summary>
    /// Variable-length connection record. After the UInt16 offset come State, Source, a UInt32
    /// Version and a zero-terminated date string of at most 20 bytes.
    /// </summary>
    public class PRM9Connect : PRM9LogBase
    {
        public uint Version;
        public uint State;
        public uint Source;
        public string Date;
        /// <summary>
        /// Stays -1 until InitVirtual or WriteVirtual measures it, so SizeVirtual reports -1 before
        /// either has run.
        /// </summary>
        private int length = -1;
        protected override PRM9LogDecode.RecType TypeVirtual()
        {
            return PRM9LogDecode.RecType.Connect;
        }

        protected override int SizeVirtual()
        {
            return length;
        }

        protected override string TypeName()
        {
            return "connection";
        }

        protected override JsonValue JsonValueVirtual()
        {
            JsonValue rel = base.JsonValueVirtual();
            rel.Add("foregin_version", $"{(Version >> 24) & 0xff}.{(Version >> 16) & 0xff}.{(Version >> 8) & 0xff}.{(Version) & 0xff}");
            // Only State 2 and 3 count as successful logins, with user and service privileges; any
            // other value, including 0 and 1, is reported as a failed login.
            switch (State)
            {
                case 2:
                    rel.Add("state", "login_success");
                    rel.Add("privileges", "user");
                    break;
                case 3:
                    rel.Add("state", "login_success");
                    rel.Add("privileges", "service");
                    break;
                default:
                    rel.Add("state", "login_failed");
                    rel.Add("privileges", "none");
                    break;
            }

            // An unknown source is kept as its number in text, e.g. 5 gives "5".
            switch (Source)
            {
                case 1:
                    rel.Add("source", "pc");
                    break;
                case 2:
                    rel.Add("source", "bluetooth");
                    break;
                default:
                    rel.Add("source", $"{Source}");
                    break;
            }

            // A null Date falls back to the current local time, so the output changes from call to
            // call.
            rel.Add("datetime", Date ?? DateTime.Now.ToString());

            return rel;
        }

        public override uint InitVirtual(ByteBuffer buffer, uint hours)
        {
            Hours = hours;
            // l1 marks the payload start, so length ends up as the bytes actually consumed, which
            // depends on how much of the 20-byte date field Read_ZeroString takes.
            int l1 = buffer.ReadIndex;
            Timestamp = hours + buffer.Read_UInt16();
            State = buffer.Read_Byte();
            Source = buffer.Read_Byte();
            Version = buffer.Read_UInt32();
            Date = buffer.Read_ZeroString(20, true);
            length = buffer.ReadIndex - l1;
            return hours;
        }

        public override void WriteVirtual(ByteBuffer buffer)
        {
            // l1 is taken before base.WriteVirtual, so on this path length also counts whatever
            // the base writes.
            int l1 = buffer.WriteIndex;
            base.WriteVirtual(buffer);
            buffer.Write((UInt16)Timestamp);
            buffer.Write((byte)State);
            buffer.Write((byte)Source);
            buffer.Write(Version);
            buffer.Write_ZeroString(Date ?? DateTime.Now.ToString(), 20);
            length = buffer.WriteIndex - l1;
        }
    }

    /// <summary>
    /// Analog-input limit record of 6 bytes: a UInt16 offset, a signed Int16 setpoint, one Range
    /// byte and one Flags byte.
    /// </summary>
    public class PRM9AinLimitWarning : PRM9LogBase
    {
        public double Ain;
        public uint Flags;
        public int AinSetp;
        public int Range;

        private static readonly string[] Options = {
            "0..20mA unipol", "0..20mA bipol", "4..20mA unipol", "4..20mA bipol", "±10mA unipol", "±10mA bipol",
            "0..10V unipol", "0..10V bipol", "±10V unipol", "±10V bipol", "Ucc/2±10V bipol", "Ucc/2±10V bipol",
            "+/-5V unipol", "+/-5V bipol"
        };

        protected override PRM9LogDecode.RecType TypeVirtual()
        {
            return PRM9LogDecode.RecType.AinLimitWarning;
        }

        protected override int SizeVirtual()
        {
            return 6;
        }

        protected override string TypeName()
        {
            return "ain_limit_warning";
        }

        protected override JsonValue JsonValueVirtual()
        {
            JsonValue rel = base.JsonValueVirtual();
            // Only bit 0 of Flags is read: set gives "below" and clear gives "above", e.g. Flags
            // 0x03 gives "below".
            rel.Add("value", (Flags & 1) == 1 ? "below" : "above");
            rel.Add("ainsetp", (double)AinSetp);
            return rel;
        }

        public override uint InitVirtual(ByteBuffer buffer, uint hours)
        {
            Hours = hours;
            Timestamp = hours + buffer.Read_UInt16();
            // Read as signed, so raw 0xFFFF becomes -1, and WriteVirtual casts it back to the same
            // two bytes.
            AinSetp = buffer.Read_Int16();
            Range = buffer.Read_Byte();
            Flags = buffer.Read_Byte();
            return hours;
        }

        public override void WriteVirtual(ByteBuffer buffer)
        {
            base.WriteVirtual(buffer);
            buffer.Write((UInt16)Timestamp);
            buffer.Write((Int16)AinSetp);
            buffer.Write((byte)Range);
            buffer.Write((byte)Flags);
        }
    }

    /// <summary>
    /// Coil limit record of 3 bytes: a UInt16 offset and a Flags byte whose bit 0 selects "below"
    /// or "above".
    /// </summary>
    public class PRM9CoilALimitWarning : PRM9LogBase
    {
        public double Ain;
        public uint Flags;
        protected override PRM9LogDecode.RecType TypeVirtual()
        {
            return PRM9LogDecode.RecType.CoilALimitWarning;
        }

        protected override int SizeVirtual()
        {
            return 3;
        }

        protected override string TypeName()
        {
            return "coil_a_warning";
        }

        protected override JsonValue JsonValueVirtual()
        {
            JsonValue rel = base.JsonValueVirtual();
            rel.Add("value", (Flags & 1) == 1 ? "below" : "above");
            return rel;
        }

        public override uint InitVirtual(ByteBuffer buffer, uint hours)
        {
            Hours = hours;
            Timestamp = hours + buffer.Read_UInt16();
            Flags = buffer.Read_Byte();
            return hours;
        }

        public override void WriteVirtual(ByteBuffer buffer)
        {
            base.WriteVirtual(buffer);
            buffer.Write((UInt16)Timestamp);
            buffer.Write((byte)Flags);
        }
    }

    /// <summary>
    /// Same layout, size and JSON as the A variant; only the type and the name change.
    /// </summary>
    public class PRM9CoilBLimitWarning : PRM9CoilALimitWarning
    {
        protected override PRM9LogDecode.RecType TypeVirtual()
        {
            return PRM9LogDecode.RecType.CoilBLimitWarning;
        }

        protected override string TypeName()
        {
            return "coil_b_warning";
        }

    }

}
