using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Bentley.DgnPlatformNET;
using Bentley.MstnPlatformNET;
using DorviLin;
using vim;
using vim.Switchback;

namespace Evvirel
{
	/// <summary>
	/// What the other apps ask of the CAD session; the handlers run on the main thread (dispatcher),
	/// where an exception would end the program, so each one catches and still answers.
	/// </summary>
	public class MarkersApp : ISwitchbackSupporter, ITransformProviderSupporter
	{
		public static MarkersApp Instance;
		public Dispatcher dispatcher;

		public MarkersApp(Dispatcher dispatcher)
		{
			this.dispatcher = dispatcher;
			Instance = this;
		}

		static AppCadMasterClient Cad => (AppCadMasterClient)ServiceClient.Singleton.appMaster;

		static void Answer(Action<byte[]> answer, Func<byte[]> make)
		{
			byte[] data = null;
			try
			{
				data = make();
			}
			catch (Exception e)
			{
				SLog.Write("MarkersApp: {0}", e.ToString());
			}
			answer(data);
		}

		static byte[] Strings(IEnumerable<string> list) => MsgArg.SerializeToBytes(new MsgArg { asStrings = new MsgStrings { list = list.ToList() } });

		// null when the folder can be written, else why not.
		static string CannotWrite(string path)
		{
			try
			{
				Directory.CreateDirectory(path);
				string probe = Path.Combine(path, ".evvirel-write");
				File.WriteAllText(probe, "");
				File.Delete(probe);
				return null;
			}
			catch (Exception e)
			{
				return $"The project folder '{path}' cannot be written: {e.Message}";
			}
		}

		/// <summary>
		/// Exports into ExportArgs.project_path; while the folder cannot be written the requesting app
		/// chooses retry or cancel. res: 0, -1 error, -2 canceled.
		/// </summary>
		public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, vib.ProgressAsyncInterface progress)
		{
			ExportArgs args;
			try
			{
				args = ExportArgs.Deserialize(data);
				string error;
				while ((error = CannotWrite(args.project_path)) != null && Cad.CmdRequestRetryCancel(from, error))
				{
				}
				if (error != null)
					throw new IOException(error);
				Cad.ProjectPath = args.project_path;
				var pb = new ProgressBar(progress);
				Export.DoExport(args, pb);
				var r = pb.Result;
				args.res = r == null || r.IsOk ? 0 : r.result == amazon.lib.Result.Canceled ? -2 : -1;
				args.error_message = args.res == 0 ? null : r.message ?? r.result.ToString();
			}
			catch (Exception e)
			{
				SLog.Write("MarkersApp.OnExport: {0}", e.ToString());
				args = new ExportArgs { res = -1, error_message = e.Message };
			}
			answer(ExportArgs.SerializeToBytes(args));
		}

		public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			Answer(answer, () => Strings(ViewPoints.SavedViews().Select(v => v.Name)));
		}

		public void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			Answer(answer, () => CadMergeData.SerializeToBytes(MicroStationLinkMerger.GetMergeData()));
		}

		public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			Answer(answer, () => Strings(Session.Instance.GetActiveDgnFile().GetModelIndexCollection().Where(m => m.ModelType == DgnModelType.Sheet).Select(m => m.Name)));
		}

		// Shows the marker's camera and section planes in the active view and answers the marker.
		public void disassemble(SMarkerApi marker, Action<SMarkerApi> answer)
		{
			var shown = Show(() => IssueTracker.OpMarkerView(new From3d_Request
			{
				CommonArgs = new CommonArgs { Camera = marker.marker.camera, SectionCuts = marker.marker.planes },
				Selected = new List<Entity>()
			}));
			answer(shown.Success ? marker : null);
		}

		static PlainResponse Show(Action show)
		{
			try
			{
				show();
				return new PlainResponse { Success = true };
			}
			catch (Exception e)
			{
				SLog.Write("MarkersApp: {0}", e.ToString());
				return new PlainResponse { Success = false };
			}
		}

		public PlainResponse From3d(From3d_Request request) => Show(() => IssueTracker.OpMarkerView(request));

		public PlainResponse FromIssue(From3d_Request request) => Show(() => IssueTracker.OpMarkerView(request));

		public PlainResponse FromClash(FromClash_Request request) =>
			Show(() => IssueTracker.OpMarkerView(new From3d_Request { CommonArgs = request.CommonArgs, Selected = request.Selected }));

		public PlainResponse From2d(From2d_Request request) => Show(() => IssueTracker.OnIssue2DShow(request));

		/// <summary>
		/// The active model's coordinates (UORs) to the exported scene's, as Export.Init places the
		/// root scene part: 3 axes, then the origin. Every positioning gets the same transform.
		/// </summary>
		public GetTransform_Response GetTransformForPositioning(GetTransform_Request request)
		{
			double k = 1 / ViewPoints.Scale(out var o);
			return new GetTransform_Response { Transform = new List<double> { k, 0, 0, 0, k, 0, 0, 0, k, o.x, o.y, o.z } };
		}
	}
}
