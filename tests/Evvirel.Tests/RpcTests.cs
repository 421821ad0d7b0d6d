/*
 * Runs real RPC between clients on one router: actions, requests and their error results, tasks
 * with progress, cancellation and pipes, the lock host, and viewer state. App serves each kind of
 * call, while a and b connect in the constructor; most calls go from a to b through bAtA, a's
 * mirror of b. Until and Wait give up after about five seconds.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DorviLin;
using Service;
using vib;
using vim;
using Xunit;

namespace Evvirel.Tests
{
	// Two clients on the service's router, calls through RPC.cs.
	public class RpcTests : IDisposable
	{
		public class App : AppMasterClient
		{
			/// <summary>
			/// Payloads of rpcActionPing, in arrival order.
			/// </summary>
			public readonly BlockingCollection<string> got = new BlockingCollection<string>();
			/// <summary>
			/// Shared by every rpcTaskLock call on this app, so the lock has one holder at a time.
			/// </summary>
			public readonly RPC.LockHost locks = new RPC.LockHost();

			public App(int port) : base(new AppConfig { port = port }) { }

			public void rpcActionPing(AppCommon from, byte[] data) => got.Add(S(data));
			public void rpcRequestEcho(AppCommon from, byte[] data, Action<byte[]> answer) => answer(data);
			/// <summary>
			/// The caller sees RPC.Result.Exception.
			/// </summary>
			public void rpcRequestThrow(AppCommon from, byte[] data, Action<byte[]> answer) => throw new InvalidOperationException();
			/// <summary>
			/// Never answers, so RequestErrors can watch a pending request end as Disconnected.
			/// </summary>
			public void rpcRequestNever(AppCommon from, byte[] data, Action<byte[]> answer) { }

			/// <summary>
			/// Reports half progress and answers only when the caller cancels.
			/// </summary>
			public void rpcTaskHalf(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
			{
				progress.set(0.5f, "half");
				progress.AddCancelRequestListener(() => answer(B("canceled")));
			}

			public void rpcTaskPipe(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress, RPC.TaskPipeHost pipe)
			{
				// Each data block comes back reversed; a control block from the caller ends the
				// task, with that block as the answer.
				pipe.OnGet = d => pipe.Put(d.Reverse().ToArray());
				pipe.OnGetControl = answer;
			}

			/// <summary>
			/// Answers with null once LockHost grants the lock to the caller, with progress passed
			/// on for it to use.
			/// </summary>
			public void rpcTaskLock(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress) => locks.requestLock(from, () => answer(null), progress);
		}

		readonly ServiceRouter router = new ServiceRouter(0);
		readonly App a, b;
		readonly ServiceClient ca, cb;
		readonly AppMirrorClient bAtA; // b as a sees it

		public RpcTests()
		{
			ca = Connect(a = new App(router.Port));
			cb = Connect(b = new App(router.Port));
			// Waits until a's client has a mirror of b.
			bAtA = Until(() => ca.GetApp(b.PeerID) as AppMirrorClient);
		}

		public void Dispose() => router.Stop();

		static ServiceClient Connect(App app)
		{
			var client = new ServiceClient(app);
			bool ok = false;
			// ok is checked right after Begin, so the callback must have run by the time Begin
			// returns.
			client.Begin(5, false, r => ok = r);
			Assert.True(ok);
			return client;
		}

		static T Until<T>(Func<T> f) where T : class
		{
			// At most 100 tries 50 ms apart, about five seconds.
			for (int i = 0; i < 100 && f() == null; i++)
				Thread.Sleep(50);
			return f() ?? throw new TimeoutException();
		}

		static byte[] B(string s) => Encoding.UTF8.GetBytes(s);
		static string S(byte[] b) => b == null ? null : Encoding.UTF8.GetString(b);
		static string Next(BlockingCollection<string> c) => c.TryTake(out var s, 5000) ? s : throw new TimeoutException();
		static T Wait<T>(TaskCompletionSource<T> t) => t.Task.Wait(5000) ? t.Task.Result : throw new TimeoutException();

		TaskCompletionSource<(RPC.Result, string)> Request(string method)
		{
			var t = new TaskCompletionSource<(RPC.Result, string)>();
			// Sends "x" to b and completes with the result code and the answer as text.
			bAtA.rpc.request(bAtA, method, B("x"), (res, data) => t.TrySetResult((res, S(data))));
			return t;
		}

		[Fact]
		public void ActionReachesTheHandler()
		{
			// A third client, there only to show that the broadcast reaches it too.
			var c = new App(router.Port);
			Connect(c);
			bAtA.rpc.action("rpcActionPing", B("one"), bAtA);
			bAtA.rpc.action("rpcActionPing", B("two")); // a mirror's rpc with no target: that peer only
			// A broadcast from a reaches every other client, here b and c.
			a.rpc.actionBroadcast("rpcActionPing", B("all"));
			// b receives all three, in the order sent.
			Assert.Equal(new[] { "one", "two", "all" }, new[] { Next(b.got), Next(b.got), Next(b.got) });
			Assert.Equal("all", Next(c.got));
		}

		[Fact]
		public void RequestGetsTheAnswer() => Assert.Equal((RPC.Result.Ok, "x"), Wait(Request("rpcRequestEcho")));

		[Fact]
		public async Task RequestAsyncAwaits()
		{
			var response = await bAtA.rpc.requestAsync("rpcRequestEcho", B("y"));
			Assert.Equal((RPC.Result.Ok, "y"), (response.status, S(response.data)));
		}

		[Fact]
		public void RequestErrors()
		{
			Assert.Equal(RPC.Result.NotFound, Wait(Request("rpcRequestMissing")).Item1);
			Assert.Equal(RPC.Result.Exception, Wait(Request("rpcRequestThrow")).Item1);
			var pending = Request("rpcRequestNever");
			// Closing b's client ends the waiting request as Disconnected, and any later request
			// to b fails the same way.
			cb.Close();
			Assert.Equal(RPC.Result.Disconnected, Wait(pending).Item1);
			Assert.Equal(RPC.Result.Disconnected, Wait(Request("rpcRequestEcho")).Item1);
		}

		[Fact]
		public void TaskReportsProgressAndIsCancelled()
		{
			var progress = new TaskCompletionSource<string>();
			var answer = new TaskCompletionSource<(RPC.Result, string)>();
			var p = new RPC.ProgressAsync(pr => progress.TrySetResult(pr.Get(out var m) + " " + m));
			bAtA.rpc.task(bAtA, "rpcTaskHalf", null, (res, data) => answer.TrySetResult((res, S(data))), p);
			// "0.5 half" is the value and message set by the handler.
			Assert.Equal("0.5 half", Wait(progress));
			// Cancelling triggers the handler's listener, which answers "canceled".
			p.CancelRequest();
			Assert.Equal((RPC.Result.Ok, "canceled"), Wait(answer));
		}

		[Fact]
		public void TasksOfTwoPeersStayApartWhereIdAndMarkerReadAlike()
		{
			// a (peer 1) with its task marker 10 and peer 11 with its marker 0
			for (int i = 0; i < 10; i++)
				bAtA.rpc.task(bAtA, "rpcTaskHalf", null, (res, data) => { }, null);
			App c = null;
			ServiceClient cc = null;
			// After a (peer 1) and b (peer 2), the clients get ids 3 to 11, so the last is peer
			// 11.
			for (int id = 3; id <= 11; id++)
				cc = Connect(c = new App(router.Port));
			Assert.Equal(11, c.PeerID);
			var bAt11 = Until(() => cc.GetApp(b.PeerID) as AppMirrorClient);
			var answers = new[] { new TaskCompletionSource<(RPC.Result, string)>(), new TaskCompletionSource<(RPC.Result, string)>() };
			var progress = new[] { new RPC.ProgressAsync(null), new RPC.ProgressAsync(null) };
			bAtA.rpc.task(bAtA, "rpcTaskHalf", null, (res, data) => answers[0].TrySetResult((res, S(data))), progress[0]);
			bAt11.rpc.task(bAt11, "rpcTaskHalf", null, (res, data) => answers[1].TrySetResult((res, S(data))), progress[1]);
			// Only peer 11's task is cancelled; a's task, which looks alike, must stay open.
			progress[1].CancelRequest();
			Assert.Equal((RPC.Result.Ok, "canceled"), Wait(answers[1]));
			Assert.False(answers[0].Task.IsCompleted);
		}

		[Fact]
		public void TaskPipesCarryDataBothWays()
		{
			var back = new TaskCompletionSource<string>();
			var answer = new TaskCompletionSource<string>();
			var pipe = new RPC.TaskPipeClient { OnGet = d => back.TrySetResult(S(d)) };
			bAtA.rpc.task(bAtA, "rpcTaskPipe", null, (res, data) => answer.TrySetResult(S(data)), null, pipe);
			// Put returns true once the block is sent.
			Assert.True(pipe.Put(B("abc")));
			Assert.Equal("cba", Wait(back));
			// The control block ends the task, so the answer is "end".
			pipe.PutControl(B("end"));
			Assert.Equal("end", Wait(answer));
		}

		[Fact]
		public void LockIsGivenReportsBusyAndRequestFreeAndPassesOnCancel()
		{
			var locked1 = new TaskCompletionSource<bool>();
			var freeAsked = new TaskCompletionSource<int>();
			var end1 = new TaskCompletionSource<RPC.Result>();
			var busy = new TaskCompletionSource<int>();
			var locked2 = new TaskCompletionSource<bool>();
			var first = bAtA.rpc.requestLock(bAtA, "rpcTaskLock", null, (p, id) => { }, p => locked1.TrySetResult(true), (p, id) => freeAsked.TrySetResult(id), r => end1.TrySetResult(r));
			Assert.True(Wait(locked1));
			// A second request while the lock is held gets the busy callback with the holder's id.
			bAtA.rpc.requestLock(bAtA, "rpcTaskLock", null, (p, id) => busy.TrySetResult(id), p => locked2.TrySetResult(true), (p, id) => { }, r => { });
			Assert.Equal(a.PeerID, Wait(busy));
			// The holder is asked to free the lock with the requester's id; both requests come
			// from a, so both ids are a's.
			Assert.Equal(a.PeerID, Wait(freeAsked));
			Assert.False(locked2.Task.IsCompleted);
			// Cancelling the first request ends it with Ok and hands the lock to the second.
			first.CancelRequest();
			Assert.Equal(RPC.Result.Ok, Wait(end1));
			Assert.True(Wait(locked2));
		}

		[Fact]
		public void ViewerStateReachesTheOtherClients()
		{
			var viewer = new App(router.Port);
			// The kind is set before Connect, so the other clients build a viewer mirror for it.
			viewer.config.kind = AppCommon.KindViewer;
			var cv = Connect(viewer);
			var mirror = Until(() => ca.GetApp(viewer.PeerID) as AppViewerMirrorClient);
			var ready = new TaskCompletionSource<bool>();
			mirror.OnGuiReadyChanged += r => ready.TrySetResult(r);
			// Ready, project f, positioning 3; the event gives the ready flag, and the mirror
			// keeps the rest.
			cv.PostInfo(true, new ProjectRef { bucketName = "b", filePath = "f" }, 3);
			Assert.True(Wait(ready));
			Assert.Equal(("f", 3), (mirror.projectRef.filePath, mirror.projectPositioning));
		}
	}
}
