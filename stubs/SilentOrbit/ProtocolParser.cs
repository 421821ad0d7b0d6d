// Stand-in for SilentOrbit.ProtocolBuffers (the protobuf runtime of the generated messages):
// only the members that the message classes call, written from those callers.
using System.IO;
using System.Text;

namespace SilentOrbit.ProtocolBuffers
{
	public enum Wire { Varint = 0, Fixed64 = 1, LengthDelimited = 2, Fixed32 = 5 }

	public class Key
	{
		public uint Field { get; set; }
		public Wire WireType { get; set; }

		public Key(uint field, Wire wireType)
		{
			Field = field;
			WireType = wireType;
		}
	}

	public static class ProtocolParser
	{
		/// <summary>A key is a varint of field number &lt;&lt; 3 | wire type; firstByte is its first byte, already read.</summary>
		public static Key ReadKey(byte firstByte, Stream stream)
		{
			ulong key = firstByte < 0x80 ? firstByte : (firstByte & 0x7FUL) | (ReadUInt64(stream) << 7);
			return new Key((uint)(key >> 3), (Wire)(key & 7));
		}

		public static void SkipKey(Stream stream, Key key)
		{
			switch (key.WireType)
			{
				case Wire.Varint: ReadUInt64(stream); return;
				case Wire.Fixed64: Skip(stream, 8); return;
				case Wire.LengthDelimited: Skip(stream, ReadUInt32(stream)); return;
				case Wire.Fixed32: Skip(stream, 4); return;
				default: throw new IOException("Unknown wire type: " + key.WireType);
			}
		}

		static void Skip(Stream stream, long count)
		{
			if (stream.CanSeek)
				stream.Seek(count, SeekOrigin.Current);
			else
				ReadExactly(stream, checked((int)count));
		}

		static byte[] ReadExactly(Stream stream, int count)
		{
			var buffer = new byte[count];
			for (int read = 0, n; read < count; read += n)
				if ((n = stream.Read(buffer, read, count - read)) <= 0)
					throw new EndOfStreamException();
			return buffer;
		}

		public static ulong ReadUInt64(Stream stream)
		{
			ulong value = 0;
			for (int shift = 0; shift < 64; shift += 7)
			{
				int b = stream.ReadByte();
				if (b < 0)
					throw new EndOfStreamException();
				value |= (ulong)(b & 0x7F) << shift;
				if (b < 0x80)
					return value;
			}
			throw new InvalidDataException("Varint longer than 10 bytes");
		}

		public static uint ReadUInt32(Stream stream) => (uint)ReadUInt64(stream);

		/// <summary>
		/// Here any nonzero varint of any length reads as true; SilentOrbit reads one byte and
		/// throws on a value other than 0 or 1.
		/// </summary>
		public static bool ReadBool(Stream stream) => ReadUInt64(stream) != 0;

		public static byte[] ReadBytes(Stream stream) => ReadExactly(stream, checked((int)ReadUInt32(stream)));

		public static string ReadString(Stream stream) => Encoding.UTF8.GetString(ReadBytes(stream));

		public static void WriteUInt64(Stream stream, ulong value)
		{
			for (; value >= 0x80; value >>= 7)
				stream.WriteByte((byte)(value | 0x80));
			stream.WriteByte((byte)value);
		}

		public static void WriteBool(Stream stream, bool value) => stream.WriteByte(value ? (byte)1 : (byte)0);

		public static void WriteBytes(Stream stream, byte[] bytes)
		{
			WriteUInt64(stream, (ulong)bytes.Length);
			stream.Write(bytes, 0, bytes.Length);
		}
	}
}
