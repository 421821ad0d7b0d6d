/*
 * Connects to the service over loopback TCP on the configured port, sends a Hello with this
 * process's info, and waits until a reader thread receives the Hello reply that carries this
 * program's peer id. The reader thread handles each frame by its type: Hello records the id and
 * reports the connection for the master and every known mirror, Peer creates or updates a mirror,
 * Gone removes one, RPC goes to an RPC object, and type 0 goes to the master's marker handler. The
 * peers dictionary is shared by the reader thread and by callers, so each access locks it. When
 * the stream ends, every mirror leaves and then the master hears of its own disconnection.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using vim;

namespace DorviLin
{
	/// <summary>
	/// The connection of one program (its appMaster) to the service: keeps a mirror per remote peer
	/// and hands each frame to the master or to the RPC object it belongs to.
	/// </summary>
	public class ServiceClient
	{
		/// <summary>
		/// Set by the constructor, so it holds the most recently constructed client.
		/// </summary>
		public static ServiceClient Singleton;
		public readonly AppMasterClient appMaster;
		readonly Dictionary<int, AppMirrorClient> peers = new Dictionary<int, AppMirrorClient>();
		/// <summary>
		/// Released by the Hello handler or by the end of readLoop, so connect stops waiting in
		/// either case.
		/// </summary>
		readonly ManualResetEvent welcomed = new ManualResetEvent(false);
		TcpClient tcp;
		Stream stream;
		/// <summary>
		/// Written by the reader thread and read from other threads.
		/// </summary>
		volatile bool connected;

		public ServiceClient(AppMasterClient appMaster)
		{
			Singleton = this;
			this.appMaster = appMaster;
			// Linking the master here routes the master's Post through Send.
			appMaster.client = this;
		}

		public bool IsConnected => connected;

		public AppCommon GetApp(int peerId)
		{
			lock (peers)
				return peers.TryGetValue(peerId, out var app) ? app : null;
		}

		/// <summary>Connects within the given seconds, on another thread when async; done gets the outcome.</summary>
		public void Begin(int seconds, bool async, Action<bool> done)
		{
			if (async)
				new Thread(() => done(connect(seconds))) { IsBackground = true }.Start();
			else
				done(connect(seconds));
		}

		bool connect(int seconds)
		{
			// A live connection returns at once without opening a second socket.
			if (connected)
				return true;
			var end = DateTime.Now.AddSeconds(seconds);
			while (true)
			{
				try
				{
					tcp = new TcpClient();
					tcp.Connect(IPAddress.Loopback, appMaster.config.port);
					break;
				}
				catch (SocketException)
				{
					// Refused attempts are retried every 500 ms until the deadline passes, then
					// connect gives up with false.
					if (DateTime.Now >= end)
						return false;
					Thread.Sleep(500);
				}
			}
			stream = tcp.GetStream();
			// Cleared before the reader starts, so that a Set left over from an earlier
			// connection's end cannot release the wait early.
			welcomed.Reset();
			// Only readLoop handles the Hello reply, so it is started before Hello is sent.
			new Thread(readLoop) { IsBackground = true }.Start();
			Send(new Router.Msg { type = (byte)AppCommon.MsgType.Hello, buf = info(false, null, 0) });
			// Waits at least one second even when the deadline has nearly passed: with 2 seconds
			// and 1.8 s spent connecting, it still waits 1000 ms. The result is true only if Hello
			// arrived.
			welcomed.WaitOne(Math.Max(1000, (int)(end - DateTime.Now).TotalMilliseconds));
			return connected;
		}

		public void Close()
		{
			tcp?.Close();
		}

		/// <summary>Tells every peer this program's state (a viewer's gui-ready, project and positioning).</summary>
		public void PostInfo(bool guiReady, ProjectRef projectRef, int positioning)
		{
			Send(new Router.Msg { type = (byte)AppCommon.MsgType.Peer, buf = info(guiReady, projectRef, positioning) });
		}

		// A peer's info: MsgArg.asStrings = kind, pid, hwnd, gui-ready, positioning[, bucketName, filePath].
		byte[] info(bool guiReady, ProjectRef projectRef, int positioning)
		{
			var process = Process.GetCurrentProcess();
			// The hwnd is sent as Int64 text so that onPeer can read it back with long.Parse; null
			// project strings become "" so that the list keeps seven entries.
			var list = new List<string> { appMaster.config.kind, process.Id.ToString(), process.MainWindowHandle.ToInt64().ToString(), guiReady ? "1" : "0", positioning.ToString() };
			if (projectRef != null)
				list.AddRange(new[] { projectRef.bucketName ?? "", projectRef.filePath ?? "" });
			return MsgArg.SerializeToBytes(new MsgArg { asStrings = new MsgStrings { list = list } });
		}

		internal void Send(Router.Msg msg)
		{
			try
			{
				// Router.Write locks the stream, so frames from different threads don't
				// interleave; any failure, including a null stream before connecting, is only
				// logged.
				Router.Write(stream, msg);
			}
			catch (Exception e)
			{
				SLog.Write("ServiceClient.Send: {0}", e.Message);
			}
		}

		void readLoop()
		{
			try
			{
				Router.Msg msg;
				// A null from Read (end of stream) ends the loop; an exception while handling one
				// frame is logged and the loop goes on, while a read exception ends it.
				while ((msg = Router.Read(stream)) != null)
				{
					try
					{
						onMsg(msg);
					}
					catch (Exception e)
					{
						SLog.Write("ServiceClient: {0}", e.ToString());
					}
				}
			}
			catch (Exception e)
			{
				SLog.Write("ServiceClient: {0}", e.Message);
			}
			// The peers are taken and cleared under the lock, but leave runs outside it, so
			// callbacks don't hold the lock. The final Set releases a connect that is still
			// waiting, and it then returns false.
			connected = false;
			AppMirrorClient[] all;
			lock (peers)
			{
				all = peers.Values.ToArray();
				peers.Clear();
			}
			foreach (var app in all)
				leave(app, all);
			appMaster.OnDisconnected(appMaster);
			welcomed.Set();
		}

		void onMsg(Router.Msg msg)
		{
			switch ((AppCommon.MsgType)msg.type)
			{
				case AppCommon.MsgType.Hello:
					// The service's Hello reply addresses this program, so dest_peer_id is its
					// peer id.
					appMaster.PeerID = msg.dest_peer_id;
					connected = true;
					appMaster.OnConnected(appMaster);
					// Mirrors that arrived before Hello are announced here, since onPeer announces
					// new peers only once connected.
					foreach (var app in GetApps())
						appMaster.OnConnected(app);
					welcomed.Set();
					break;
				case AppCommon.MsgType.Peer:
					onPeer(msg.src_peer_id, MsgArg.Deserialize(msg.buf).asStrings.list);
					break;
				case AppCommon.MsgType.Gone:
					AppMirrorClient gone;
					AppMirrorClient[] apps;
					lock (peers)
					{
						// A Gone for an unknown peer is ignored; the snapshot is taken before
						// removal, so the leaving mirror's own rpc is told too.
						if (!peers.TryGetValue(msg.src_peer_id, out gone))
							return;
						apps = peers.Values.ToArray();
						peers.Remove(msg.src_peer_id);
					}
					leave(gone, apps);
					break;
				case AppCommon.MsgType.RPC:
					var msgRPC = MsgRPC.Deserialize(msg.buf);
					var from = GetApp(msg.src_peer_id);
					var code = msgRPC.code;
					// Calls go to the master's rpc, replies to the rpc that made the call.
					bool reply = code == MsgRPC.Code.answer || code == MsgRPC.Code.task_answer || code == MsgRPC.Code.task_progress ||
						code == MsgRPC.Code.task_data_pipe_from_host || code == MsgRPC.Code.task_control_pipe_from_host;
					// A reply from the share, or from an unknown sender, goes to the master's rpc;
					// for example, an answer from a viewer mirror goes to that mirror's rpc.
					var rpc = reply && from != null && from != appMaster.appShare ? from.rpc : appMaster.rpc;
					rpc.OnInputMsgRPC(from, msg, msgRPC);
					break;
				case 0:
					appMaster.OnSMarkerApi(GetApp(msg.src_peer_id), SMarkerApi.Deserialize(msg.buf));
					break;
			}
		}

		public AppMirrorClient[] GetApps()
		{
			lock (peers)
				return peers.Values.ToArray();
		}

		void onPeer(int id, List<string> info)
		{
			AppMirrorClient app;
			bool added = false;
			lock (peers)
			{
				if (!peers.TryGetValue(id, out app))
				{
					// The kind chooses the class only on a peer's first Peer frame; later frames
					// keep the class already made.
					app = info[0] == AppCommon.KindViewer ? new AppViewerMirrorClient(appMaster, id) : new AppMirrorClient(appMaster, id, info[0]);
					peers[id] = app;
					added = true;
				}
			}
			app.pid = int.Parse(info[1]);
			if (app.kind == AppCommon.KindShare)
			{
				// Calls to the share and their replies use the master's rpc, whichever object makes them.
				app.rpc = appMaster.rpc;
				appMaster.appShare = app;
			}
			bool readyChanged = false, projectChanged = false;
			var viewer = app as AppViewerMirrorClient;
			if (viewer != null)
			{
				// A project is present only when the list has its two optional entries, seven in
				// all.
				var project = info.Count > 6 ? new ProjectRef { bucketName = info[5], filePath = info[6] } : null;
				bool ready = info[3] == "1";
				readyChanged = ready != viewer.isGuiReady;
				projectChanged = project?.bucketName != viewer.projectRef?.bucketName || project?.filePath != viewer.projectRef?.filePath;
				viewer.hwnd = new IntPtr(long.Parse(info[2]));
				viewer.isGuiReady = ready;
				viewer.projectRef = project;
				viewer.projectPositioning = int.Parse(info[4]);
			}
			// Before Hello the connection isn't yet up, and the Hello handler announces the peer
			// instead.
			if (added && connected)
				appMaster.OnConnected(app);
			if (readyChanged)
				viewer.OnGuiReadyChanged?.Invoke(viewer.isGuiReady);
			if (projectChanged)
				(appMaster as AppCadMasterClient)?.onViewerChangeProject(viewer, viewer.projectRef, viewer.projectPositioning);
		}

		// A peer went: every RPC object drops what waits on it, then the master hears of it.
		void leave(AppMirrorClient app, AppMirrorClient[] apps)
		{
			// Setting gone makes the mirror's IsConnected false at once.
			app.gone = true;
			if (appMaster.appShare == app)
				appMaster.appShare = null;
			// The master's rpc and each mirror's rpc drop calls waiting on the peer; apps includes
			// the leaving mirror itself.
			appMaster.rpc.OnDisconnected(app);
			foreach (var other in apps)
				other.rpc.OnDisconnected(app);
			appMaster.OnDisconnected(app);
		}
	}
}
