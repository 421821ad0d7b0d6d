/*
 * Starts a router, a share peer, a viewer peer and a raw listener, then runs the plug-in on its
 * own dispatcher thread against text drawings written to a temp folder. Test peers record each
 * incoming call by method name in a blocking collection, and tests pull the calls they expect with
 * Next. Work on the drawing must run on the plug-in's thread, so OnMain posts there and waits;
 * Keyin and Reset are built on it. Until polls a condition for about ten seconds and is the common
 * way to wait for state that changes asynchronously.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using Bentley.Interop.MicroStationDGN;
using Bentley.MstnPlatformNET;
using Bentley.MstnPlatformNET.InteropServices;
using DorviLin;
using Service;
using vim;
using Xunit;

namespace Evvirel.Tests
{
	// A peer in place of the share, a viewer or the preview generator: records what reaches it.
	public class Peer : AppMasterClient
	{
		/// <summary>
		/// Each handler below adds its own method name, through CallerMemberName, together with the
		/// raw payload, so tests tell calls apart by name.
		/// </summary>
		public readonly BlockingCollection<(string name, byte[] data)> got = new BlockingCollection<(string, byte[])>();
		public readonly ServiceClient client;
		/// <summary>
		/// Returned by the export, clash and link-viewer handlers, so the plug-in links whichever
		/// peer a test stores here.
		/// </summary>
		public int viewerId;                                     // share: the viewer it names
		public Action<byte[]> previewGen;                        // share: the open answer for a preview generator
		/// <summary>
		/// Dequeue throws if the plug-in asks retry-or-cancel more often than the test queued
		/// answers.
		/// </summary>
		public readonly Queue<bool> cancel = new Queue<bool>();  // asked retry or cancel: false retries

		public Peer(int port, string kind) : base(new AppConfig { port = port, kind = kind })
		{
			// Singleton is saved and put back after the client is built, so
			// ServiceClient.Singleton keeps naming the plug-in's client for peers made after the
			// plug-in started; the fixture reads appMaster and GetApp through it. While it is
			// still null it is left as it was set.
			var plugin = ServiceClient.Singleton;
			client = new ServiceClient(this);
			if (plugin != null)
				ServiceClient.Singleton = plugin;
			// The callback asserts that the connection result is true.
			client.Begin(5, false, Assert.True);
		}

		void Got(byte[] data, [CallerMemberName] string name = null) => got.Add((name, data));
		public static byte[] Int(int v) => MsgArg.SerializeToBytes(new MsgArg { asInt = new MsgArgInt { val = v } });

		/// <summary>
		/// Items with other names are taken and dropped on the way, so a call skipped here can't be
		/// found later; each wait for the next item lasts up to ten seconds.
		/// </summary>
		public (string name, byte[] data) Next(string name)
		{
			while (got.TryTake(out var g, 10000))
				if (g.name == name)
					return g;
			throw new TimeoutException(name);
		}

		/// <summary>
		/// The export, clash and link requests all answer with viewerId packed as an int MsgArg.
		/// </summary>
		public void rpcRequestExport(AppCommon from, byte[] data, Action<byte[]> answer) { Got(data); answer(Int(viewerId)); }
		public void rpcRequestExportClashes(AppCommon from, byte[] data, Action<byte[]> answer) { Got(data); answer(Int(viewerId)); }
		public void rpcRequestLinkViewer(AppCommon from, byte[] data, Action<byte[]> answer) { Got(data); answer(Int(viewerId)); }
		public void rpcRequestProjectLink(AppCommon from, byte[] data, Action<byte[]> answer) => answer(new byte[] { 7 });
		/// <summary>
		/// The callback is kept unanswered so the test decides when, and with which generator id,
		/// the plug-in hears back.
		/// </summary>
		public void rpcRequestPreviewGenerator(AppCommon from, byte[] data, Action<byte[]> answer) => previewGen = answer;
		public void rpcRequestGetSwitchbackLink(AppCommon from, byte[] data, Action<byte[]> answer) =>
			answer(MsgArg.SerializeToBytes(new MsgArg { asBinary = SwitchbackLink.SerializeToBytes(new SwitchbackLink { document = "doc" }) }));

		public void rpcActivateMarkers(AppCommon from, byte[] data) => Got(data);
		public void rpcMarker(AppCommon from, byte[] data) => Got(data);
		public void RpcRequest_ViewerSwitchback_ToIssue(AppCommon from, byte[] data) => Got(data);
		public void rpcActionUpdateSwitchbackLink(AppCommon from, byte[] data) => Got(data);
		public void rpcMakePreview(AppCommon from, byte[] data) => Got(data);
		public void rpcConvertToPdfAndMakePreview(AppCommon from, byte[] data) => Got(data);
		/// <summary>
		/// Answers with null at once, so the plug-in's wait ends as soon as it is asked.
		/// </summary>
		public void rpcWaitPreview(AppCommon from, byte[] data, Action<byte[]> answer) { Got(data); answer(null); }

		public void rpcRequestRetryCancel(AppCommon from, byte[] data, Action<byte[]> answer)
		{
			Got(data);
			// Each ask consumes the next queued answer, where false means retry and true means
			// cancel.
			answer(MsgArg.SerializeToBytes(new MsgArg { asBool = new MsgArgBool { val = cancel.Dequeue() } }));
		}
	}

	// The plug-in started on the host stand-in with main.dgn (referencing other.dgn), the router, a share and a viewer.
	public class PluginFixture : IDisposable
	{
		/// <summary>
		/// Each fixture gets its own folder, so runs never share drawings or exported projects.
		/// </summary>
		public readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "evvirel-" + Guid.NewGuid().ToString("N"))).FullName;
		public readonly ServiceRouter router = new ServiceRouter(0);
		public readonly Peer share, viewer;
		public readonly ConcurrentQueue<SMarkerApi> docs = new ConcurrentQueue<SMarkerApi>();  // the type-0 broadcasts
		public readonly AppCadMasterClient cad;
		public readonly AppCommon cadAtViewer, cadAtShare;
		/// <summary>
		/// Keeps the plug-in thread's dispatcher loop running until Dispose clears Continue.
		/// </summary>
		readonly DispatcherFrame frame = new DispatcherFrame();
		Dispatcher main;

		public string Main => Path.Combine(dir, "main.dgn");
		public string Other => Path.Combine(dir, "other.dgn");

		public PluginFixture()
		{
			// Text drawing: a 3d model Main with an origin and a UOR setting, box 101, a reference
			// to other.dgn, a sheet model Plan and three views; the tests expect the element 101,
			// the views Cam, Top, Plan and the sheet Plan from it.
			File.WriteAllText(Main, "model Main 3d origin=1000,2000,3000 uor=10\nbox 101 box=0,0,0,10,10,10\nref 102 file=other.dgn\nmodel Plan sheet\n" +
				"view 1 Cam model=Main eye=0,-1000,0 target=0,0,0 up=0,0,1 lens=60\nview 2 Top\nview 3 Plan model=Plan\n");
			// other.dgn holds box 501 and the sheet RefSheet that the 2d switchback test opens.
			File.WriteAllText(Other, "model Other 3d uor=10\nbox 501 box=0,0,0,1,1,1\nmodel RefSheet sheet\n");
			// Set before the plug-in runs, so the router's port is in the environment when it
			// starts.
			Environment.SetEnvironmentVariable("EVVIREL_SERVICE_PORT", router.Port.ToString());
			share = new Peer(router.Port, AppCommon.KindShare);
			viewer = new Peer(router.Port, AppCommon.KindViewer);
			// The share will name the test viewer whenever the plug-in asks it to export or link.
			share.viewerId = viewer.PeerID;
			// The listener connects before the plug-in starts, so the first broadcast it keeps is
			// the plug-in's DocumentActive for main.dgn, which EveryPeerLearnsTheActiveDocument
			// checks.
			Listen();
			var started = new ManualResetEventSlim();
			new Thread(() =>
			{
				// main is assigned before started is signalled, so it is never null once the
				// constructor goes on.
				main = Dispatcher.CurrentDispatcher;
				Utilities.ComApp.OpenDesignFile(Main, false, MsdV7Action.AskUser);
				new EvvirelPlugin().Run(new string[0]);
				started.Set();
				// Runs the dispatcher loop on this thread until Dispose ends the frame; everything
				// OnMain posts runs here.
				Dispatcher.PushFrame(frame);
			}) { IsBackground = true }.Start();
			started.Wait();
			cad = (AppCadMasterClient)ServiceClient.Singleton.appMaster;
			// Waits until each test peer holds a mirror of the plug-in's app, which Request and
			// Export call through.
			cadAtViewer = Until(() => viewer.client.GetApp(cad.PeerID));
			cadAtShare = Until(() => share.client.GetApp(cad.PeerID));
		}

		public void Dispose()
		{
			// The frame is ended by a call posted to the plug-in thread, because its loop runs
			// there; the router stops afterwards.
			main.BeginInvoke(DispatcherPriority.Normal, new Action(() => frame.Continue = false));
			router.Stop();
		}

		// A bare peer that keeps the SMarkerApi broadcasts.
		void Listen()
		{
			var tcp = new TcpClient();
			tcp.Connect(IPAddress.Loopback, router.Port);
			var s = tcp.GetStream();
			// A Hello carrying five strings registers this socket as a peer; the loop then drops
			// every message that arrives before the router's Hello reply.
			Router.Write(s, new Router.Msg { type = (byte)AppCommon.MsgType.Hello, buf = MsgArg.SerializeToBytes(new MsgArg { asStrings = new MsgStrings { list = new List<string> { "listener", "0", "0", "0", "0" } } }) });
			while (Router.Read(s).type != (byte)AppCommon.MsgType.Hello) ;
			new Thread(() =>
			{
				try
				{
					// Reads until Read returns null or throws IOException; only type-0 messages
					// are decoded as SMarkerApi, the rest are dropped.
					for (Router.Msg m; (m = Router.Read(s)) != null;)
						if (m.type == 0)
							docs.Enqueue(SMarkerApi.Deserialize(m.buf));
				}
				catch (IOException) { }
			}) { IsBackground = true }.Start();
		}

		public static T Until<T>(Func<T> f)
		{
			// At most 200 tries 50 ms apart, about ten seconds. default(T) is false for bool and
			// null for references, so a bool condition waits to turn true and a reference waits to
			// appear. f runs again for the check and once more for the result, so the value
			// returned is read fresh.
			for (int i = 0; i < 200 && Equals(f(), default(T)); i++)
				Thread.Sleep(50);
			return Equals(f(), default(T)) ? throw new TimeoutException() : f();
		}

		public void OnMain(Action action)
		{
			Exception error = null;
			var done = new ManualResetEventSlim();
			main.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
			{
				// An exception is caught on the plug-in thread and rethrown on the caller's, so a
				// failing key-in fails the test instead of the dispatcher.
				try { action(); } catch (Exception e) { error = e; }
				done.Set();
			}));
			// Fails the test if the action hasn't finished within ten seconds.
			Assert.True(done.Wait(10000));
			if (error != null)
				throw error;
		}

		// As typed in the CAD program once the last command has ended.
		public void Keyin(string keyin)
		{
			// Waits for isCmdBusy to clear first, so a key-in is not sent while the previous
			// command still runs.
			Until(() => !cad.isCmdBusy);
			OnMain(() => Session.Instance.Keyin(keyin));
		}

		// Reopens main.dgn (a new document: no link, no selection) and sets the viewer's state.
		public void Reset()
		{
			OnMain(() =>
			{
				// Opening other.dgn first makes main.dgn open anew instead of staying the active
				// file.
				Utilities.ComApp.OpenDesignFile(Other, false, MsdV7Action.AskUser);
				Utilities.ComApp.OpenDesignFile(Main, false, MsdV7Action.AskUser);
			});
			// Leaves the viewer ready on project p1, then drains both peers so each test counts
			// calls from zero.
			Viewer(true, "p1");
			foreach (var p in new[] { share, viewer })
				while (p.got.TryTake(out _)) ;
		}

		public AppViewerMirrorClient ViewerAtCad => (AppViewerMirrorClient)ServiceClient.Singleton.GetApp(viewer.PeerID);

		public void Viewer(bool ready, string project, int positioning = 0)
		{
			// A null project sends no ProjectRef; the bucket name is always b.
			viewer.client.PostInfo(ready, project == null ? null : new ProjectRef { bucketName = "b", filePath = project }, positioning);
			// Waits until the plug-in's mirror of the viewer shows all three values, so the change
			// has arrived before the test goes on.
			Until(() => ViewerAtCad.isGuiReady == ready && ViewerAtCad.projectRef?.filePath == project && ViewerAtCad.projectPositioning == positioning);
		}

		// A viewer's (or the share's) request to the plug-in.
		public byte[] Request(string method, byte[] data = null, AppCommon to = null)
		{
			// Defaults to the viewer's view of the plug-in; tests pass cadAtShare to ask as the
			// share.
			to = to ?? cadAtViewer;
			var answer = new TaskCompletionSource<byte[]>();
			// Only the data is kept and the result code is ignored; the method name serves as the
			// assert message on timeout.
			to.rpc.request(to, method, data, (res, d) => answer.TrySetResult(d));
			Assert.True(answer.Task.Wait(10000), method);
			return answer.Task.Result;
		}

		public Task<ExportArgs> Export(AppCommon to, string path, Action<float> progress = null)
		{
			var answer = new TaskCompletionSource<ExportArgs>();
			var args = new ExportArgs { project_path = path, export_params = new ExportArgs.ExportParams { model3d = true } };
			// Completes with the ExportArgs the plug-in sends back, whose res and error_message
			// report the outcome; each progress value goes to the optional callback.
			to.rpc.task(to, "rpcExport", ExportArgs.SerializeToBytes(args), (res, d) => answer.TrySetResult(ExportArgs.Deserialize(d)),
				new RPC.ProgressAsync(p => progress?.Invoke(p.Get(out _))));
			return answer.Task;
		}
	}
}
