using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using vim;

namespace DorviLin
{
	/// <summary>A peer on the service: this program's own (AppMasterClient) or a mirror of another.</summary>
	public abstract class AppCommon
	{
		public enum MsgType { RPC = 1, Hello = 2, Peer = 3, Gone = 4 } // type 0: SMarkerApi

		public const string KindCad = "cad", KindViewer = "viewer", KindPreviewGen = "previewgen", KindShare = "share";

		public RPC rpc;
		public int PeerID { get; internal set; }
		public abstract bool IsConnected { get; }
		public abstract AppCommon AppMaster { get; }

		/// <summary>Sends a frame from this program; dest_peer_id is the caller's.</summary>
		public abstract void Post(Router.Msg msg);

		/// <summary>
		/// To to_app; with none a mirror's own peer (as RPC's request defaults to its owner), and the
		/// master's to every peer (the share too when include_server_mirror).
		/// </summary>
		public void Post(byte[] buf, byte type, AppCommon to_app, bool include_server_mirror)
		{
			to_app = to_app ?? (this as AppMirrorClient);
			Post(new Router.Msg
			{
				type = type,
				buf = buf,
				dest_peer_id = to_app != null ? (byte)to_app.PeerID : include_server_mirror ? Router.Broadcast : Router.BroadcastApps
			});
		}

		public void PostBroadcast(byte[] buf, byte type)
		{
			Post(new Router.Msg { type = type, buf = buf, dest_peer_id = Router.Broadcast });
		}

		[DllImport("user32.dll")]
		static extern bool SetForegroundWindow(IntPtr hWnd);

		public static void Windows_SetForegroundWindow(IntPtr hwnd)
		{
			SetForegroundWindow(hwnd);
		}
	}

	public abstract class AppClient : AppCommon
	{
	}

	public class AppMasterClient : AppClient
	{
		public const string regValueLocation = "Location";

		public readonly AppConfig config;
		public AppCommon appShare;
		internal ServiceClient client;

		public AppMasterClient(AppConfig config)
		{
			this.config = config;
			rpc = new RPC(this);
		}

		public override bool IsConnected => client != null && client.IsConnected;
		public override AppCommon AppMaster => this;

		public override void Post(Router.Msg msg)
		{
			msg.src_peer_id = (byte)PeerID;
			client?.Send(msg);
		}

		/// <summary>Called for this program and for each peer once this program has its peer id.</summary>
		public virtual void OnConnected(AppClient app)
		{
		}

		public virtual void OnDisconnected(AppClient app)
		{
		}

		/// <summary>A type-0 frame from a peer: a document event or marker that it broadcast.</summary>
		public virtual void OnSMarkerApi(AppCommon from, SMarkerApi api)
		{
		}

		public virtual void RequestLogFiles(Action<List<string>> answer)
		{
			answer(new List<string>());
		}

		/// <summary>The share's request for this program's log files.</summary>
		public void rpcRequestLogFiles(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			RequestLogFiles(list => answer(MsgArg.SerializeToBytes(new MsgArg { asStrings = new MsgStrings { list = list } })));
		}
	}

	public class AppMirrorClient : AppClient
	{
		readonly AppMasterClient master;
		public readonly string kind;
		public int pid;
		internal bool gone;

		public AppMirrorClient(AppMasterClient master, int peerId, string kind)
		{
			this.master = master;
			this.kind = kind;
			PeerID = peerId;
			rpc = new RPC(this);
		}

		public override bool IsConnected => !gone && master.IsConnected;
		public override AppCommon AppMaster => master;

		public override void Post(Router.Msg msg)
		{
			master.Post(msg);
		}
	}

	public class AppViewerMirrorClient : AppMirrorClient
	{
		public bool isGuiReady;
		public IntPtr hwnd;
		public ProjectRef projectRef;
		public int projectPositioning;
		public Action<bool> OnGuiReadyChanged;

		public AppViewerMirrorClient(AppMasterClient master, int peerId) : base(master, peerId, KindViewer)
		{
		}
	}
}
