/*
 * Checks the generated message classes against bytes built by hand with ProtocolParser. The first
 * test reads one serialized message three ways and expects the same fields from each: whole with
 * Deserialize, behind a varint length with DeserializeLengthDelimited, and with a given length
 * through DeserializeLength. The second test writes unknown fields of every wire type ahead of a
 * known one and expects them skipped. It then feeds a zero key, a field that crosses the declared
 * length and a truncated field, expecting IOException, InvalidOperationException and
 * EndOfStreamException.
 */
using System;
using System.IO;
using DorviLin;
using SilentOrbit.ProtocolBuffers;
using Xunit;

namespace Evvirel.Tests
{
	public class MessageTests
	{
		/// <summary>
		/// Prefixes body with its varint length and rewinds, so reading starts at the prefix
		/// instead of at the end where writing left the stream.
		/// </summary>
		static MemoryStream Delimited(byte[] body)
		{
			var ms = new MemoryStream();
			ProtocolParser.WriteBytes(ms, body);
			ms.Position = 0;
			return ms;
		}

		[Fact]
		public void MessagesRoundTripInAllThreeReadForms()
		{
			// ExceptionMessage is set to an empty string and UserAgent is left unset, so the reads
			// can tell the two apart: the empty string comes back as an empty string, the unset
			// one as null.
			var web = new MsgWebRequestSimple { Url = "http://localhost/x", KeepAlive = true, Timeout = -1, ContentData = new byte[] { 1, 2 }, ExceptionMessage = "" };
			var bytes = MsgWebRequestSimple.SerializeToBytes(web);

			var whole = MsgWebRequestSimple.Deserialize(bytes);
			var delimited = MsgWebRequestSimple.DeserializeLengthDelimited(Delimited(bytes));
			// DeserializeLength gets the exact byte count here; the second test gives it a shorter
			// one.
			var bounded = MsgWebRequestSimple.DeserializeLength(new MemoryStream(bytes), bytes.Length);
			foreach (var read in new[] { whole, delimited, bounded })
			{
				Assert.Equal("http://localhost/x", read.Url);
				Assert.True(read.KeepAlive);
				Assert.Equal(-1, read.Timeout);
				Assert.Equal(new byte[] { 1, 2 }, read.ContentData);
				Assert.Equal("", read.ExceptionMessage);
				Assert.Null(read.UserAgent);
			}

			// 300 content bytes take a two-byte length prefix, since 300 is over 127.
			var item = new MsgMultipartFormDataItem { name = "file", filename = "a.txt", content = new byte[300], content_file_path = "/tmp/a.txt" };
			var itemBytes = MsgMultipartFormDataItem.SerializeToBytes(item);
			var itemRead = MsgMultipartFormDataItem.DeserializeLengthDelimited(Delimited(itemBytes));
			Assert.Equal(300, itemRead.content.Length);
			Assert.Equal("/tmp/a.txt", itemRead.content_file_path);
			Assert.Equal("a.txt", MsgMultipartFormDataItem.DeserializeLength(new MemoryStream(itemBytes), itemBytes.Length).filename);

			var pair = MsgNameValue.Deserialize(MsgNameValue.SerializeToBytes(new MsgNameValue { name = "n", value = "v" }));
			Assert.Equal("n", pair.name);
			Assert.Equal("v", pair.value);
		}

		[Fact]
		public void UnknownFieldsAreSkippedAndBrokenStreamsThrow()
		{
			// Field 7 as a varint of two bytes, field 8 as a fixed64, field 9 as bytes, then the name.
			var ms = new MemoryStream();
			// The key byte 7 << 3 = 56 has wire type 0; WriteUInt64 writes 300 as 0xAC then 0x02,
			// since 300 | 0x80 cut to a byte is 0xAC and 300 >> 7 is 2.
			ms.WriteByte(7 << 3); ProtocolParser.WriteUInt64(ms, 300);
			// Key 8 << 3 | 1 = 65 marks fixed64, so the eight zero bytes after it are skipped by
			// count.
			ms.WriteByte(8 << 3 | 1); ms.Write(new byte[8], 0, 8);
			// Key 74, then length 3; the payload 10 1 65 would read as a name field of its own, so
			// getting B below shows it was skipped as one block.
			ms.WriteByte(9 << 3 | 2); ProtocolParser.WriteBytes(ms, new byte[] { 10, 1, 65 });
			// 200 is written as 0xC8 0x01; ReadKey sees 0xC8 >= 0x80, takes 0x48 | 1 << 7 = 200
			// and shifts it right by 3 to field 25, wire type 0.
			ProtocolParser.WriteUInt64(ms, 25 << 3); ProtocolParser.WriteUInt64(ms, 5); // field 25: a key of two bytes
			// Key 10 is field 1 with wire type 2, the only known field in the stream, followed by
			// length 1.
			ms.WriteByte(10); ProtocolParser.WriteBytes(ms, new byte[] { 66 });
			var bytes = ms.ToArray();
			Assert.Equal("B", MsgNameValue.Deserialize(bytes).name);
			Assert.Equal("B", MsgNameValue.DeserializeLengthDelimited(Delimited(bytes)).name);

			// Field 0 is never valid.
			var zero = new byte[] { 0, 1 };
			// Byte 0 as a key is field 0 with wire type varint; each of the three read forms must
			// reject it with IOException.
			Assert.Throws<IOException>(() => MsgNameValue.Deserialize(zero));
			Assert.Throws<IOException>(() => MsgWebRequestSimple.DeserializeLength(new MemoryStream(zero), 2));
			Assert.Throws<IOException>(() => MsgMultipartFormDataItem.DeserializeLengthDelimited(Delimited(zero)));

			// A field that runs past the declared length: prefix says 3, the string holds 4 bytes.
			var over = new byte[] { 10, 4, 65, 66, 67, 68 };
			var overStream = new MemoryStream();
			ProtocolParser.WriteUInt64(overStream, 3);
			overStream.Write(over, 0, over.Length);
			overStream.Position = 0;
			// The prefix 3 covers only the key 10, the length 4 and the first string byte, so the
			// string runs past the end of the message.
			Assert.Throws<InvalidOperationException>(() => MsgNameValue.DeserializeLengthDelimited(overStream));
			Assert.Throws<InvalidOperationException>(() => MsgMultipartFormDataItem.DeserializeLength(new MemoryStream(over), 3));

			// A stream that ends inside a field.
			Assert.Throws<EndOfStreamException>(() => MsgWebRequestSimple.Deserialize(new byte[] { 10, 5, 65 }));
		}
	}
}
