/*
 * One growable byte store with an absolute read index and an absolute write index. Writes append
 * at WriteIndex and grow the store; reads start at ReadIndex. Reading past Count never throws: it
 * returns 0 (or an empty string), sets Overflow and leaves ReadIndex where it was. The unsuffixed
 * Read and Write forms are big-endian like the _BE forms; the _LE forms are little-endian. Text is
 * one byte a character.
 */
using System.Text;

namespace UtilsLib
{
	public class ByteBuffer
	{
		byte[] data;

		public int ReadIndex;
		public int WriteIndex;
		public bool Overflow;

		public int Count => WriteIndex;
		public int Available => Math.Max(0, Count - ReadIndex);

		public ByteBuffer() : this(64) { }

		public ByteBuffer(int capacity)
		{
			data = new byte[Math.Max(capacity, 1)];
		}

		public ByteBuffer(byte[] data) : this(data, false) { }

		/// <summary>
		/// A read buffer over the whole array; copy makes it work on its own copy.
		/// </summary>
		public ByteBuffer(byte[] data, bool copy)
		{
			this.data = copy ? (byte[])data.Clone() : data;
			WriteIndex = data.Length;
		}

		/// <summary>
		/// A read buffer over a copy of the slice, with indices starting at 0.
		/// </summary>
		public ByteBuffer(byte[] data, int offset, int size)
		{
			this.data = new byte[Math.Max(size, 1)];
			Array.Copy(data, offset, this.data, 0, size);
			WriteIndex = size;
		}

		public byte this[int index]
		{
			get => data[index];
			set => data[index] = value;
		}

		public byte[] GetInternalBuffer() => data;

		public byte[] ToArray() => ToArray(0, Count);

		public byte[] ToArray(int index, int count)
		{
			var ret = new byte[count];
			Array.Copy(data, index, ret, 0, count);
			return ret;
		}

		public void SetSize(int size)
		{
			Reserve(size);
			WriteIndex = size;
		}

		void Reserve(int size)
		{
			if (size > data.Length)
				Array.Resize(ref data, Math.Max(size, data.Length * 2));
		}

		/// <summary>
		/// Reads n bytes as one unsigned number; false, with Overflow set, when fewer remain.
		/// </summary>
		bool ReadRaw(int n, bool bigEndian, out ulong value)
		{
			value = 0;
			if (ReadIndex < 0 || Available < n)
			{
				Overflow = true;
				return false;
			}
			for (int i = 0; i < n; i++)
			{
				int ix = bigEndian ? ReadIndex + i : ReadIndex + n - 1 - i;
				value = (value << 8) | data[ix];
			}
			ReadIndex += n;
			return true;
		}

		void WriteRaw(ulong value, int n, bool bigEndian)
		{
			Reserve(WriteIndex + n);
			for (int i = 0; i < n; i++)
			{
				int shift = 8 * (bigEndian ? n - 1 - i : i);
				data[WriteIndex + i] = (byte)(value >> shift);
			}
			WriteIndex += n;
		}

		public byte Read_Byte() => ReadRaw(1, true, out var v) ? (byte)v : (byte)0;
		public short Read_Int16() => (short)Read_UInt16_BE();
		public ushort Read_UInt16() => Read_UInt16_BE();
		public ushort Read_UInt16_BE() => ReadRaw(2, true, out var v) ? (ushort)v : (ushort)0;
		public ushort Read_UInt16_LE() => ReadRaw(2, false, out var v) ? (ushort)v : (ushort)0;
		public uint Read_UInt32() => Read_UInt32_BE();
		public uint Read_UInt32_BE() => ReadRaw(4, true, out var v) ? (uint)v : 0;
		public uint Read_UInt32_LE() => ReadRaw(4, false, out var v) ? (uint)v : 0;
		public float Read_Single() => Read_Single_BE();
		public float Read_Single_BE() => BitConverter.UInt32BitsToSingle(Read_UInt32_BE());
		public float Read_Single_LE() => BitConverter.UInt32BitsToSingle(Read_UInt32_LE());

		public void Read(byte[] dst, int offset, int count)
		{
			if (Available < count)
			{
				Overflow = true;
				return;
			}
			Array.Copy(data, ReadIndex, dst, offset, count);
			ReadIndex += count;
		}

		/// <summary>
		/// fixedLength: an n-byte field holding text up to its first 0. Otherwise the text up to and
		/// including the first 0, at most n bytes.
		/// </summary>
		public string Read_ZeroString(int n, bool fixedLength = true)
		{
			int size = fixedLength ? n : Math.Min(n, Available);
			if (size <= 0 || Available < size)
			{
				Overflow = true;
				return "";
			}
			int end = Array.IndexOf(data, (byte)0, ReadIndex, size);
			int len = (end < 0 ? ReadIndex + size : end) - ReadIndex;
			var text = Encoding.Latin1.GetString(data, ReadIndex, len);
			ReadIndex += fixedLength || end < 0 ? size : len + 1;
			return text;
		}

		public uint Get_UInt32(int index) =>
			(uint)(data[index] << 24 | data[index + 1] << 16 | data[index + 2] << 8 | data[index + 3]);

		public static uint Get_UInt32_LE(byte[] bytes, int index) =>
			(uint)(bytes[index] | bytes[index + 1] << 8 | bytes[index + 2] << 16 | bytes[index + 3] << 24);

		public void Write(byte value) => WriteRaw(value, 1, true);
		public void Write(ushort value) => WriteRaw(value, 2, true);
		public void Write(short value) => WriteRaw((ushort)value, 2, true);
		public void Write(uint value) => WriteRaw(value, 4, true);
		public void Write(float value) => Write_BE(value);
		public void Write(byte[] bytes) => Write(bytes, 0, bytes.Length);

		public void Write(byte[] bytes, int offset, int size)
		{
			Reserve(WriteIndex + size);
			Array.Copy(bytes, offset, data, WriteIndex, size);
			WriteIndex += size;
		}

		public void Write_BE(int value) => WriteRaw((uint)value, 4, true);
		public void Write_BE(uint value) => WriteRaw(value, 4, true);
		public void Write_BE(ushort value) => WriteRaw(value, 2, true);
		public void Write_BE(float value) => WriteRaw(BitConverter.SingleToUInt32Bits(value), 4, true);
		public void Write_LE(uint value) => WriteRaw(value, 4, false);
		public void Write_LE(ushort value) => WriteRaw(value, 2, false);
		public void Write_LE(float value) => WriteRaw(BitConverter.SingleToUInt32Bits(value), 4, false);

		/// <summary>
		/// The text followed by one 0.
		/// </summary>
		public void Write_ZeroString(string text)
		{
			Write(Encoding.Latin1.GetBytes(text));
			Write((byte)0);
		}

		/// <summary>
		/// A fixed n-byte field: at most n-1 characters, zero padded.
		/// </summary>
		public void Write_ZeroString(string text, int n)
		{
			var bytes = Encoding.Latin1.GetBytes(text.Length < n ? text : text.Substring(0, n - 1));
			Write(bytes);
			for (int i = bytes.Length; i < n; i++)
				Write((byte)0);
		}
	}
}
