/*
 * Drives the running plug-in through its RPC methods and key-ins, and checks what it does to the
 * open drawing and what it sends to the share, viewers and preview generator. Every test starts
 * from the shared plug-in reset to main.dgn, with a ready viewer on project p1, and waits on
 * replies or peer calls with time limits. Camera expectations follow one mapping: scene value =
 * UORs × 1e-4 minus the origin scaled the same way, so scene x 1 reads back as (1 + 0.1) × 10000 =
 * 11000 UORs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Bentley.GeometryNET;
using Bentley.Interop.MicroStationDGN;
using Bentley.MstnPlatformNET;
using Bentley.MstnPlatformNET.InteropServices;
using DorviLin;
using vim;
using vim.SearchProto;
using vim.Switchback;
using Xunit;
using static Evvirel.Tests.PluginFixture;

namespace Evvirel.Tests
{
	// The plug-in on the host stand-in, asked by the test share and viewer or by key-ins.
	public class PluginTests : IClassFixture<PluginFixture>
	{
		readonly PluginFixture fx;

		public PluginTests(PluginFixture fx)
		{
			this.fx = fx;
			// xUnit builds a new instance for each test, so Reset runs before each one and no
			// link, selection or queued call carries over.
			fx.Reset();
		}

		static Vector3 V(float x, float y, float z) => new Vector3 { x = x, y = y, z = z };
		static SMarker.Camera Camera(float x) => new SMarker.Camera { eye = V(x, 2, 3), target = V(0, 0, 0), up = V(0, 0, 1), fov = 45 };
		static List<SPlane5> Planes => new List<SPlane5> { new SPlane5 { dist = 2, normal = V(0, 1, 0) } };
		static string Strings(byte[] data) => string.Join(",", MsgArg.Deserialize(data).asStrings.list);
		static bool Ok(byte[] data) => PlainResponse.Deserialize(data).Success;
		/// <summary>
		/// A PNG file keeps the image width as a big-endian 32-bit int in bytes 16 to 19, inside
		/// its IHDR chunk.
		/// </summary>
		static int PngWidth(byte[] png) => png[16] << 24 | png[17] << 16 | png[18] << 8 | png[19];

		// View 1: the camera's eye (UORs) and the first clip plane of the native view block.
		static unsafe string View()
		{
			// View 1 of the active view group is the Cam view of main.dgn.
			var view = Session.Instance.GetActiveDgnFile().GetViewGroups().GetActive().GetViewInformation(1);
			view.GetCamera(out var eye, out _, out _, out _);
			// Reads the native block directly: the leading int is printed first, then doubles that
			// start two ints (8 bytes) in. The expected strings show that int as 1 after one plane
			// and 6 after seven cuts.
			var block = (int*)view.GetNativeP();
			var p = (double*)(block + 2);
			return $"{Math.Round(eye.X)},{Math.Round(eye.Y)},{Math.Round(eye.Z)} {*block}: {p[0]} {p[1]},{p[2]},{p[3]}";
		}

		[Fact]
		public void ExportWritesTheProjectWithProgressAndAnswersBusyMeanwhile()
		{
			float progress = 0;
			string project = Path.Combine(fx.dir, "project");
			// Keeps the highest value reported, so a later lower report does not hide that
			// progress was made.
			var export = fx.Export(fx.cadAtShare, project, p => progress = Math.Max(progress, p));
			// Started while the first export is still running; the plug-in answers it at once with
			// res -6 and "Busy".
			var busy = fx.Export(fx.cadAtShare, project).Result;
			Assert.Equal((-6, "Busy"), (busy.res, busy.error_message));
			Assert.True(export.Wait(60000));
			Assert.Equal(0, export.Result.res);
			Assert.True(progress > 0);
			// The project folder must hold at least one file, at any depth.
			Assert.NotEmpty(Directory.GetFiles(project, "*", SearchOption.AllDirectories));
		}

		[Fact]
		public void NightAsksTheShareForABatchExport()
		{
			// Without options the request carries true and no project list.
			fx.Keyin("evvirel night");
			var arg = MsgArg.Deserialize(fx.share.Next("rpcRequestExport").data);
			Assert.True(arg.asBool.val && arg.asStrings == null);
			// Options are sent only once the first command has ended; given project p1, the
			// plug-in asks the share again and names p1.
			Until(() => !fx.cad.isCmdBusy);
			fx.cadAtViewer.rpc.action("rpcActionNightOptions", MsgArg.SerializeToBytes(new MsgArg { asStrings = new MsgStrings { list = new List<string> { "p1" } } }), fx.cadAtViewer);
			arg = MsgArg.Deserialize(fx.share.Next("rpcRequestExport").data);
			Assert.Equal((true, "p1"), (arg.asBool.val, arg.asStrings.list.Single()));
		}

		[Fact]
		public void ClashesAsksTheShareAndLinksTheViewerItNames()
		{
			fx.Keyin("evvirel clashes");
			fx.share.Next("rpcRequestExportClashes");
			// The share's reply names fx.viewer through viewerId, so the plug-in links that
			// viewer's mirror.
			Assert.Same(fx.ViewerAtCad, Until(() => fx.cad.linkedViewer));
		}

		[Theory]
		[InlineData("rpcRequestGetViews", "Cam,Top,Plan")]
		[InlineData("rpcRequestSheets", "Plan")]
		public void ViewerGetsViewAndSheetNames(string method, string names) => Assert.Equal(names, Strings(fx.Request(method)));

		[Fact]
		public void MarkerSetsTheCameraAndSectionPlanes()
		{
			var marker = new SMarkerApi { marker = new SMarker { camera = Camera(1), planes = Planes } };
			// The reply echoes the marker with its camera, eye x 1.
			Assert.Equal(1, SMarkerApi.Deserialize(fx.Request("rpcRequestMarker", SMarkerApi.SerializeToBytes(marker))).marker.camera.eye.x);
			// scene metres + origin (-0.1,-0.2,-0.3) at 10000 UORs a metre; the plane's normal turned by IssueTracker
			Assert.Equal("11000,22000,33000 1: 20000 0,0,-1", View());
		}

		[Fact]
		public void NewIssueWaitsForAViewerAndCarriesSnapshotSelectionAndCamera()
		{
			// The viewer is not ready and has no project, so the new issue must first ask the
			// share to link a viewer and then wait.
			fx.Viewer(false, null);
			fx.Keyin("select 101");
			fx.Keyin("evvirel new issue");
			fx.share.Next("rpcRequestLinkViewer");
			// Making the viewer ready on p1 lets the waiting issue go out to it.
			fx.Viewer(true, "p1");
			var issue = ToIssue_Request.Deserialize(fx.viewer.Next("RpcRequest_ViewerSwitchback_ToIssue").data);
			// The snapshot comes in two sizes, 1024 and 300 pixels wide.
			Assert.Equal((1024, 300), (PngWidth(issue.Snapshot.buffer_original), PngWidth(issue.Snapshot.buffer_small)));
			var slot = issue.VisualOperations.Single().selection.items.Single().selection_cond.storage_slot;
			// The selection made by the key-in travels as element id 101.
			Assert.Equal("101", SelectionStorageItemsLIILS.Deserialize(slot.storage).items.Single().id);
			// eye y -0.3 comes from view Cam's eye y -1000: -1000 × 1e-4 = -0.1, plus the -0.2
			// offset on y. The document "doc" is the share's rpcRequestGetSwitchbackLink answer,
			// and there is no sheet because a 3d model is active.
			Assert.Equal((-0.3f, "doc", (SMarker.Sheet)null), (issue.Camera.eye.y, issue.SwitchbackLink.document, issue.Sheet));
		}

		[Fact]
		public void NewIssueOnASheetCarriesTheSheet()
		{
			fx.Keyin("model active Plan");
			fx.Keyin("evvirel new issue");
			var issue = ToIssue_Request.Deserialize(fx.viewer.Next("RpcRequest_ViewerSwitchback_ToIssue").data);
			// On the sheet model Plan the issue carries the sheet name Plan and id 1, and no
			// camera.
			Assert.Equal(("Plan", 1, (SMarker.Camera)null), (issue.Sheet.name, issue.Sheet.id, issue.Camera));
		}

		[Fact]
		public void SwitchbackSetsCameraClipPlanesAndSelectsInModelAndReferences()
		{
			var entities = new List<Entity> { new Entity { AuthoringToolId = "101" }, new Entity { AuthoringToolId = "501" } };
			// a section box has six sides: a seventh cut is left out
			var cuts = Enumerable.Repeat(Planes[0], 7).ToList();
			var from3d = From3d_Request.SerializeToBytes(new From3d_Request { CommonArgs = new CommonArgs { Camera = Camera(1), SectionCuts = cuts }, Selected = entities });
			// Ok reads PlainResponse.Success.
			Assert.True(Ok(fx.Request("RpcRequest_Switchback_From3d", from3d)));
			// Camera(1) gives the same eye as in the marker test, and the block now reads 6
			// instead of 7.
			Assert.Equal("11000,22000,33000 6: 20000 0,0,-1", View());
			var selected = new List<long>();
			for (var e = Utilities.ComApp.ActiveDesignFile.DefaultModelReference.GetSelectedElements(); e.MoveNext();)
				selected.Add(e.Current.ID);
			// The selection holds 101 from main.dgn and 501 from the referenced other.dgn, in that
			// order.
			Assert.Equal(new long[] { 101, 501 }, selected);
			Assert.True(Ok(fx.Request("RpcRequest_Switchback_FromIssue", From3d_Request.SerializeToBytes(new From3d_Request { CommonArgs = new CommonArgs { Camera = Camera(2) } }))));
			// Issue and clash switchbacks move the camera too: eye x 2 gives (2 + 0.1) × 10000 =
			// 21000, and eye x 3 gives 31000.
			Assert.StartsWith("21000,", View());
			Assert.True(Ok(fx.Request("RpcRequest_Switchback_FromClash", FromClash_Request.SerializeToBytes(new FromClash_Request { CommonArgs = new CommonArgs { Camera = Camera(3) } }))));
			Assert.StartsWith("31000,", View());
		}

		[Fact]
		public void Switchback2dOpensTheReferencedFileAndItsSheet()
		{
			var request = new From2d_Request { Sheet = new SMarker.Sheet { name = "RefSheet", id = 1 } };
			Assert.True(Ok(fx.Request("RpcRequest_Switchback_From2d", From2d_Request.SerializeToBytes(request))));
			// RefSheet exists only in other.dgn, so the plug-in opens that file and makes RefSheet
			// the active model.
			Assert.Equal((fx.Other, "RefSheet"), (Session.Instance.GetActiveDgnFile().GetFileName(), Session.Instance.GetActiveDgnModel().ModelName));
		}

		[Fact]
		public void TransformTakesModelUorsToTheScene()
		{
			var request = GetTransform_Request.SerializeToBytes(new GetTransform_Request { Positioning = 1 });
			var t = GetTransform_Response.Deserialize(fx.Request("RpcRequest_TransformProvider_GetTransformForPositioning", request)).Transform;
			// Scale 1e-4 on each axis, and a translation of -0.1,-0.2,-0.3, which is the origin
			// 1000,2000,3000 times 1e-4, negated.
			Assert.Equal(new[] { 1e-4, 0, 0, 0, 1e-4, 0, 0, 0, 1e-4, -0.1, -0.2, -0.3 }, t);
		}

		[Fact]
		public void ViewerIsLinkedReusedRelinkedAndGetsAWaitingMarkerOnce()
		{
			fx.Keyin("evvirel activate");
			// The first activate links a viewer, which makes the first link request to the share.
			Until(() => fx.cad.linkedViewer);
			// A second activate reuses the link without asking the share, and activates markers on
			// the viewer.
			fx.Keyin("evvirel activate");
			fx.viewer.Next("rpcActivateMarkers");
			// Changing the viewer's project clears the link.
			fx.Viewer(true, "p2");
			Until(() => fx.cad.linkedViewer == null);

			var other = new Peer(fx.router.Port, AppCommon.KindViewer);
			// A second viewer on p3; the wait ensures the plug-in's mirror has its project before
			// the share names it.
			other.client.PostInfo(true, new ProjectRef { filePath = "p3" }, 0);
			Until(() => (ServiceClient.Singleton.GetApp(other.PeerID) as AppViewerMirrorClient)?.projectRef);
			fx.share.viewerId = other.PeerID;
			fx.Keyin("evvirel activate");
			Until(() => fx.cad.linkedViewer?.PeerID == other.PeerID);
			// Closing the linked viewer's client clears the link.
			other.client.Close();
			Until(() => fx.cad.linkedViewer == null);

			fx.share.viewerId = fx.viewer.PeerID;
			fx.Viewer(false, "p1");
			// The viewer is not ready, so the marker waits for a link to be made.
			fx.cad.PostMarker(new SMarkerApi { marker = new SMarker() }, null);
			fx.cad.PostMarker(new SMarkerApi { marker = new SMarker() }, null);  // waits on the same request
			// Three link requests in all: the first activate, the activate that named the other
			// viewer, and the one the two waiting markers share.
			Until(() => fx.share.got.Count(g => g.name == "rpcRequestLinkViewer") == 3);
			Assert.DoesNotContain(fx.viewer.got, g => g.name == "rpcMarker");
			fx.Viewer(true, "p1");
			// Once the viewer is ready, it gets the waiting marker.
			fx.viewer.Next("rpcMarker");
			fx.Keyin("evvirel activate");
			fx.viewer.Next("rpcActivateMarkers");
			// The later activate reuses the link and does not resend the marker, so the link count
			// stays at three.
			Assert.DoesNotContain(fx.viewer.got, g => g.name == "rpcMarker");
			Assert.Equal(3, fx.share.got.Count(g => g.name == "rpcRequestLinkViewer"));
		}

		[Fact]
		public void UserPositioningWinsUntilTheLinkIsCleared()
		{
			// Positioning 5, set by the viewer's action, wins over the 7 the viewer posts while
			// the link lasts, and is what rpcRequestPositioning answers.
			fx.cadAtViewer.rpc.action("rpcActionSetPositioning", MsgArgInt.SerializeToBytes(new MsgArgInt { val = 5 }), fx.cadAtViewer);
			fx.Viewer(true, "p1", 7);
			Until(() => fx.cad.ProjectPositioning == 5);
			fx.Keyin("evvirel activate");
			Until(() => fx.cad.linkedViewer);
			Assert.Equal(5, MsgArgInt.Deserialize(fx.Request("rpcRequestPositioning")).val);
			// Clearing the link drops the user's setting, so the next activate takes the viewer's
			// 7.
			fx.cadAtViewer.rpc.action("rpcActionClearLink", null, fx.cadAtViewer);
			Until(() => fx.cad.linkedViewer == null);
			fx.Keyin("evvirel activate");
			Until(() => fx.cad.ProjectPositioning == 7);
		}

		[Fact]
		public void ProjectLinkGoesToTheLinkedViewer()
		{
			fx.Keyin("evvirel activate");
			Until(() => fx.cad.linkedViewer);
			fx.Keyin("evvirel project link");
			// The byte 7 is what the share's rpcRequestProjectLink returns; the plug-in passes it
			// on to the linked viewer unchanged.
			Assert.Equal(new byte[] { 7 }, fx.viewer.Next("rpcActionUpdateSwitchbackLink").data);
		}

		[Fact]
		public void EveryPeerLearnsTheActiveDocument()
		{
			// The first broadcast the listener kept is DocumentActive for main.dgn, with model
			// Main.
			Assert.Equal((SMarkerApi.Code.DocumentActive, fx.Main, "Main"), (fx.docs.First().code, fx.docs.First().file_name, fx.docs.First().model_name));
			int n = fx.docs.Count;
			fx.OnMain(() => Utilities.ComApp.OpenDesignFile(fx.Other, false, MsdV7Action.AskUser));
			// Opening other.dgn brings two broadcasts: main.dgn closed, then other.dgn active.
			Until(() => fx.docs.Count >= n + 2);
			Assert.Equal(new[] { "DocumentClosed main.dgn", "DocumentActive other.dgn" }, fx.docs.Skip(n).Select(d => $"{d.code} {Path.GetFileName(d.file_name)}"));
			fx.cad.PostAsBroadcast(new SMarkerApi { code = SMarkerApi.Code.DocumentClosed, file_name = fx.Main });
			// A DocumentClosed for a file that is not active leaves documentActive at other.dgn.
			Assert.Equal(fx.Other, fx.cad.documentActive);
		}

		[Fact]
		public void PreviewsQueueUntilTheGeneratorIsLinkedAndWaitingReturnsWhenDone()
		{
			var gen = new Peer(fx.router.Port, AppCommon.KindPreviewGen);
			// The first job makes the plug-in ask the share for a generator.
			fx.cad.CmdRequestPreview("a.dwfx", "a.png");
			// the share names no generator: the wait returns and the next job asks again
			var none = new System.Threading.ManualResetEventSlim();
			fx.cad.CmdWaitPreview(none.Set);
			// Answering -1 names no generator.
			Until(() => fx.share.previewGen)(MsgArgInt.SerializeToBytes(new MsgArgInt { val = -1 }));
			Assert.True(none.Wait(10000));
			// Cleared, so the next Until sees the share being asked again.
			fx.share.previewGen = null;
			fx.cad.CmdRequestConvertDwfToPdf("b.dwf", "b.pdf", "b.png");
			var waited = new System.Threading.ManualResetEventSlim();
			fx.cad.CmdWaitPreview(waited.Set);
			// Waits until the share is asked again and the plug-in holds a mirror of the
			// generator.
			Until(() => fx.share.previewGen != null && ServiceClient.Singleton.GetApp(gen.PeerID) != null);
			// Until the share names the generator, nothing reaches it and the wait stays pending.
			Assert.True(gen.got.Count == 0 && !waited.IsSet);
			fx.share.previewGen(MsgArgInt.SerializeToBytes(new MsgArgInt { val = gen.PeerID }));
			// Once the generator is named, both queued jobs reach it in order, the one from before
			// the failed ask included.
			Assert.Equal("a.dwfx,a.png", Strings(gen.Next("rpcMakePreview").data));
			Assert.Equal("b.dwf,b.pdf,b.png", Strings(gen.Next("rpcConvertToPdfAndMakePreview").data));
			// The generator's rpcWaitPreview answers at once, so the wait ends after the jobs are
			// sent.
			Assert.True(waited.Wait(10000));
		}

		[Fact]
		public void ProcessMemoryIsTheWorkingSet() => Assert.True(MsgArgInt.Deserialize(fx.Request("rpcRequestProcessMemory")).val > 0);

		[Fact]
		public void ExportIntoAFolderThatCannotBeWrittenAsksRetryThenCancelEndsWithAnError()
		{
			string file = Path.Combine(fx.dir, "file");
			// A plain file stands as the parent, so the project folder beneath it cannot be
			// created.
			File.WriteAllText(file, "");
			// The first ask retries and the second cancels: two asks in all.
			fx.viewer.cancel.Enqueue(false);
			fx.viewer.cancel.Enqueue(true);
			var result = fx.Export(fx.cadAtViewer, Path.Combine(file, "project")).Result;
			// The asks go to the viewer because the export was sent through cadAtViewer.
			Assert.Equal(2, fx.viewer.got.Count(g => g.name == "rpcRequestRetryCancel"));
			Assert.Equal(-1, result.res);
			Assert.Contains("cannot be written", result.error_message);
		}

		// Mono reads HOME (where its registry lives) once a process: the calls run in a child with a temp HOME.
		[Fact]
		public void RegistrationFindsOrAddsThisProgram()
		{
			// Compiles a small program against Evvirel.dll into the temp folder; it prints the
			// three registry calls joined by commas.
			string bin = AppDomain.CurrentDomain.BaseDirectory, exe = Path.Combine(fx.dir, "registry.exe");
			var compiled = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
				new System.CodeDom.Compiler.CompilerParameters(new[] { Path.Combine(bin, "Evvirel.dll") }, exe) { GenerateExecutable = true },
				"class P { static void Main() { System.Console.Write(string.Join(\",\", DorviLin.AppCadMasterClient.GetCheckClientRegistryName(null), " +
				"DorviLin.AppCadMasterClient.GetCheckClientRegistryName(\"mstn\"), DorviLin.AppCadMasterClient.GetClientRegistryName())); } }");
			Assert.Empty(compiled.Errors);
			var start = new ProcessStartInfo("mono", exe) { UseShellExecute = false, RedirectStandardOutput = true };
			// MONO_PATH lets the child find Evvirel.dll in the test folder.
			start.EnvironmentVariables["HOME"] = fx.dir;
			start.EnvironmentVariables["MONO_PATH"] = bin;
			// The check with null prints nothing, the check with "mstn" gives mstn, and the
			// registry name read afterwards is mstn.
			Assert.Equal(",mstn,mstn", Process.Start(start).StandardOutput.ReadToEnd());
		}

		[Fact]
		public void ShareGetsTheLogFiles()
		{
			var files = MsgArg.Deserialize(fx.Request("rpcRequestLogFiles", null, fx.cadAtShare)).asStrings.list;
			// The list must include the log file named for this process id.
			Assert.Contains(files, f => Path.GetFileName(f) == $"DorviLin_{Process.GetCurrentProcess().Id}.log");
		}
	}
}
