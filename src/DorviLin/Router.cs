using System;
using System.IO;

namespace DorviLin
{
	/// <summary>
	/// Frames on the service connection: a 4-byte little-endian length, then type, src_peer_id,
	/// dest_peer_id and buf.
	/// </summary>
	public class Router
	{
		public const byte Broadcast = 255;     // every peer but the sender
		public const byte BroadcastApps = 254; // every peer but the sender and the share

		public class Msg
		{
			public byte type;
			public byte src_peer_id;
			public byte dest_peer_id;
			public byte[] buf;
		}

		public static void Write(Stream stream, Msg msg)
		{
			int n = msg.buf == null ? 0 : msg.buf.Length;
			var frame = new byte[7 + n];
			BitConverter.GetBytes(3 + n).CopyTo(frame, 0);
			frame[4] = msg.type;
			frame[5] = msg.src_peer_id;
			frame[6] = msg.dest_peer_id;
			if (n > 0)
				msg.buf.CopyTo(frame, 7);
			lock (stream)
				stream.Write(frame, 0, frame.Length);
		}

		/// <summary>Returns null at the end of the stream.</summary>
		public static Msg Read(Stream stream)
		{
			var head = read(stream, 4);
			var body = head == null ? null : read(stream, BitConverter.ToInt32(head, 0));
			if (body == null)
				return null;
			var buf = new byte[body.Length - 3];
			Array.Copy(body, 3, buf, 0, buf.Length);
			return new Msg { type = body[0], src_peer_id = body[1], dest_peer_id = body[2], buf = buf };
		}

		static byte[] read(Stream stream, int n)
		{
			var b = new byte[n];
			for (int i = 0, r; i < n; i += r)
				if ((r = stream.Read(b, i, n - i)) <= 0)
					return null;
			return b;
		}
	}
}
