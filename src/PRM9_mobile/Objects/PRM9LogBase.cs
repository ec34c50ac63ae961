/*
 * Base of the event-log record classes in PRM9Log.cs. Hours is the block time the record was read
 * against and Timestamp the record's own time, both in seconds. Subclasses give the type, body
 * size, JSON name and fields, and read and write the body. Write puts the record header (type in
 * the top 5 bits, body size in the low 11 bits, u16 big-endian) before the body, the layout
 * PRM9LogDecode reads; the layout is this program's own and must match the device.
 */
using JsonLParser;
using UtilsLib;
using static PRM9_mobile.Objects.PRM9LogDecode;

namespace PRM9_mobile.Objects
{
    public abstract class PRM9LogBase : ILogRecord
    {
        public uint Hours;
        public uint Timestamp;

        public RecType Type => TypeVirtual();
        public int Size => SizeVirtual();
        public JsonValue JsonValue => JsonValueVirtual();

        public uint Init(ByteBuffer buffer, uint hours)
        {
            return InitVirtual(buffer, hours);
        }

        /// <summary>
        /// Writes header and body when both fit in sizeLimit bytes; false, writing nothing,
        /// when they do not.
        /// </summary>
        public bool Write(ByteBuffer buffer, uint sizeLimit)
        {
            var body = new ByteBuffer();
            WriteVirtual(body);
            if (body.Count > SIZE_MASK || 2 + body.Count > sizeLimit)
                return false;

            buffer.Write((ushort)(((int)Type << TYPE_SHIFT) | body.Count));
            buffer.Write(body.ToArray());
            return true;
        }

        protected virtual RecType TypeVirtual()
        {
            return RecType.Timestamp;
        }

        protected abstract int SizeVirtual();

        protected abstract string TypeName();

        protected virtual JsonValue JsonValueVirtual()
        {
            return JsonValue.CreateObject("type", TypeName());
        }

        public abstract uint InitVirtual(ByteBuffer buffer, uint hours);

        public virtual void WriteVirtual(ByteBuffer buffer)
        {
        }
    }
}
