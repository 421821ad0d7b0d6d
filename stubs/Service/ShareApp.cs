// Stands in for the vendor's share app (the service peer): runs exports, links viewers and preview generators to the CAD apps.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using DorviLin;
using vim;

namespace Service
{
	/// <summary>The share peer (the clients' appShare).</summary>
	public class ShareApp : Peer
	{
		static readonly string root = Environment.GetEnvironmentVariable("EVVIREL_PROJECTS") ?? Path.Combine(Path.GetTempPath(), "Evvirel", "projects");
		readonly Dictionary<int, string> documents = new Dictionary<int, string>();
		readonly Queue<Action<byte[]>> retryCancel = new Queue<Action<byte[]>>();

		public ShareApp(AppConfig config) : base(config)
		{
		}

		public override void OnConnected(AppClient app)
		{
			base.OnConnected(app);
			var cad = app as AppMirrorClient;
			if (cad == null || cad.kind != KindCad)
				return;
			cad.rpc.request(cad, "rpcRequestLogFiles", null, (res, data) =>
			{
				var files = data == null ? null : MsgArg.Deserialize(data).asStrings?.list;
				Console.WriteLine("peer {0} log files ({1}): {2}", cad.PeerID, res, files == null ? "" : string.Join(", ", files));
			});
		}

		public override void OnSMarkerApi(AppCommon from, SMarkerApi api)
		{
			base.OnSMarkerApi(from, api);
			lock (documents)
			{
				if (api.code == SMarkerApi.Code.DocumentActive || api.code == SMarkerApi.Code.DocumentRenamed)
					documents[from.PeerID] = api.file_name;
				else if (api.code == SMarkerApi.Code.DocumentClosed)
					documents.Remove(from.PeerID);
			}
		}

		string document(AppCommon cad)
		{
			lock (documents)
				return documents.TryGetValue(cad.PeerID, out var doc) ? doc : null;
		}

		// The project folder of a CAD app's active document.
		ProjectRef project(AppCommon cad)
		{
			var doc = document(cad);
			return doc == null ? null : new ProjectRef { bucketName = "local", filePath = Path.Combine(root, Path.GetFileNameWithoutExtension(doc)) };
		}

		static byte[] peerArg(int id) => MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = id } });

		// Runs the CAD app's export task into folder; done gets whether it succeeded.
		void export(AppMirrorClient cad, string folder, bool all, Action<bool> done)
		{
			Console.WriteLine("export of peer {0} into {1}", cad.PeerID, folder);
			var args = new ExportArgs { export_params = new ExportArgs.ExportParams { model3d = true, sheets = all, point_cloud = all }, project_path = folder };
			var progress = new RPC.ProgressAsync(p =>
			{
				float value = p.Get(out var message);
				Console.WriteLine("  {0,3:0}% {1} {2}", value * 100, p.GetOperation(out _, out _), message);
			}) { Threshold = 0.05f };
			cad.rpc.task(cad, "rpcExport", ExportArgs.SerializeToBytes(args), (res, data) =>
			{
				var answer = data == null ? null : ExportArgs.Deserialize(data);
				bool ok = res == RPC.Result.Ok && answer != null && answer.res == 0;
				Console.WriteLine("export into {0}: {1} {2} {3}", folder, res, answer?.res, answer?.error_message);
				done(ok);
			}, progress);
		}

		// Has a viewer open the project and answers its peer id once it reports the project.
		void openInViewer(ProjectRef project, Action<byte[]> answer)
		{
			var viewers = Peers(KindViewer).Cast<AppViewerMirrorClient>().ToList();
			var viewer = viewers.FirstOrDefault(v => v.projectRef?.filePath == project?.filePath) ?? viewers.FirstOrDefault();
			if (viewer == null || project == null)
			{
				answer(peerArg(-1));
				return;
			}
			viewer.rpc.action("rpcOpenProject", ProjectRef.SerializeToBytes(project), viewer);
			new Thread(() =>
			{
				for (int i = 0; i < 50 && !(viewer.isGuiReady && viewer.projectRef?.filePath == project.filePath); i++)
					Thread.Sleep(200);
				answer(peerArg(viewer.PeerID));
			}) { IsBackground = true }.Start();
		}

		// Exports into the project and has a viewer open it; -1 when the export fails.
		void exportAndOpen(AppMirrorClient cad, ProjectRef project, bool all, Action<byte[]> answer)
		{
			export(cad, project.filePath, all, ok =>
			{
				if (ok)
					openInViewer(project, answer);
				else
					answer(peerArg(-1));
			});
		}

		public void rpcRequestExport(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			var cad = (AppMirrorClient)from;
			var arg = data == null ? new MsgArg() : MsgArg.Deserialize(data);
			var project = this.project(cad);
			if (project == null)
			{
				Console.WriteLine("peer {0} has no active document", cad.PeerID);
				answer(peerArg(-1));
				return;
			}
			if (arg.asBool?.val != true)
			{
				exportAndOpen(cad, project, true, answer);
				return;
			}
			// Night: each named project in turn, else the document's.
			var names = arg.asStrings?.list;
			var folders = new Queue<string>(names == null || names.Count == 0 ? new List<string> { project.filePath } : names.Select(n => Path.Combine(root, n)));
			Action<bool> next = null;
			next = ok =>
			{
				if (folders.Count == 0)
					answer(peerArg(-1));
				else
					export(cad, folders.Dequeue(), true, next);
			};
			next(true);
		}

		public void rpcRequestExportClashes(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			var project = this.project(from);
			if (project == null)
				answer(peerArg(-1));
			else
				exportAndOpen((AppMirrorClient)from, project, false, answer);
		}

		public void rpcRequestLinkViewer(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			openInViewer(project(from), answer);
		}

		public void rpcRequestPreviewGenerator(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			answer(MsgArgInt.SerializeToBytes(new MsgArgInt { val = Peers(KindPreviewGen).FirstOrDefault()?.PeerID ?? -1 }));
		}

		public void rpcRequestGetSwitchbackLink(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			var link = new SwitchbackLink { project = project(from), document = document(from) };
			answer(MsgArg.SerializeToBytes(new MsgArg { asBinary = SwitchbackLink.SerializeToBytes(link) }));
		}

		public void rpcRequestProjectLink(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			rpcRequestGetSwitchbackLink(from, data, answer);
		}

		public void rpcRequestRetryCancel(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			Console.WriteLine("peer {0}: {1}\ntype retry or cancel", from.PeerID, data == null ? "" : MsgArg.Deserialize(data).asString);
			lock (retryCancel)
				retryCancel.Enqueue(answer);
		}

		public override void OnLine(string line)
		{
			Action<byte[]> answer = null;
			lock (retryCancel)
				if ((line == "retry" || line == "cancel") && retryCancel.Count > 0)
					answer = retryCancel.Dequeue();
			if (answer == null)
				Console.WriteLine("nothing asks for '{0}'", line);
			else
				answer(MsgArg.SerializeToBytes(new MsgArg { asBool = new MsgArgBool { val = line == "cancel" } }));
		}
	}
}
