// Stands in for the vendor's service program: `mono Service.exe` runs the router and the share peer.
using System;
using System.Collections.Generic;
using System.Threading;
using DorviLin;

namespace Service
{
	static class Program
	{
		static void Main(string[] args)
		{
			var config = new AppConfig { kind = AppCommon.KindShare };
			var router = new ServiceRouter(config.port);
			Console.WriteLine("service on localhost:{0}", router.Port);
			new ServiceClient(new ShareApp(config)).Begin(5, false, ok => Console.WriteLine("share peer {0}", ok ? "connected" : "not connected"));
			Thread.Sleep(Timeout.Infinite);
		}
	}

	/// <summary>The share peer (the clients' appShare): asks each CAD client for its log files.</summary>
	public class ShareApp : AppMasterClient
	{
		public ShareApp(AppConfig config) : base(config)
		{
		}

		public override void OnConnected(AppClient app)
		{
			var cad = app as AppMirrorClient;
			if (cad == null || cad.kind != KindCad)
				return;
			cad.rpc.request(cad, "rpcRequestLogFiles", null, (res, data) =>
			{
				var files = data == null ? null : MsgArg.Deserialize(data).asStrings?.list;
				Console.WriteLine("peer {0} log files ({1}): {2}", cad.PeerID, res, files == null ? "" : string.Join(", ", files));
			});
		}
	}
}
