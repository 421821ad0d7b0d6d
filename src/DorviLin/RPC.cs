/*
 * Provides remote calls between connected apps on top of AppCommon's message posting, in four
 * forms: one-way actions, request/answer calls, long-running tasks with progress, cancel and
 * optional data pipes, and a queued lock built on tasks. Outgoing calls wrap a serialized MsgRPC
 * in a Router.Msg of type RPC. Incoming messages enter through OnInputMsgRPC, which dispatches on
 * the message code to handlers that find a public method on the owner's runtime type by name and
 * exact parameter list and invoke it by reflection. The caller side keeps pending calls in
 * requestMap and taskRequestMap keyed by an integer marker. The host side keeps running tasks in
 * taskMap keyed by method, source peer and marker. OnDisconnected must be called when a peer goes
 * away, so that pending calls fail with Disconnected and tasks that peer started are cancelled.
 */
using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Reflection;
using vim;

using String = System.String;

using Guid = System.Guid;


namespace DorviLin
{
	public class RPC
	{
		/// <summary>
		/// App used to send every message, and whose runtime type supplies the handler methods that
		/// incoming calls are resolved against.
		/// </summary>
		protected AppCommon owner;

		/// <summary>
		/// Sends a call with no marker, so no reply can be matched to it. The receiver invokes a
		/// method taking (AppCommon, byte[]); to_app and include_server_mirror are handed to
		/// owner.Post unchanged.
		/// </summary>
		public void action(string method, byte[] data, AppCommon to_app = null, bool include_server_mirror = false)
		{
			var msgRPC = new MsgRPC
			{
				code = MsgRPC.Code.action,
				method = method,
				data = data
			};

			owner.Post(MsgRPC.SerializeToBytes(msgRPC), (byte)AppCommon.MsgType.RPC, to_app, include_server_mirror);
		}

		/// <summary>
		/// Same one-way call as action, but sent through owner.PostBroadcast instead of to a single
		/// app.
		/// </summary>
		public void actionBroadcast(string method, byte[] data)
		{
			var msgRPC = new MsgRPC
			{
				code = MsgRPC.Code.action,
				method = method,
				data = data
			};

			owner.PostBroadcast(MsgRPC.SerializeToBytes(msgRPC), (byte)AppCommon.MsgType.RPC);
		}

		/// <summary>
		/// Handler lookup needs an exact (AppCommon, byte[]) signature. Unlike onRequest, an
		/// exception thrown by the invoked method is not caught here and reaches the caller of
		/// OnInputMsgRPC.
		/// </summary>
		private void onAction(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
		{
			var method = owner.GetType().GetMethod(msgRPC.method, new Type[] { typeof(AppCommon), typeof(byte[]) });
			if (method != null)
			{
				method.Invoke(owner, new object[] { from, msgRPC.data });
			}
			else
			{
				SLog.Write("rpc.onAction: method '{0}' not found", msgRPC.method);
			}
		}

		/// <summary>
		/// Pending request and requestAsync calls keyed by marker. An entry leaves the map only
		/// through onAnswer or onRequestDisconnected.
		/// </summary>
		Dictionary<int, IRequest> requestMap = new Dictionary<int, IRequest>();
		/// <summary>
		/// Shared by both request forms and incremented under lock. The task form uses its own
		/// counter, so a request and a task may carry the same marker value; they are kept apart by
		/// message code and map.
		/// </summary>
		int requestMarker = 0;

		public void request(string method, byte[] data, Action<Result, byte[]> answer)
		{
			request(owner, method, data, answer);
		}

		/// <summary>
		/// If the master, the owner or the target is not connected, answer runs synchronously with
		/// Disconnected and nothing is sent.
		/// </summary>
		public void request(AppCommon target, string method, byte[] data, Action<Result, byte[]> answer)
		{
			if (!(owner.AppMaster.IsConnected && owner.IsConnected && target.IsConnected))
			{
				answer(Result.Disconnected, null);
				return;
			}

			int _requestMarker = 0;
			lock (this)
			{
				// Post-increment, so the first request gets marker 0, the next 1, and so on.
				_requestMarker = requestMarker++;
			}
			var msgRPC = new MsgRPC
			{
				code = MsgRPC.Code.request,
				marker = _requestMarker,
				method = method,
				data = data
			};

			var real_msg = new Router.Msg
			{
				type = (byte)AppCommon.MsgType.RPC,
				buf = MsgRPC.SerializeToBytes(msgRPC),
				dest_peer_id = (byte)target.PeerID
			};

			var requestAnswer = new RequestWithAnswer(target, answer);
			// The entry is registered before Post, so an answer that arrives at once still finds
			// it.
			lock (this)
			{
				requestMap.Add(msgRPC.marker, requestAnswer);
			}
			owner.Post(real_msg);
		}


		/// <summary>
		/// Value produced by awaiting requestAsync. data is null for Disconnected, and the host
		/// sends no data with NotFound or Exception answers.
		/// </summary>
		public class RpcResponse
		{
			public Result status;
			public byte[] data;
		}

		/// <summary>
		/// Adapts a callback to IRequest so that callback requests and awaitable requests can share
		/// requestMap.
		/// </summary>
		private class RequestWithAnswer : IRequest
		{
			public AppCommon target { get; internal set; }
			public System.Action<Result, byte[]> answer;

			internal RequestWithAnswer(AppCommon target, System.Action<Result, byte[]> answer)
			{
				this.target = target;
				this.answer = answer;
			}

			public void OnResponse(Result status, byte[] data) => answer(status, data);
		}

		public RpcResponseAwaiter requestAsync(string method, byte[] dataToSend) => requestAsync(owner, method, dataToSend);

		/// <summary>
		/// Awaitable form: the returned object is its own awaiter, so `await requestAsync(...)`
		/// yields an RpcResponse. When not connected, it returns an already completed awaiter
		/// holding Disconnected.
		/// </summary>
		public RpcResponseAwaiter requestAsync(AppCommon target, string method, byte[] dataToSend)
		{
			if (!(owner.AppMaster.IsConnected && owner.IsConnected && target.IsConnected))
				return new RpcResponseAwaiter(Result.Disconnected);

			int _requestMarker;
			lock (this)
			{
				_requestMarker = requestMarker++;
			}

			var msgRPC = new MsgRPC
			{
				code = MsgRPC.Code.request,
				marker = _requestMarker,
				method = method,
				data = dataToSend
			};

			var real_msg = new Router.Msg
			{
				type = (byte)AppCommon.MsgType.RPC,
				buf = MsgRPC.SerializeToBytes(msgRPC),
				dest_peer_id = (byte)target.PeerID
			};

			var requestAnswer = new RpcResponseAwaiter(target);
			lock (this)
			{
				requestMap.Add(msgRPC.marker, requestAnswer);
			}
			owner.Post(real_msg);

			return requestAnswer;
		}

		/// <summary>
		/// Hand-written await pattern. IsCompleted, OnCompleted and GetResult let the
		/// compiler-generated state machine suspend until onAnswer or the disconnect path calls
		/// OnResponse.
		/// </summary>
		public class RpcResponseAwaiter : INotifyCompletion, IRequest
		{
			public AppCommon target { get; private set; }
			public bool IsCompleted { get; private set; }
			private Action continuation = null;
			/// <summary>
			/// Captured on the thread that creates the awaiter, so the continuation is posted back
			/// to that context when one exists; otherwise it runs on the thread pool thread that
			/// delivered the answer.
			/// </summary>
			private SynchronizationContext syncContext = SynchronizationContext.Current;

			private RpcResponse response = null;

			internal RpcResponseAwaiter(AppCommon target)
			{
				this.target = target;
			}

			/// <summary>
			/// Builds an awaiter that is already complete, so an await on it never suspends.
			/// </summary>
			internal RpcResponseAwaiter(Result status, byte[] data = null)
			{
				response = new RpcResponse { status = status, data = data };
				IsCompleted = true;
			}

			private void Continue()
			{
				// The exchange hands the continuation out at most once, so if OnResponse and
				// OnCompleted both reach Continue, it still runs only one time.
				var cont = Interlocked.Exchange(ref continuation, null);
				if (cont != null)
				{
					if (syncContext != null)
					{
						syncContext.Post(state => ((Action)state)(), cont);
					}
					else
						cont();
				}
			}

			/// <summary>
			/// response is stored before IsCompleted is set, so GetResult never sees a completed
			/// awaiter without a response.
			/// </summary>
			public void OnResponse(Result result, byte[] data)
			{
				response = new RpcResponse { status = result, data = data };
				IsCompleted = true;
				Continue();
			}

			/// <summary>
			/// The continuation is stored first and IsCompleted checked afterwards. This covers an
			/// answer that arrives between the awaiter's IsCompleted check and this call, which
			/// would otherwise leave the continuation unrun.
			/// </summary>
			public void OnCompleted(Action continuation)
			{
				Interlocked.Exchange(ref this.continuation, continuation);
				if (IsCompleted)
					Continue();
			}

			public RpcResponse GetResult() => response;
			public RpcResponseAwaiter GetAwaiter() => this;
		}

		/// <summary>
		/// Host side of request. The handler takes (AppCommon, byte[], Action&lt;byte[]&gt;) and
		/// replies by calling the action, now or later. Each call posts an Ok answer with the
		/// caller's marker back to the source peer. If the handler never calls it, the caller stays
		/// pending until it disconnects.
		/// </summary>
		private void onRequest(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
		{
			// Answers carry only the code and marker; the caller matches them by marker alone.
			Func<MsgRPC> makeMsgRPC = () => new MsgRPC
			{
				code = MsgRPC.Code.answer,
				marker = msgRPC.marker
			};

			Func<MsgRPC, Router.Msg> makeMsg = _msgRPC => new Router.Msg
			{
				type = (byte)AppCommon.MsgType.RPC,
				buf = MsgRPC.SerializeToBytes(_msgRPC),
				dest_peer_id = msg.src_peer_id
			};

			MethodInfo method = null;
			try
			{
				// GetMethod can throw, for example on an ambiguous match. The exception is logged
				// and the method is treated as not found.
				method = owner.GetType().GetMethod(msgRPC.method, new Type[] { typeof(AppCommon), typeof(byte[]), typeof(Action<byte[]>) });
			}
			catch (Exception e)
			{
				SLog.Write("{0}", e.ToString());
			}
			if (method == null)
			{
				var _msgRPC = makeMsgRPC();
				_msgRPC.result = (int)Result.NotFound;
				var _msg = makeMsg(_msgRPC);
				owner.Post(_msg);

				SLog.Write("rpc.onRequest: method '{0}' not found", msgRPC.method);
			}
			else
			{
				Action<byte[]> answer = data =>
				{
					var _msgRPC = makeMsgRPC();
					_msgRPC.data = data;
					_msgRPC.result = (int)Result.Ok;
					var _msg = makeMsg(_msgRPC);
					owner.Post(_msg);
				};

				// If the handler throws after already calling answer, the caller receives a
				// second, Exception answer. onAnswer ignores it because the marker is already
				// gone.
				try
				{
					method.Invoke(owner, new object[] { from, msgRPC.data, answer });
				}
				catch (Exception e)
				{
					SLog.Write("{0}", e.ToString());

					var _msgRPC = makeMsgRPC();
					_msgRPC.result = (int)Result.Exception;
					var _msg = makeMsg(_msgRPC);
					owner.Post(_msg);
				}
			}
		}

		/// <summary>
		/// Unknown markers are ignored: already answered or failed by a disconnect. Lookup and
		/// removal under one lock ensure each entry gets exactly one OnResponse from this path.
		/// </summary>
		private void onAnswer(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
		{
			IRequest req = null;
			lock (this)
			{
				if (!requestMap.TryGetValue(msgRPC.marker, out req))
					return;
				requestMap.Remove(msgRPC.marker);
			}

			// Continue the calling task again, performed in a thread from the threadpool
			System.Threading.Tasks.Task.Run(() => req.OnResponse((Result)msgRPC.result, msgRPC.data));
		}

		/// <summary>
		/// Collects matching markers under one lock, then removes each under a separate lock. If
		/// onAnswer removes one in between, the indexer throws KeyNotFoundException, which is
		/// caught and logged, so that entry is not answered twice.
		/// </summary>
		private void onRequestDisconnected(AppCommon app)
		{
			List<int> requests_to_remove = null;
			lock (this)
			{
				foreach (var pair in requestMap)
				{
					if (pair.Value.target == app)
					{
						if (requests_to_remove == null)
							requests_to_remove = new List<int>();
						requests_to_remove.Add(pair.Key);
					}
				}
			}
			if (requests_to_remove != null)
			{
				foreach (var marker in requests_to_remove)
				{
					try
					{
						IRequest req = null;
						lock (this)
						{
							req = requestMap[marker];
							requestMap.Remove(marker);
						}
						System.Threading.Tasks.Task.Run(() => req.OnResponse(Result.Disconnected, null));
					}
					catch (Exception e)
					{
						SLog.Write("{0}", e.ToString());
					}
				}
			}
		}

		/// <summary>
		/// Progress object used on the host side. Each update calls the supplied callback directly,
		/// records value_reported, and logs any exception the callback throws.
		/// </summary>
		public class ProgressAsync : vib.ProgressAsyncBase
		{
			protected override void doUpdate()
			{
				if (update == null)
					return;
				value_reported = value;
				try
				{
					update(this);
				}
				catch (Exception e)
				{
					SLog.Write("{0}", e.ToString());
				}
			}

			/// <summary>
			/// The message is set only for this one synchronous doUpdate, so the update callback's
			/// Get sees it and later updates do not. LockHost uses this to send "lock", "busy" and
			/// "request_free".
			/// </summary>
			public void post(string message)
			{
				this.message = message;
				doUpdate();
				this.message = null;
			}

			public ProgressAsync(Action<vib.ProgressAsyncInterface> update = null, bool isMainThreadUpdate = true) : base(update, isMainThreadUpdate) { }

		}


		int taskRequestMarker = 0;
		/// <summary>
		/// Caller-side tasks in flight keyed by marker. Progress and pipe messages look entries up
		/// without removing them; only the task answer or a disconnect removes them.
		/// </summary>
		Dictionary<int, TaskRequest> taskRequestMap = new Dictionary<int, TaskRequest>();


		public void task(string method, byte[] data, Action<Result, byte[]> answer, vib.ProgressAsyncInterface progress, TaskPipeClient pipeClient = null)
		{
			task(owner, method, data, answer, progress, pipeClient);
		}

		/// <summary>
		/// Caller side of a task. It registers a TaskRequest, then sends task_request, or
		/// task_request_pipe when a pipe client is given. The same connection check as request
		/// applies.
		/// </summary>
		public void task(AppCommon target, string method, byte[] data, Action<Result, byte[]> answer, vib.ProgressAsyncInterface progress, TaskPipeClient pipeClient = null)
		{
			if (!(owner.AppMaster.IsConnected && owner.IsConnected && target.IsConnected))
			{
				answer(Result.Disconnected, null);
				return;
			}

			int marker = 0;
			lock (this)
			{
				marker = taskRequestMarker++;
			}

			// Every task message carries the method name, because the host's key for the task
			// includes it.
			Func<MsgRPC> makeMsgRPC = () => new MsgRPC
			{
				marker = marker,
				method = method
			};
			Func<MsgRPC, Router.Msg> makeMsg = _msgRPC => new Router.Msg
			{
				type = (byte)AppCommon.MsgType.RPC,
				buf = MsgRPC.SerializeToBytes(_msgRPC),
				dest_peer_id = (byte)target.PeerID
			};

			var taskRequest = new TaskRequest
			{
				target = target,
				answer = answer,
				progress = progress,
				pipeClient = pipeClient,
				method = method
			};

			if (progress != null)
			{
				// Cancelling the caller's progress sends task_cancel with the same marker and
				// method, so the host's taskKey resolves to the running task.
				taskRequest.progress_listener = () =>
				{
					var msgRPC = makeMsgRPC();
					msgRPC.code = MsgRPC.Code.task_cancel;
					owner.Post(makeMsg(msgRPC));
				};
				progress.AddCancelRequestListener(taskRequest.progress_listener);
			}

			if (pipeClient != null)
			{
				// Binds the pipe client to this RPC and marker. Its Put works only while the task
				// stays in taskRequestMap.
				pipeClient.rpc = this;
				pipeClient.marker = marker;
			}

			lock (this)
			{
				taskRequestMap.Add(marker, taskRequest);
			}

			var msgRPC2 = makeMsgRPC();
			msgRPC2.code = pipeClient == null ? MsgRPC.Code.task_request : MsgRPC.Code.task_request_pipe;
			msgRPC2.data = data;

			owner.Post(makeMsg(msgRPC2));
		}

		/// <summary>
		/// Detaches the cancel listener so that cancelling the progress after the task ended sends
		/// nothing. The answer callback runs on the thread pool.
		/// </summary>
		private void onTaskAnswer(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
		{
			TaskRequest req = null;
			lock (this)
			{
				if (!taskRequestMap.TryGetValue(msgRPC.marker, out req))
					return;
				taskRequestMap.Remove(msgRPC.marker);
			}
			if (req.progress_listener != null)
				req.progress.RemoveCancelRequestListener(req.progress_listener);

			// Continue the calling task again, performed in a thread from the threadpool
			System.Threading.Tasks.Task.Run(() => req.answer((Result)msgRPC.result, msgRPC.data));
		}

		/// <summary>
		/// Applies the operation counters before the progress value and info, using the MsgProgress
		/// sent by the host's progress callback.
		/// </summary>
		private void onTaskProgress(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
		{
			TaskRequest req = null;
			lock (this)
			{
				if (!taskRequestMap.TryGetValue(msgRPC.marker, out req))
					return;
			}
			if (req.progress != null)
			{
				var pr = MsgProgress.Deserialize(msgRPC.data);
				req.progress.setOperation(pr.operation, pr.complete, pr.total);
				req.progress.set(pr.progress, pr.info);
			}
		}

		/// <summary>
		/// Routes pipe data from the host to the client's callbacks. It is dropped if the task has
		/// ended, has no pipe client, or no callback is set.
		/// </summary>
		private void onTaskPipeFromHost(AppCommon from, Router.Msg msg, MsgRPC msgRPC, bool control)
		{
			TaskRequest req = null;
			lock (this)
			{
				if (!taskRequestMap.TryGetValue(msgRPC.marker, out req))
					return;
			}
			if (req.pipeClient == null)
				return;
			if (control)
			{
				if (req.pipeClient.OnGetControl != null)
					req.pipeClient.OnGetControl(msgRPC.data);
			}
			else
			{
				if (req.pipeClient.OnGet != null)
					req.pipeClient.OnGet(msgRPC.data);
			}
		}

		/// <summary>
		/// Caller end of a task pipe. Put and PutControl return false when the client is not bound
		/// or its task is no longer pending.
		/// </summary>
		public class TaskPipeClient
		{
			public Action<byte[]> OnGet;
			public Action<byte[]> OnGetControl;

			public RPC rpc;
			public int marker;

			public bool Put(byte[] data)
			{
				return put(data, false);
			}

			public bool PutControl(byte[] data)
			{
				return put(data, true);
			}

			private bool put(byte[] data, bool control)
			{
				if (rpc == null)
					return false;

				TaskRequest task = null;
				// Locks the RPC instance, which is the same object RPC's own lock(this) uses, so
				// the map is not read during a change.
				lock (rpc)
				{
					if (!rpc.taskRequestMap.TryGetValue(marker, out task))
						return false;
				}

				var msgRPC = new MsgRPC
				{
					marker = marker,
					method = task.method,
					code = control ? MsgRPC.Code.task_control_pipe_to_host : MsgRPC.Code.task_data_pipe_to_host,
					data = data
				};
				var msg = new Router.Msg
				{
					type = (byte)AppCommon.MsgType.RPC,
					buf = MsgRPC.SerializeToBytes(msgRPC),
					dest_peer_id = (byte)task.target.PeerID
				};
				rpc.owner.Post(msg);

				return true;
			}
		}

		private class TaskRequest
		{
			public AppCommon target;
			public Action<Result, byte[]> answer;
			public vib.ProgressAsyncInterface progress;
			public Action progress_listener;
			public TaskPipeClient pipeClient;

			public string method;
		}


		/// <summary>
		/// Host end of a task pipe, found through its task_key in taskMap. put returns false once
		/// the task has answered, failed or been cancelled by a disconnect.
		/// </summary>
		public class TaskPipeHost
		{
			public Action<byte[]> OnGet;
			public Action<byte[]> OnGetControl;

			public RPC rpc;
			public string task_key;

			public bool Put(byte[] data)
			{
				return put(data, false);
			}

			public bool PutControl(byte[] data)
			{
				return put(data, true);
			}

			private bool put(byte[] data, bool control)
			{
				if (rpc == null)
					return false;

				RPC.Task task = null;
				lock (rpc)
				{
					if (!rpc.taskMap.TryGetValue(task_key, out task))
						return false;
				}

				// No method name is needed here, because the caller finds its task by marker
				// alone.
				var msgRPC = new MsgRPC
				{
					code = control ? MsgRPC.Code.task_control_pipe_from_host : MsgRPC.Code.task_data_pipe_from_host,
					marker = task.marker,
					data = data
				};
				var msg = new Router.Msg
				{
					type = (byte)AppCommon.MsgType.RPC,
					buf = MsgRPC.SerializeToBytes(msgRPC),
					dest_peer_id = task.src_peer_id
				};
				rpc.owner.Post(msg);

				return true;
			}
		}

		/// <summary>
		/// target lets the disconnect path find the requests sent to a given app.
		/// </summary>
		private interface IRequest
		{
			AppCommon target { get; }
			void OnResponse(Result status, byte[] data);
		}

		/// <summary>
		/// Host-side record of a running task. It keeps what is needed to reply: the source peer
		/// and marker, plus the progress and pipe passed to the handler.
		/// </summary>
		private class Task
		{
			public AppCommon initiator;
			public vib.ProgressAsyncInterface progress;
			public TaskPipeHost pipeHost;

			public int marker;
			public byte src_peer_id;
		}

		private Dictionary<string, Task> taskMap = new Dictionary<string, Task>();

		/// <summary>
		/// Combines method, source peer and marker; for example, method "Copy", peer 3 and marker 7
		/// give "Copy/3/7". Tasks from different peers that share a marker therefore do not
		/// collide.
		/// </summary>
		private string taskKey(Router.Msg msg, MsgRPC msgRPC)
		{
			return msgRPC.method + "/" + msg.src_peer_id + "/" + msgRPC.marker;
		}

		/// <summary>
		/// Host side of a task. The handler takes (AppCommon, byte[], Action&lt;byte[]&gt;,
		/// ProgressAsyncInterface) and, for pipe tasks, also a TaskPipeHost. It may answer later,
		/// after reporting progress and using the pipe.
		/// </summary>
		private void onTaskRequest(AppCommon from, Router.Msg msg, MsgRPC msgRPC, bool asPipe)
		{
			Func<MsgRPC> makeMsgRPC = () => new MsgRPC
			{
				code = MsgRPC.Code.task_answer,
				marker = msgRPC.marker
			};

			Func<MsgRPC, Router.Msg> makeMsg = _msgRPC => new Router.Msg
			{
				type = (byte)AppCommon.MsgType.RPC,
				buf = MsgRPC.SerializeToBytes(_msgRPC),
				dest_peer_id = msg.src_peer_id
			};

			MethodInfo method = null;
			try
			{
				if (asPipe)
					method = owner.GetType().GetMethod(msgRPC.method, new Type[] { typeof(AppCommon), typeof(byte[]), typeof(Action<byte[]>), typeof(vib.ProgressAsyncInterface), typeof(TaskPipeHost) });
				else
					method = owner.GetType().GetMethod(msgRPC.method, new Type[] { typeof(AppCommon), typeof(byte[]), typeof(Action<byte[]>), typeof(vib.ProgressAsyncInterface) });
			}
			catch (Exception e)
			{
				SLog.Write("{0}", e.ToString());
			}
			if (method == null)
			{
				var _msgRPC = makeMsgRPC();
				_msgRPC.result = (int)Result.NotFound;
				var _msg = makeMsg(_msgRPC);
				owner.Post(_msg);

				SLog.Write("rpc.onTask: method '{0}' not found", msgRPC.method);
			}
			else
			{
				TaskPipeHost pipeHost = null;
				if (asPipe)
				{
					pipeHost = new TaskPipeHost
					{
						rpc = this,
						task_key = taskKey(msg, msgRPC)
					};
				}

				var task = new Task
				{
					initiator = from,
					progress = new ProgressAsync(pr =>
					{
						var msgRPC3 = makeMsgRPC();
						msgRPC3.code = MsgRPC.Code.task_progress;

						string message;
						var progress = pr.Get(out message);
						var prMsg = new MsgProgress { progress = progress, info = message };
						long complete, total;
						prMsg.operation = pr.GetOperation(out complete, out total);
						prMsg.complete = complete;
						prMsg.total = total;

						msgRPC3.data = MsgProgress.SerializeToBytes(prMsg);

						owner.Post(makeMsg(msgRPC3));
					}, true),
					pipeHost = pipeHost,
					marker = msgRPC.marker,
					src_peer_id = msg.src_peer_id
				};
				try
				{
					lock (this)
					{
						// Dictionary.Add throws on an existing key. The second request is answered
						// with Dublicate, and the running task is left untouched.
						taskMap.Add(taskKey(msg, msgRPC), task);
					}
				}
				catch (Exception e)
				{
					SLog.Write("{0}", e.ToString());

					var _msgRPC = makeMsgRPC();
					_msgRPC.result = (int)Result.Dublicate;
					var _msg = makeMsg(_msgRPC);
					owner.Post(_msg);
					return;
				}

				Action<byte[]> answer = data =>
				{
					// The task is removed before the answer is sent, so later cancel or pipe
					// messages for this key are ignored.
					taskRemoveFromMap(msg, msgRPC);
					var _msgRPC = makeMsgRPC();
					_msgRPC.data = data;
					_msgRPC.result = (int)Result.Ok;
					var _msg = makeMsg(_msgRPC);
					owner.Post(_msg);
				};

				try
				{
					if (asPipe)
						method.Invoke(owner, new object[] { from, msgRPC.data, answer, task.progress, pipeHost });
					else
						method.Invoke(owner, new object[] { from, msgRPC.data, answer, task.progress });
				}
				catch (Exception e)
				{
					SLog.Write("{0}", e.ToString());

					taskRemoveFromMap(msg, msgRPC);

					var _msgRPC = makeMsgRPC();
					_msgRPC.result = (int)Result.Exception;
					var _msg = makeMsg(_msgRPC);
					owner.Post(_msg);
				}
			}
		}

		/// <summary>
		/// Signals cancellation only through the host progress object. The task stays in taskMap
		/// until the handler answers.
		/// </summary>
		private void onTaskCancel(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
		{
			string key = taskKey(msg, msgRPC);
			Task task = null;
			lock (this)
			{
				if (taskMap.TryGetValue(key, out task))
				{
					task.progress.CancelRequest();
				}
			}
		}

		private void taskRemoveFromMap(Router.Msg msg, MsgRPC msgRPC)
		{
			string key = taskKey(msg, msgRPC);
			Task task = null;
			lock (this)
			{
				if (taskMap.TryGetValue(key, out task))
					taskMap.Remove(key);
			}
		}

		private void onTaskPipeToHost(AppCommon from, Router.Msg msg, MsgRPC msgRPC, bool control)
		{
			string key = taskKey(msg, msgRPC);
			Task task = null;
			lock (this)
			{
				if (!taskMap.TryGetValue(key, out task))
					return;
			}
			if (task.pipeHost == null)
				return;
			if (control)
			{
				if (task.pipeHost.OnGetControl != null)
					task.pipeHost.OnGetControl(msgRPC.data);
			}
			else
			{
				if (task.pipeHost.OnGet != null)
					task.pipeHost.OnGet(msgRPC.data);
			}
		}


		/// <summary>
		/// Handles both sides of a disconnect. Tasks this app sent to the peer fail with
		/// Disconnected, and here answer runs synchronously rather than on the thread pool. Tasks
		/// the peer started here are removed and their progress cancelled.
		/// </summary>
		private void onTaskDisconnected(AppCommon app)
		{
			List<int> requests_to_remove = null;
			lock (this)
			{
				foreach (var pair in taskRequestMap)
				{
					if (pair.Value.target == app)
					{
						if (requests_to_remove == null)
							requests_to_remove = new List<int>();
						requests_to_remove.Add(pair.Key);
					}
				}
			}
			if (requests_to_remove != null)
			{
				foreach (var marker in requests_to_remove)
				{
					try
					{
						TaskRequest req = null;
						lock (this)
						{
							req = taskRequestMap[marker];
							taskRequestMap.Remove(marker);
						}
						if (req.progress_listener != null)
							req.progress.RemoveCancelRequestListener(req.progress_listener);
						req.answer(Result.Disconnected, null);
					}
					catch (Exception e)
					{
						SLog.Write("{0}", e.ToString());
					}
				}
			}

			List<string> tasks_to_remove = null;
			lock (this)
			{
				foreach (var pair in taskMap)
				{
					if (pair.Value.initiator == app)
					{
						if (tasks_to_remove == null)
							tasks_to_remove = new List<string>();
						tasks_to_remove.Add(pair.Key);
					}
				}
			}
			if (tasks_to_remove != null)
			{
				foreach (var taskKey in tasks_to_remove)
				{
					try
					{
						Task task = null;
						lock (this)
						{
							task = taskMap[taskKey];
							taskMap.Remove(taskKey);
						}
						// Since the task is already removed, a later answer from the handler still
						// posts a reply but finds nothing to remove.
						task.progress.CancelRequest();
					}
					catch (Exception e)
					{
						SLog.Write("{0}", e.ToString());
					}
				}
			}
		}

		public vib.ProgressAsyncInterface requestLock(string method, byte[] data, Action<Result> on_lock)
		{
			return requestLock(owner, method, data, on_lock);
		}

		/// <summary>
		/// Simple lock client built on a task. begin_lock runs once: with Ok when the host posts
		/// "lock" as progress, or with the task's result if the task ends first.
		/// </summary>
		public vib.ProgressAsyncInterface requestLock(AppCommon target, string method, byte[] data, Action<Result> begin_lock)
		{
			ProgressAsync progress = null;
			Action<Result> do_lock = null;
			do_lock = res =>
			{
				// Clears itself first so that the progress callback and the end callback cannot
				// both deliver a result.
				do_lock = null;
				try
				{
					begin_lock(res);
				}
				catch (Exception e)
				{
					SLog.Write(e.ToString());
					// If begin_lock throws, the progress is cancelled, which sends task_cancel so
					// the host can drop this request.
					if (progress != null) progress.CancelRequest();
				}
			};
			progress = new ProgressAsync(prs =>
			{
				if (do_lock != null)
				{
					string message;
					prs.Get(out message);
					if (string.Equals("lock", message))
						do_lock(Result.Ok);
				}
			}, false);
			task(target, method, data,
				(res, res_data) =>
				{
					if (do_lock != null)
						do_lock(res);
				}, progress
				);
			// The caller cancels the returned progress to give the lock up; the cancel listener
			// installed by task sends task_cancel.
			return progress;
		}

		public vib.ProgressAsyncInterface requestLock(string method, byte[] data, Action<vib.ProgressAsyncInterface, int> on_busy, Action<vib.ProgressAsyncInterface> on_lock, Action<vib.ProgressAsyncInterface, int> on_request_free, Action<Result> on_end, Action<vib.ProgressAsyncInterface, string> on_custom = null)
		{
			return requestLock(owner, method, data, on_busy, on_lock, on_request_free, on_end, on_custom);
		}

		/// <summary>
		/// Full lock client. It parses the host's progress messages: "lock" goes to on_lock, "busy
		/// &lt;peer&gt;" to on_busy, "request_free &lt;peer&gt;" to on_request_free, and anything
		/// else to on_custom if given. A peer id that fails to parse is passed as 0.
		/// </summary>
		public vib.ProgressAsyncInterface requestLock(AppCommon target, string method, byte[] data, Action<vib.ProgressAsyncInterface, int> on_busy, Action<vib.ProgressAsyncInterface> on_lock, Action<vib.ProgressAsyncInterface, int> on_request_free, Action<Result> on_end, Action<vib.ProgressAsyncInterface, string> on_custom = null)
		{
			ProgressAsync progress = new ProgressAsync(prs =>
			{
				string message;
				int peer_id = 0;
				prs.Get(out message);

				if (String.Equals("lock", message))
				{
					on_lock(prs);
				}
				else if (message.StartsWith("busy "))
				{
					Int32.TryParse(message.Substring("busy ".Length), out peer_id);
					on_busy(prs, peer_id);
				}
				else if (message.StartsWith("request_free "))
				{
					Int32.TryParse(message.Substring("request_free ".Length), out peer_id);
					on_request_free(prs, peer_id);
				}
				else if (on_custom != null)
				{
					on_custom(prs, message);
				}
			}, false);
			task(target, method, data,
				(res, res_data) =>
				{
					// TaskEnded is set before on_end, so on_end already sees the progress as
					// ended.
					progress.TaskEnded = true;
					on_end(res);
				}, progress);
			return progress;
		}


		/// <summary>
		/// Host-side FIFO of lock requests; the first item holds the lock. Messages go through each
		/// requester's task progress and reach the caller as task_progress, where requestLock
		/// parses them.
		/// </summary>
		public class LockHost
		{
			public virtual string id { get { return ""; } }
			public bool IsLocked { get { lock (this) { return queue.Count > 0; } } }

			protected class Item
			{
				public AppCommon app;
				public System.Action on_end;
				public vib.ProgressAsyncInterface progress;
			}
			protected LinkedList<Item> queue = new LinkedList<Item>();

			protected virtual void locked(AppCommon app) { }
			protected virtual void unlocked(AppCommon app) { }

			/// <summary>
			/// The cast requires the item's progress to be a ProgressAsync, which is what
			/// onTaskRequest passes to task handlers.
			/// </summary>
			protected void post(Item item, string msg)
			{
				(item.progress as ProgressAsync).post(msg);
			}

			/// <summary>
			/// The first request gets "lock". A later one is told who holds the lock, and the
			/// holder is told who waits; for example, with A holding, a request from B sends B
			/// "busy A" and A "request_free B".
			/// </summary>
			private void addRequest(Item item)
			{
				lock (this)
				{
					queue.AddLast(item);
					if (queue.Count == 1)
					{
						post(item, "lock");
						locked(item.app);
					}
					else
					{
						var first = queue.First;
						post(item, "busy " + first.Value.app.PeerID);
						post(first.Value, "request_free " + item.app.PeerID);
					}
				}
			}
			/// <summary>
			/// Removing a waiting item only drops it. Removing the holder passes the lock to the
			/// next item with "lock", or calls unlocked if none remain. on_end runs in both cases,
			/// and its exceptions are logged.
			/// </summary>
			private void onCancel(Item item)
			{
				lock (this)
				{
					if (queue.Contains(item))
					{
						bool is_first = item == queue.First.Value;
						queue.Remove(item);
						try
						{
							item.on_end();
						}
						catch (Exception e)
						{
							SLog.Write("{0}", e.ToString());
						}
						if (is_first)
						{
							if (queue.Count > 0)
							{
								var first = queue.First;
								post(first.Value, "lock");
								locked(first.Value.app);
							}
							else
							{
								unlocked(item.app);
							}
						}
					}
				}
			}

			/// <summary>
			/// Called from a task handler with the progress it was given. Cancelling that progress,
			/// from the caller or by a disconnect, removes the request from the queue.
			/// </summary>
			public void requestLock(AppCommon from, System.Action on_end, vib.ProgressAsyncInterface progress)
			{
				Item item = new Item
				{
					app = from,
					on_end = on_end,
					progress = progress
				};

				progress.Threshold = -0.01f;
				Action listener = null;
				listener = () =>
				{
					// The listener removes itself, so one request is dequeued at most once.
					progress.RemoveCancelRequestListener(listener);
					onCancel(item);
				};
				progress.AddCancelRequestListener(listener);

				addRequest(item);
			}
		}


		/// <summary>
		/// Entry point for incoming RPC messages. Codes not listed here are ignored.
		/// </summary>
		public void OnInputMsgRPC(AppCommon from, Router.Msg msg, MsgRPC msgRPC)
		{
			switch (msgRPC.code)
			{
				case MsgRPC.Code.action:
					onAction(from, msg, msgRPC);
					break;
				case MsgRPC.Code.request:
					onRequest(from, msg, msgRPC);
					break;
				case MsgRPC.Code.answer:
					onAnswer(from, msg, msgRPC);
					break;
				case MsgRPC.Code.task_request:
					onTaskRequest(from, msg, msgRPC, false);
					break;
				case MsgRPC.Code.task_cancel:
					onTaskCancel(from, msg, msgRPC);
					break;
				case MsgRPC.Code.task_answer:
					onTaskAnswer(from, msg, msgRPC);
					break;
				case MsgRPC.Code.task_progress:
					onTaskProgress(from, msg, msgRPC);
					break;
				case MsgRPC.Code.task_request_pipe:
					onTaskRequest(from, msg, msgRPC, true);
					break;
				case MsgRPC.Code.task_data_pipe_from_host:
					onTaskPipeFromHost(from, msg, msgRPC, false);
					break;
				case MsgRPC.Code.task_control_pipe_from_host:
					onTaskPipeFromHost(from, msg, msgRPC, true);
					break;
				case MsgRPC.Code.task_data_pipe_to_host:
					onTaskPipeToHost(from, msg, msgRPC, false);
					break;
				case MsgRPC.Code.task_control_pipe_to_host:
					onTaskPipeToHost(from, msg, msgRPC, true);
					break;
			}
		}

		/// <summary>
		/// Fails pending requests before handling tasks, which covers both the caller and the host
		/// side of tasks.
		/// </summary>
		public void OnDisconnected(AppCommon app)
		{
			onRequestDisconnected(app);
			onTaskDisconnected(app);
		}

		public RPC(AppCommon owner)
		{
			this.owner = owner;
		}

		/// <summary>
		/// Sent as an int in the result field of answer messages. Ok is 0 and every failure is
		/// negative.
		/// </summary>
		public enum Result : int
		{
			Ok = 0,
			Disconnected = -1,
			NotFound = -2,
			Dublicate = -3,
			Exception = -4
		}
	}
}
