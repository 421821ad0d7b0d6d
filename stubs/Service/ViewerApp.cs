// Stands in for the viewer program: opens the projects the share names, prints what the CAD app sends, and calls the CAD app from typed commands.
using System;
using System.Collections.Generic;
using System.Linq;
using DorviLin;
using vim;
using vim.SearchProto;
using vim.Switchback;

namespace Service
{
	public class ViewerApp : Peer
	{
		ProjectRef project;
		int positioning;

		public ViewerApp(AppConfig config) : base(config)
		{
		}

		public override void OnConnected(AppClient app)
		{
			base.OnConnected(app);
			if (app == this)
				ServiceClient.Singleton.PostInfo(true, project, positioning);
		}

		// The share's action: open a project (ProjectRef).
		public void rpcOpenProject(AppCommon from, byte[] data)
		{
			open(ProjectRef.Deserialize(data), positioning);
		}

		void open(ProjectRef project, int positioning)
		{
			this.project = project;
			this.positioning = positioning;
			Console.WriteLine("project {0} (positioning {1})", project.filePath, positioning);
			ServiceClient.Singleton.PostInfo(true, project, positioning);
		}

		public void rpcMarker(AppCommon from, byte[] data)
		{
			Console.WriteLine("marker from peer {0}: {1}", from.PeerID, text(SMarkerApi.Deserialize(data)));
		}

		public void rpcActivateMarkers(AppCommon from, byte[] data)
		{
			Console.WriteLine("activate markers of peer {0}", MsgArg.Deserialize(data).asInt?.val);
		}

		public void RpcRequest_ViewerSwitchback_ToIssue(AppCommon from, byte[] data)
		{
			var r = ToIssue_Request.Deserialize(data);
			var slot = r.VisualOperations?.FirstOrDefault()?.selection?.items?.FirstOrDefault()?.selection_cond?.storage_slot;
			Console.WriteLine("new issue from peer {0}: snapshot {1} / {2} bytes, {3}, {4} selected, document {5}", from.PeerID,
				r.Snapshot?.buffer_original?.Length, r.Snapshot?.buffer_small?.Length,
				r.Camera != null ? "camera " + text(r.Camera) : r.Sheet != null ? "sheet " + r.Sheet.name + " " + r.Sheet.id : "no view",
				slot?.count ?? 0, r.SwitchbackLink?.document);
		}

		public void rpcActionUpdateSwitchbackLink(AppCommon from, byte[] data)
		{
			var link = data == null ? null : SwitchbackLink.Deserialize(MsgArg.Deserialize(data).asBinary);
			Console.WriteLine("switchback link: project {0}, document {1}", link?.project?.filePath, link?.document);
		}

		// The transform for this viewer's positioning, from the CAD app that asks.
		public void RpcGetTransform(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			var item = SelectionStorageItemLIIL.Deserialize(data);
			Console.WriteLine("transform asked for {0} {1}", item.document, item.id);
			from.rpc.request(from, "RpcRequest_TransformProvider_GetTransformForPositioning",
				GetTransform_Request.SerializeToBytes(new GetTransform_Request { Positioning = positioning }),
				(res, bytes) => answer(bytes ?? GetTransform_Response.SerializeToBytes(new GetTransform_Response { Transform = new List<double>() })));
		}

		static Vector3 vec(string s)
		{
			var v = s.Split(',').Select(float.Parse).ToArray();
			return new Vector3 { x = v[0], y = v[1], z = v[2] };
		}

		static string text(Vector3 v) => v == null ? "-" : $"{v.x},{v.y},{v.z}";
		static string text(SMarker.Camera c) => $"eye {text(c.eye)} target {text(c.target)}";
		static string text(SMarkerApi m) => m.marker?.camera == null ? m.code + " " + m.file_name : text(m.marker.camera) + ", " + (m.marker.planes?.Count ?? 0) + " planes";

		// <eye> <target> [plane] [d,nx,ny,nz ...] [ids ...]
		static CommonArgs view(string[] w, int at, List<Entity> ids)
		{
			var args = new CommonArgs
			{
				Camera = new SMarker.Camera { eye = vec(w[at]), target = vec(w[at + 1]), up = new Vector3 { y = 1 }, fov = 60 },
				SectionCuts = new List<SPlane5>()
			};
			foreach (var s in w.Skip(at + 2).Where(s => s != "plane"))
			{
				var p = s.Split(',');
				if (p.Length == 4)
					args.SectionCuts.Add(new SPlane5 { dist = double.Parse(p[0]), normal = vec(string.Join(",", p.Skip(1))) });
				else
					ids?.Add(new Entity { AuthoringToolId = s });
			}
			return args;
		}

		// The connected CAD app, or null after saying there is none.
		AppMirrorClient cad()
		{
			var cad = Peers(KindCad).FirstOrDefault();
			if (cad == null)
				Console.WriteLine("no CAD app");
			return cad;
		}

		void call(string method, byte[] data, Func<byte[], string> text)
		{
			cad()?.rpc.request(method, data, (res, bytes) => Print(res, bytes, text));
		}

		void act(string method, byte[] data)
		{
			cad()?.rpc.action(method, data);
		}

		static string list(byte[] b) => string.Join(", ", MsgArg.Deserialize(b).asStrings?.list ?? new List<string>());
		static string success(byte[] b) => "success: " + PlainResponse.Deserialize(b).Success;
		static byte[] intArg(string s) => MsgArgInt.SerializeToBytes(new MsgArgInt { val = int.Parse(s) });

		public override void OnLine(string line)
		{
			var w = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			string cmd = string.Join(" ", w.Take(2));
			try
			{
				if (cmd == "switchback 2d")
					call("RpcRequest_Switchback_From2d", From2d_Request.SerializeToBytes(new From2d_Request
					{
						Sheet = new SMarker.Sheet { name = string.Join(" ", w.Skip(2).Take(w.Length - 3)), id = int.Parse(w.Last()) }
					}), success);
				else if (cmd == "switchback clash")
				{
					var ids = new List<Entity>();
					var args = view(w, 2, ids);
					call("RpcRequest_Switchback_FromClash", FromClash_Request.SerializeToBytes(new FromClash_Request { CommonArgs = args, Selected = ids }), success);
				}
				else if (cmd == "switchback 3d" || cmd == "switchback issue")
				{
					var ids = new List<Entity>();
					var args = view(w, 2, ids);
					call(w[1] == "3d" ? "RpcRequest_Switchback_From3d" : "RpcRequest_Switchback_FromIssue",
						From3d_Request.SerializeToBytes(new From3d_Request { CommonArgs = args, Selected = ids }), success);
				}
				else if (cmd == "views")
					call("rpcRequestGetViews", null, list);
				else if (cmd == "sheets")
					call("rpcRequestSheets", null, list);
				else if (cmd == "merge data")
					call("rpcRequestGetMergeData", null, b => string.Join("\n", (CadMergeData.Deserialize(b).models ?? new List<CadModelMergeData>()).Select(m =>
						$"{string.Join("/", m.path ?? new List<string>())}: {m.name}, {m.sourceFileName}, id {m.cadModelId}")));
				else if (w[0] == "marker")
				{
					var args = view(w, 1, null);
					var marker = new SMarkerApi { marker = new SMarker { camera = args.Camera, planes = args.SectionCuts } };
					call("rpcRequestMarker", SMarkerApi.SerializeToBytes(marker), b => "marker: " + text(SMarkerApi.Deserialize(b)));
				}
				else if (w[0] == "transform")
					call("RpcRequest_TransformProvider_GetTransformForPositioning", GetTransform_Request.SerializeToBytes(new GetTransform_Request { Positioning = int.Parse(w[1]) }),
						b => "transform: " + string.Join(" ", GetTransform_Response.Deserialize(b).Transform));
				else if (cmd == "process memory")
					call("rpcRequestProcessMemory", null, b => MsgArgInt.Deserialize(b).val + " MB");
				else if (cmd == "set positioning")
					act("rpcActionSetPositioning", intArg(w[2]));
				else if (cmd == "ask positioning")
					call("rpcRequestPositioning", null, b => "positioning " + MsgArgInt.Deserialize(b).val);
				else if (cmd == "clear link")
					act("rpcActionClearLink", null);
				else if (w[0] == "night")
					act("rpcActionNightOptions", w.Length < 2 ? null : MsgArg.SerializeToBytes(new MsgArg { asStrings = new MsgStrings { list = w.Skip(1).ToList() } }));
				else if (w[0] == "open")
					open(new ProjectRef { bucketName = "local", filePath = w[1] }, w.Length > 2 ? int.Parse(w[2]) : positioning);
				else
					Console.WriteLine("commands: switchback 3d|issue|clash <eye x,y,z> <target x,y,z> [plane d,nx,ny,nz ...] [ids ...], switchback 2d <sheet> <id>, views, sheets, merge data, marker <eye> <target> [planes], transform <n>, process memory, set positioning <n>, ask positioning, clear link, night [project ...], open <folder> [positioning]");
			}
			catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is InvalidOperationException)
			{
				Console.WriteLine("bad command: {0}", e.Message);
			}
		}
	}
}
