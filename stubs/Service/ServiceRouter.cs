// Stands in for the vendor's local service: the router that joins the programs' DorviLin clients.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using DorviLin;

namespace Service
{
	/// <summary>
	/// Gives each client a peer id, tells every client of the others and of each change, routes
	/// frames by destination (or to all) and tells the rest when a client goes.
	/// </summary>
	public class ServiceRouter
	{
		class Peer
		{
			public byte id;
			public Stream stream;
			public bool share;
			public byte[] info;
		}

		readonly TcpListener listener;
		readonly Dictionary<byte, Peer> peers = new Dictionary<byte, Peer>();

		public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

		public ServiceRouter(int port)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
			listener.Start();
			new Thread(accept) { IsBackground = true }.Start();
		}

		public void Stop()
		{
			listener.Stop();
			lock (peers)
				foreach (var peer in peers.Values)
					peer.stream.Close();
		}

		void accept()
		{
			try
			{
				while (true)
				{
					var client = listener.AcceptTcpClient();
					new Thread(() => serve(client)) { IsBackground = true }.Start();
				}
			}
			catch (SocketException)
			{
			}
		}

		void serve(TcpClient client)
		{
			var peer = new Peer { stream = client.GetStream() };
			try
			{
				var hello = Router.Read(peer.stream);
				if (hello == null)
					return;
				peer.info = hello.buf;
				peer.share = MsgArg.Deserialize(hello.buf).asStrings.list[0] == AppCommon.KindShare;
				lock (peers)
				{
					while (peers.ContainsKey(++peer.id)) ;
					foreach (var other in peers.Values)
						send(peer, new Router.Msg { type = (byte)AppCommon.MsgType.Peer, src_peer_id = other.id, dest_peer_id = peer.id, buf = other.info });
					send(peer, new Router.Msg { type = (byte)AppCommon.MsgType.Hello, dest_peer_id = peer.id });
					peers[peer.id] = peer;
					route(peer, new Router.Msg { type = (byte)AppCommon.MsgType.Peer, dest_peer_id = Router.Broadcast, buf = peer.info });
				}
				Router.Msg msg;
				while ((msg = Router.Read(peer.stream)) != null)
				{
					lock (peers)
					{
						if (msg.type == (byte)AppCommon.MsgType.Peer)
						{
							peer.info = msg.buf;
							msg.dest_peer_id = Router.Broadcast;
						}
						route(peer, msg);
					}
				}
			}
			catch (IOException)
			{
			}
			finally
			{
				lock (peers)
				{
					if (peers.Remove(peer.id))
						route(peer, new Router.Msg { type = (byte)AppCommon.MsgType.Gone, dest_peer_id = Router.Broadcast });
				}
				client.Close();
			}
		}

		// Under the lock; the frame leaves as from its sender.
		void route(Peer from, Router.Msg msg)
		{
			msg.src_peer_id = from.id;
			foreach (var peer in peers.Values)
				if (peer.id == msg.dest_peer_id || msg.dest_peer_id >= Router.BroadcastApps && peer != from && !(peer.share && msg.dest_peer_id == Router.BroadcastApps))
					send(peer, msg);
		}

		static void send(Peer peer, Router.Msg msg)
		{
			try
			{
				Router.Write(peer.stream, msg);
			}
			catch (Exception)
			{
			}
		}
	}
}
