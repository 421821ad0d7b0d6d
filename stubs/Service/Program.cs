// Stands in for the vendor's service program: `mono Service.exe` runs the router and the share peer; `viewer` and `previewgen` run those programs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using DorviLin;
using vim;

namespace Service
{
	static class Program
	{
		static void Main(string[] args)
		{
			string role = args.Length > 0 ? args[0] : AppCommon.KindShare;
			var config = new AppConfig { kind = role };
			Peer app;
			if (role == AppCommon.KindViewer)
				app = new ViewerApp(config);
			else if (role == AppCommon.KindPreviewGen)
				app = new PreviewGenApp(config);
			else
			{
				var router = new ServiceRouter(config.port);
				Console.WriteLine("service on localhost:{0}", router.Port);
				app = new ShareApp(config);
			}
			new ServiceClient(app).Begin(10, false, ok => Console.WriteLine("{0} peer {1}", role, ok ? "connected" : "not connected"));
			string line;
			while ((line = Console.ReadLine()) != null)
				app.OnLine(line.Trim());
			Thread.Sleep(Timeout.Infinite);
		}
	}

	/// <summary>A program on the service: knows the other peers and takes typed lines.</summary>
	public class Peer : AppMasterClient
	{
		public Peer(AppConfig config) : base(config)
		{
		}

		public virtual void OnLine(string line)
		{
		}

		protected List<AppMirrorClient> Peers(string kind)
		{
			return ServiceClient.Singleton.GetApps().Where(p => p.kind == kind && p.IsConnected).ToList();
		}

		public override void OnSMarkerApi(AppCommon from, SMarkerApi api)
		{
			Console.WriteLine("peer {0}: {1} {2}", from?.PeerID, api.code, api.file_name);
		}

		protected static void Print(RPC.Result res, byte[] data, Func<byte[], string> text)
		{
			Console.WriteLine(res != RPC.Result.Ok || data == null ? "answer: " + res + (data == null ? " (none)" : "") : text(data));
		}
	}
}
