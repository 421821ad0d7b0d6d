/*
 * Links the running CAD document to a viewer process, a preview generator process and the shared
 * master peer (appShare), and answers that peer's requests. Markers, issue requests and transform
 * queries go straight to a connected linked viewer that has reported a project. Otherwise markers
 * and issue requests are parked in linkedWaitMarker or cachedRequest while ActivateViewer asks the
 * master for a viewer and delivers the parked item once that viewer has a project and a ready GUI.
 * Preview jobs wait in previewQueue under previewLock until a generator is linked. Incoming
 * export, view, sheet, marker and switchback requests are gated one at a time by isRpcActive and
 * run on the application dispatcher. User commands go through tryCmdExec, which allows one at a
 * time through isCmdBusy and connects to the service first when needed.
 */
using Bentley.GeometryNET;
using Bentley.DgnPlatformNET;
using System;
using vim;
using vib;
using System.Windows.Threading;
using System.Diagnostics;
using Loc;
using System.Collections.Generic;
using System.Linq;
using vim.SearchProto;
using System.Threading;
using vim.Switchback;

namespace DorviLin
{
    /// <summary>
    /// Two separate locks are used: lock(this) for the viewer link state and isRpcActive, and
    /// previewLock for the preview queue and generator fields.
    /// </summary>
    public class AppCadMasterClient : AppMasterClient, ISwitchbackReceiver, ITransformProviderReceiver
    {

        /// <summary>
        /// Path of the active CAD document. When it is null or empty, ActivateViewer, PostMarker,
        /// SendToIssueRequest and SendGetTransformRequest return without doing anything. Within
        /// this class it is changed only through onDocumentActive.
        /// </summary>
        public string documentActive;
        public string modelActive;

        /// <summary>
        /// Project reported by the linked viewer. A viewer counts as usable only when it is
        /// connected and this value is non-null.
        /// </summary>
        private ProjectRef linkedProjectRef;
        // Placement of the current project (current user positioning)
        private int linkedProjectPositioning;
        /// <summary>
        /// Signal that the user has set positioning manually 
        /// </summary>
        private bool onlyUserPositioning;

		/// <summary>
		/// The setter does nothing once the user has picked a positioning through
		/// rpcActionSetPositioning. Viewer reports then cannot override that choice until
		/// onlyUserPositioning is cleared by a document change or by rpcActionClearLink.
		/// </summary>
		public int ProjectPositioning
        {
            get
            {
                return linkedProjectPositioning;
            }
            set
            {
                if (!onlyUserPositioning)
                {
                    linkedProjectPositioning = value;
                    SLog.Write("Set current positioning to: {0}", value);
                }
                else
                {
                    SLog.Write("Ignore set positioning to: {0}", value);
                }
            }
        }

        /// <summary>
        /// True while a link request to the master is outstanding, or while the linked viewer has
        /// not yet reported a project and a ready GUI. While it is set, PostMarker,
        /// SendToIssueRequest and SendGetTransformRequest park or drop their work instead of
        /// starting another ActivateViewer.
        /// </summary>
        private bool linkedViewerWaitLoading;
        /// <summary>
        /// The one marker waiting for a viewer. While a load is pending, the first parked marker is
        /// kept and later ones are dropped.
        /// </summary>
        private SMarkerApi linkedWaitMarker;
        /// <summary>
        /// The latest issue request that could not be sent. Each new SendToIssueRequest overwrites
        /// it, and ActivateViewer's reply sends it in preference to a parked marker.
        /// </summary>
        private ToIssue_Request cachedRequest;
        /// <summary>
        /// Conversion callback stored together with linkedWaitMarker. It is applied only when the
        /// parked marker is finally posted.
        /// </summary>
        private Action<SMarker, int> linkedWaitConvertToWorld;
        private AppViewerMirrorClient _linkedViewer;
        /// <summary>
        /// Changing the viewer moves the OnGuiReadyChanged subscription to the new one. As a result
        /// only the current viewer's readiness can release a parked marker, and a dropped viewer
        /// keeps no handler pointing back to this client.
        /// </summary>
        public AppViewerMirrorClient linkedViewer
        {
            get => _linkedViewer;
            private set
            {
                if (_linkedViewer == value)
                    return;
                if (_linkedViewer != null)
                    _linkedViewer.OnGuiReadyChanged -= OnViewerGuiReadyChanged;
                _linkedViewer = value;
                if (_linkedViewer != null)
                    _linkedViewer.OnGuiReadyChanged += OnViewerGuiReadyChanged;
            }
        }

        /// <summary>
        /// The field is cleared before posting. PostMarker may then park the marker again if the
        /// viewer turns out not to be usable, instead of finding it already occupied.
        /// </summary>
        private void OnViewerGuiReadyChanged(bool ready)
        {
            if (ready && linkedWaitMarker != null)
            {
                var tmp_marker = linkedWaitMarker;
                linkedWaitMarker = null;
                PostMarker(tmp_marker, linkedWaitConvertToWorld);
            }
        }

        /// <summary>
        /// Preview generator peer. Together with previewQueue, previewGenIsLoading and
        /// callbackAfterWait, it is read and changed under previewLock.
        /// </summary>
        AppMirrorClient linkedPreviewGen;
        readonly Queue<BasePreviewGeneratorTask> previewQueue = new Queue<BasePreviewGeneratorTask>();
        /// <summary>
        /// True while rpcRequestPreviewGenerator is outstanding, so a burst of preview jobs
        /// triggers only one generator request.
        /// </summary>
        bool previewGenIsLoading;
        readonly object previewLock = new object();
        /// <summary>
        /// Wait callback from CmdWaitPreview. It is kept so it can be re-sent after the queue
        /// drains, or answered directly when no generator is found.
        /// </summary>
        Action callbackAfterWait;

        private string projectPath;

        /// <summary>
        /// Acts only when the path differs (a null-aware ordinal compare), so announcing the same
        /// document again keeps the current viewer link. modelActive is updated only together with
        /// a document change.
        /// </summary>
        private void onDocumentActive(string documentActive, string modelActive, bool renamed)
        {
            if (!string.Equals(this.documentActive, documentActive))
            {
                this.documentActive = documentActive;
                this.modelActive = modelActive;
                // Clearing the viewer through the property also removes its GUI-ready handler.
                // Resetting onlyUserPositioning lets the next viewer's positioning apply to the
                // new document.
                lock (this)
                {
                    linkedViewer = null;
                    linkedProjectRef = null;

                    linkedViewerWaitLoading = false;
                    linkedWaitMarker = null;

                    onlyUserPositioning = false;
                }
            }
        }
        #region RPC Linking AppViewer

        /// <summary>
        /// Called when a viewer switches project. If it is the linked viewer and a load was
        /// pending, this completes the link: the project and positioning are recorded, and the
        /// parked marker is released when the GUI is ready. If it is the linked viewer with no load
        /// pending, the viewer has left the linked project and the link is dropped. Any other
        /// viewer becomes the link only if it opened the same bucket and file path as the current
        /// link.
        /// </summary>
        public void onViewerChangeProject(AppViewerMirrorClient viewer, ProjectRef projectRef, int projectPositioning)
        {
            SMarkerApi tmp_marker = null;
            bool do_reactivate = false;
            lock (this)
            {
                if (linkedViewer == viewer)
                {
                    if (linkedViewerWaitLoading)
                    {
                        linkedViewerWaitLoading = false;
                        linkedProjectRef = projectRef;
                        ProjectPositioning = projectPositioning;
                        // A waiting marker is sent only when the viewer GUI is ready. If it is not
                        // ready, the marker stays queued and OnViewerGuiReadyChanged delivers it
                        // later.
                        if (viewer.isGuiReady)
                        {
                            tmp_marker = linkedWaitMarker;
                            linkedWaitMarker = null;
                        }
                        // When no marker is released, because none was parked or the GUI is not
                        // ready, the viewer is activated instead so it still comes to the front. A
                        // marker held back by a not-ready GUI stays parked for
                        // OnViewerGuiReadyChanged.
                        do_reactivate = tmp_marker == null;
                    }
                    else
                    {
                        // The link and any parked marker are dropped here, so the next post or
                        // activation starts a fresh link request through ActivateViewer.
                        linkedViewer = null;
                        linkedViewerWaitLoading = false;
                        linkedWaitMarker = null;
                    }
                }
                else
                {
                    // Another viewer is adopted only when both refs exist and match on bucket and
                    // file path. The wait state is reset whenever both refs are present, even if
                    // they do not match.
                    if (projectRef != null && linkedProjectRef != null)
                    {
                        if (string.Equals(projectRef.bucketName, linkedProjectRef.bucketName) &&
                            string.Equals(projectRef.filePath, linkedProjectRef.filePath))
                            linkedViewer = viewer;
                        linkedViewerWaitLoading = false;
                        linkedWaitMarker = null;
                    }
                }
            }

            // Posting and activation happen after the lock is released, so their RPC sends do not
            // run while the link lock is held.
            if (tmp_marker != null)
            {
                PostMarker(tmp_marker, linkedWaitConvertToWorld);
            }
            else if (do_reactivate)
            {
                ActivateViewer();
            }
        }

        /// <summary>
        /// Remote request to forget the viewer link. It applies the same reset as a document
        /// change, but unconditionally, and leaves the document fields as they are.
        /// </summary>
        public void rpcActionClearLink(AppCommon from, byte[] data)
        {
            lock (this)
            {
                linkedViewer = null;
                linkedProjectRef = null;

                linkedViewerWaitLoading = false;
                linkedWaitMarker = null;

                onlyUserPositioning = false;
            }
        }

        /// <summary>
        /// Writes the backing field directly, bypassing the ProjectPositioning guard. It then sets
        /// onlyUserPositioning so that later viewer reports through the property are ignored.
        /// </summary>
        public void rpcActionSetPositioning(AppCommon from, byte[] data)
        {
            MsgArgInt mArgInt = MsgArgInt.Deserialize(data);
            int positioning = mArgInt.val;
            linkedProjectPositioning = positioning;
            onlyUserPositioning = true;
            SLog.Write("Set current user positioning to: {0}", positioning);
        }

        /// <summary>
        /// Replies with the current positioning, whether it came from a viewer or from the user.
        /// </summary>
        public void rpcRequestPositioning(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            MsgArgInt mArgInt = new MsgArgInt()
            {
                val = linkedProjectPositioning
            };
            answer(MsgArgInt.SerializeToBytes(mArgInt));
        }

        /// <summary>
        /// Brings a viewer to the front for the active document. If a connected viewer with a
        /// project is linked, it asks that viewer to activate this peer's markers (PeerID) and
        /// focuses the viewer's window. Otherwise it sends rpcRequestLinkViewer to the master with
        /// this process's main window handle; the reply carries the process id of the viewer to
        /// link.
        /// </summary>
        public void ActivateViewer()
        {
            if (!ServiceClient.Singleton.IsConnected || ServiceClient.Singleton.appMaster.appShare == null || string.IsNullOrEmpty(documentActive))
                return;
            
            lock (this)
            {
                // While a wait is pending, this returns only if a linked viewer is still
                // connected. When the wait is for a master reply (no viewer linked yet) or the
                // viewer has gone, the flag is reset and a new request follows.
                if (linkedViewerWaitLoading)
                {
                    if (linkedViewer?.IsConnected ?? false)
                        return;
                    linkedViewerWaitLoading = false;
                }

                if (linkedViewer != null)
                {
                    if (linkedViewer.IsConnected && linkedProjectRef != null)
                    {
                        linkedViewer.rpc.action("rpcActivateMarkers", MsgArg.SerializeToBytes(
                               new MsgArg()
                               {
                                   asInt = new MsgArgInt() { val = PeerID }
                               }),
                           linkedViewer);

                        AppCommon.Windows_SetForegroundWindow(linkedViewer.hwnd);

                        return;
                    }
                    else
                    {
                        // A viewer that is disconnected or has no project is unlinked, which also
                        // unsubscribes its handler, before a new one is requested.
                        linkedViewer = null;  
                    }
                }

                Process cadProcess = Process.GetCurrentProcess();
                // Set before the request is sent, so calls arriving while the reply is pending
                // park their items instead of sending more requests.
                linkedViewerWaitLoading = true;

                ServiceClient.Singleton.appMaster.rpc.request(ServiceClient.Singleton.appMaster.appShare, 
                    "rpcRequestLinkViewer", 
                    MsgArg.SerializeToBytes(
                        new MsgArg()
                        {
                            asUInt64 = new MsgArgUInt64() { val = (ulong)cadProcess.MainWindowHandle }
                        }), 
                    (res, _data) =>
                    {
                        // A null reply or a negative process id means no viewer was linked. Only
                        // the flag is reset; parked items stay for a later activation.
                        if (_data == null)
                        {
                            linkedViewerWaitLoading = false;
                            return;
                        }

                        MsgArg respArg = MsgArg.Deserialize(_data);
                        var remotePID = respArg.asInt.val;
                        if (remotePID < 0)
                        {
                            linkedViewerWaitLoading = false;
                            return;
                        }

                        var tempViewer = ServiceClient.Singleton.GetApp(remotePID) as AppViewerMirrorClient;
                        if (tempViewer != null)
                        {
                            // Wait until the viewer has loaded its project and its GUI is ready
                            SMarkerApi tmp_marker = null;
                            ToIssue_Request tmp_request = null;
                            // Polls once a second. Because of the post-decrement check, the loop
                            // ends after about 32 sleeps and then links whatever state the viewer
                            // has. The polling blocks the thread that runs this reply callback.
                            var timeout = 30;
                            while(!tempViewer.isGuiReady || tempViewer.projectRef == null)
                            {
                                Thread.Sleep(1000);
                                if (timeout-- < 0) break;
                            }
                            lock (this)
                            {
                                linkedViewer = tempViewer;
                                linkedProjectRef = tempViewer.projectRef;
                                ProjectPositioning = tempViewer.projectPositioning;
                                // If the viewer is still not ready after the timeout, the link is
                                // kept but stays marked as loading. A parked marker then waits for
                                // onViewerChangeProject or OnViewerGuiReadyChanged to release it.
                                linkedViewerWaitLoading = linkedProjectRef == null || !tempViewer.isGuiReady;
                                if (!linkedViewerWaitLoading)
                                {
                                    // A cached issue request takes priority over a parked marker.
                                    // When both exist, the marker stays in linkedWaitMarker.
                                    if (cachedRequest != null)
                                    {
                                        tmp_request = cachedRequest;
                                        cachedRequest = null;
                                    }
                                    else if (linkedWaitMarker != null)
                                    {
                                        tmp_marker = linkedWaitMarker;
                                        linkedWaitMarker = null;
                                    }
                                }
                            }
                            // Sending happens outside the lock, for the same reason as in
                            // onViewerChangeProject.
                            if (tmp_request != null)
                            {
                                SendToIssueRequest(tmp_request);
                            }
                            else if (tmp_marker != null)
                            {
                                PostMarker(tmp_marker, linkedWaitConvertToWorld);
                            }
                        }
                    });
            }
        }

        #endregion
        #region RPC Linking AppMaster

        /// <summary>
        /// Links the viewer whose process id an export or clash reply returned. Positioning goes
        /// straight to the backing field, so it replaces even a positioning the user chose. A
        /// negative id, or an id that does not resolve to a viewer, leaves the link unchanged. The
        /// wait state is set only when the viewer has no project yet.
        /// </summary>
        public void CheckActiveViewer(int peerId)
        {
            if (peerId < 0)
                return;
            var tempViewer = ServiceClient.Singleton.GetApp(peerId) as AppViewerMirrorClient;
            if (tempViewer != null)
            {
                lock (this)
                {
                    linkedViewer = tempViewer;
                    linkedProjectRef = tempViewer.projectRef;
                    linkedProjectPositioning = tempViewer.projectPositioning;
                    linkedViewerWaitLoading = linkedProjectRef == null;
                    SLog.Write("Set current positioning (after export) to: {0}", linkedProjectPositioning);
                }
            }
        }

        /// <summary>
        /// Sends a marker to a usable linked viewer and focuses that viewer's window. Without a
        /// usable viewer, the marker is parked and a viewer activation is started unless one is
        /// already pending.
        /// </summary>
        public void PostMarker(SMarkerApi marker, Action<SMarker, int> convertToWorld)
        {
            if (!(ServiceClient.Singleton.IsConnected && ServiceClient.Singleton.appMaster.appShare != null && marker != null))
                return;

            if (string.IsNullOrEmpty(documentActive))
                return;

            if (linkedViewer != null)
            {
                if (linkedViewer.IsConnected && linkedProjectRef != null)
                {
                    // Conversion runs only on this direct path, and convertToWorld edits the inner
                    // marker for the current positioning before it is serialized. A parked marker
                    // is converted later, with whatever positioning is current when it is posted.
                    if (convertToWorld != null && marker.marker != null)
                        convertToWorld(marker.marker, linkedProjectPositioning);

                    linkedViewer.rpc.action("rpcMarker", SMarkerApi.SerializeToBytes(marker),
                       linkedViewer);

                    AppCommon.Windows_SetForegroundWindow(linkedViewer.hwnd);

                    return;
                }
            }

            lock (this)
            {
                if (linkedViewerWaitLoading)
                {
                    // During a pending load only the first marker is kept; later markers are
                    // dropped.
                    if (linkedWaitMarker == null)
                    {
                        linkedWaitMarker = marker;
                        linkedWaitConvertToWorld = convertToWorld;
                    }
                }
                else
                {
                    // When no load was pending, the new marker replaces any parked one. Because
                    // lock(this) is reentrant, ActivateViewer's own lock does not block here.
                    ActivateViewer();
                    linkedWaitMarker = marker;
                    linkedWaitConvertToWorld = convertToWorld;
                }
            }
        }

        /// <summary>
        /// Sends the serialized selection item to the linked viewer's RpcGetTransform and passes
        /// the raw reply bytes to answer. On every other path answer is never called. Without a
        /// usable viewer nothing is parked; only an activation is started unless one is pending, so
        /// the caller has to ask again.
        /// </summary>
        public void SendGetTransformRequest(SelectionStorageItemLIIL liil, Action<byte[]> answer)
        {
            if (!ServiceClient.Singleton.IsConnected || ServiceClient.Singleton.appMaster.appShare == null)
                return;

            if (string.IsNullOrEmpty(documentActive))
                return;

            if (linkedViewer != null && linkedViewer.IsConnected && linkedProjectRef != null)
            {
                linkedViewer.rpc.request(linkedViewer,
                    "RpcGetTransform",
                    SelectionStorageItemLIIL.SerializeToBytes(liil),
                    (result, data) =>
                    {
                        answer(data);
                    }
                );
            }
            else
            {
                lock (this)
                {
                    if (!linkedViewerWaitLoading)
                    {
                        ActivateViewer();
                    }
                }
            }
        }

        /// <summary>
        /// Sends the issue request to a usable linked viewer and focuses it. Otherwise the request
        /// is stored in cachedRequest, replacing any older one, and an activation is started unless
        /// one is pending. ActivateViewer's reply then sends the cached request once the viewer is
        /// ready.
        /// </summary>
        public void SendToIssueRequest(ToIssue_Request request)
        {
            if (!(ServiceClient.Singleton.IsConnected && ServiceClient.Singleton.appMaster.appShare != null && request != null) ||
                string.IsNullOrEmpty(documentActive))
            {
                return;
            }

            if (linkedViewer != null)
            {
                if (linkedViewer.IsConnected && linkedProjectRef != null)
                {
                    linkedViewer.rpc.action("RpcRequest_ViewerSwitchback_ToIssue",
                        ToIssue_Request.SerializeToBytes(request),
                        linkedViewer);

                    AppCommon.Windows_SetForegroundWindow(linkedViewer.hwnd);

                    return;
                }
            }

            lock (this)
            {
                this.cachedRequest = request;

                if (!linkedViewerWaitLoading)
                    ActivateViewer();
            }
        }

        #endregion

        /// <summary>
        /// A preview job is a fixed RPC action name plus parameters serialized once at
        /// construction. Do sends it as a one-way action to the generator, with no reply.
        /// </summary>
        abstract class BasePreviewGeneratorTask
        {
            protected byte[] SerializedParams;
            protected abstract string RpcCommandName { get; }
            public void Do(AppMirrorClient previewGenApp)
            {
                previewGenApp.rpc.action(RpcCommandName, SerializedParams, previewGenApp);
            }
        }

        /// <summary>
        /// The strings are sent by position: source file first, then thumbnail path.
        /// </summary>
        sealed class CreatePreviewTask : BasePreviewGeneratorTask
        {
            protected override string RpcCommandName => "rpcMakePreview";

            public CreatePreviewTask(string dwfxPath, string thumbPath)
            {
                SerializedParams = MsgArg.SerializeToBytes(new MsgArg()
                {
                    asStrings = new MsgStrings()
                    {
                        list = new List<string> { dwfxPath, thumbPath }
                    }
                });
            }
        }

        /// <summary>
        /// The strings are sent in the order source file, PDF output, thumbnail.
        /// </summary>
        sealed class ConvertDwfToPdfAndCreatePreviewTask : BasePreviewGeneratorTask
        {
            protected override string RpcCommandName => "rpcConvertToPdfAndMakePreview";

            public ConvertDwfToPdfAndCreatePreviewTask(string dwfPath, string pdfPath, string thumbPath)
            {
                SerializedParams = MsgArg.SerializeToBytes(new MsgArg()
                {
                    asStrings = new MsgStrings()
                    {
                        list = new List<string> { dwfPath, pdfPath, thumbPath }
                    }
                });
            }
        }

        /// <summary>
        /// Write-only. It is used only to print paths relative to the project in the preview log
        /// lines.
        /// </summary>
        public string ProjectPath
        {
            set
            {
                projectPath = value;
            }
        }

        /// <summary>
        /// The job is queued first and logged afterwards.
        /// </summary>
        public void CmdRequestPreview(string dwfxPath, string thumbPath)
        {
            CmdRequestPreview(new CreatePreviewTask(dwfxPath, thumbPath));
            SLog.Write($"CmdRequestPreview: {Utils.SafeMakeRelativePath(projectPath, dwfxPath)}, {Utils.SafeMakeRelativePath(projectPath, thumbPath)}");
        }

        public void CmdRequestConvertDwfToPdf(string dwfPath, string pdfPath, string thumbPath)
        {
            CmdRequestPreview(new ConvertDwfToPdfAndCreatePreviewTask(dwfPath, pdfPath, thumbPath));
            SLog.Write($"CmdRequestConvertDwfToPdf: {Utils.SafeMakeRelativePath(projectPath, dwfPath)} {Utils.SafeMakeRelativePath(projectPath, pdfPath)} {Utils.SafeMakeRelativePath(projectPath, thumbPath)}");
        }

        /// <summary>
        /// Every task is queued first, so a missing generator loses nothing. A connected generator
        /// drains the queue at once. Otherwise a single rpcRequestPreviewGenerator request is
        /// started, and later tasks just wait in the queue. Without a service connection the task
        /// is not queued at all.
        /// </summary>
        private void CmdRequestPreview(BasePreviewGeneratorTask task)
        {
            if (!ServiceClient.Singleton.IsConnected || ServiceClient.Singleton.appMaster.appShare == null)
                return;

            lock (this.previewLock)
            {
                this.previewQueue.Enqueue(task);

                if (this.linkedPreviewGen != null && this.linkedPreviewGen.IsConnected)
                {
                    this.ContinueRequestPreview();
                }
                else if (!this.previewGenIsLoading)
                {
                    this.previewGenIsLoading = true;

                    this.ActivatePreviewGenerator();
                }
            }
        }

        /// <summary>
        /// The caller must hold previewLock. The queue is sent to the generator in FIFO order, and
        /// then any stored wait is sent again, so its answer comes after the jobs just sent.
        /// </summary>
        private void ContinueRequestPreview()
        {
            while (this.previewQueue.Count > 0)
            {
                BasePreviewGeneratorTask task = this.previewQueue.Dequeue();
                task.Do(this.linkedPreviewGen);
            }

            if (this.callbackAfterWait != null)
                this.CmdWaitPreview(this.callbackAfterWait);
        }


        /// <summary>
        /// Acts only on a connected generator. Nothing is queued for a missing one.
        /// </summary>
        public void CmdClosePreview()
        {
            if (!(ServiceClient.Singleton.IsConnected && ServiceClient.Singleton.appMaster.appShare != null))
                return;

            lock (this.previewLock)
            {
                if (this.linkedPreviewGen != null && this.linkedPreviewGen.IsConnected)
                {
                    this.linkedPreviewGen.rpc.action("rpcClosePreview", null, this.linkedPreviewGen);
                }
            }
        }

        /// <summary>
        /// Drops the jobs still queued here and asks a connected generator to cancel its own.
        /// </summary>
        public void CmdCancelPreview()
        {
            if (!(ServiceClient.Singleton.IsConnected && ServiceClient.Singleton.appMaster.appShare != null))
                return;

            lock (this.previewLock)
            {
                this.previewQueue.Clear();

                if (this.linkedPreviewGen != null && this.linkedPreviewGen.IsConnected)
                {
                    this.linkedPreviewGen.rpc.action("rpcCancelPreview", null, this.linkedPreviewGen);
                }
            }
        }

        /// <summary>
        /// Calls answer once the generator reports its preview work done. It calls answer at once
        /// when there is no service connection, or when no generator is connected or loading. While
        /// the generator is loading, the callback is stored and sent again by
        /// ContinueRequestPreview or by the not-found path.
        /// </summary>
        public void CmdWaitPreview(Action answer)
        {
            if (!(ServiceClient.Singleton.IsConnected && ServiceClient.Singleton.appMaster.appShare != null))
            {
                answer();
                return;
            }

            lock (this.previewLock)
            {
                if (this.linkedPreviewGen != null && this.linkedPreviewGen.IsConnected)
                {
                    // Because the callback is stored, each later ContinueRequestPreview sends a
                    // wait again with this same answer.
                    this.linkedPreviewGen.rpc.request("rpcWaitPreview", null, (res, data) => answer());
                    this.callbackAfterWait = answer;
                }
                else if (this.previewGenIsLoading)
                {
                    this.callbackAfterWait = answer;
                }
                else
                {
                    SLog.Write("CmdWaitPreview : linkedPreviewGen detached");
                    answer();
                }
            }
        }

        /// <summary>
        /// A null reply or a negative process id clears previewGenIsLoading, so a later job asks
        /// again, and answers a pending wait as CmdWaitPreview does with no generator.
        /// </summary>
        private void ActivatePreviewGenerator()
        {
            // Runs under previewLock. With previewGenIsLoading now false, the re-sent
            // CmdWaitPreview takes its no-generator branch and answers at once. Queued jobs remain
            // and are sent when a later job triggers a successful generator request.
            Action notFound = () =>
            {
                lock (this.previewLock)
                {
                    this.previewGenIsLoading = false;
                    if (this.callbackAfterWait != null)
                        this.CmdWaitPreview(this.callbackAfterWait);
                }
            };
            ServiceClient.Singleton.appMaster.rpc.request(ServiceClient.Singleton.appMaster.appShare, 
                "rpcRequestPreviewGenerator", null, (res, _data) =>
                {
                    if (_data == null)
                    {
                        notFound();
                        return;
                    }

                    MsgArgInt mArgInt = MsgArgInt.Deserialize(_data);
                    var remotePID = mArgInt.val;
                    if (remotePID < 0)
                    {
                        notFound();
                        return;
                    }

                    // Linking, clearing the loading flag and draining happen under one lock. A
                    // concurrent CmdRequestPreview therefore cannot start a second request or
                    // enqueue between linking and draining.
                    var tempGen = ServiceClient.Singleton.GetApp(remotePID) as AppMirrorClient;
                    if (tempGen != null)
                    {
                        lock (this.previewLock)
                        {
                            this.linkedPreviewGen = tempGen;
                            this.previewGenIsLoading = false;
                            this.ContinueRequestPreview();
                        }
                    }
                }
                );
        }

        /// <summary>
        /// Called for every peer that disconnects. When the viewer leaves, the link is dropped but
        /// the wait state is kept, so a parked marker survives. The wait state is dropped only when
        /// this client itself disconnects. The preview generator is unlinked under previewLock, and
        /// its queued jobs stay.
        /// </summary>
        public override void OnDisconnected(AppClient app)
        {
            base.OnDisconnected(app);

            if (app == linkedViewer)
            {
                linkedViewer = null;
                linkedProjectRef = null;
            }

            if (app == this)
            {
                linkedViewerWaitLoading = false;
                linkedWaitMarker = null;
            }
            lock (this.previewLock)
            {
                if (app == linkedPreviewGen)
                {
                    linkedPreviewGen = null;
                }
            }
        }

        /// <summary>
        /// When this client itself connects or reconnects, it announces the active document again
        /// so other apps learn it. PostAsBroadcast also runs onDocumentActive, which changes
        /// nothing because the path is the same.
        /// </summary>
        public override void OnConnected(AppClient app)
        {
            base.OnConnected(app);
            if (this == app)
            {
                if (!string.IsNullOrEmpty(documentActive))
                    PostAsBroadcast(new SMarkerApi()
                    {
                        code = SMarkerApi.Code.DocumentActive,
                        file_name = documentActive,
                        model_name = modelActive,
                        result = 0
                    }); // let the other apps know about the active cad document
            }
        }

        /// <summary>
        /// Updates local state from a document event before broadcasting it. Activation switches
        /// the document. A rename switches only if the previous name was the active one. A close
        /// clears the active document, and so the link, only if the closed file was the active one.
        /// Every event, including saved and unknown codes, is then broadcast.
        /// </summary>
        public void PostAsBroadcast(SMarkerApi In)
        {
            switch (In.code)
            {
                case SMarkerApi.Code.DocumentActive:
                    onDocumentActive(In.file_name, In.model_name, false);
                    break;
                case SMarkerApi.Code.DocumentSaved:
                    break;
                case SMarkerApi.Code.DocumentRenamed:
                    if (string.Equals(documentActive, In.file_name_prev))
                        onDocumentActive(In.file_name, In.model_name, true);
                    break;
                case SMarkerApi.Code.DocumentClosed:
                    // Clearing the document to null makes the send methods return early until
                    // another document becomes active.
                    if (string.Equals(documentActive, In.file_name))
                        onDocumentActive(null, null, false);
                    break;
            }
            PostBroadcast(SMarkerApi.SerializeToBytes(In), 0);
        }



        //application async commands 

        public AppCadMasterClient(AppConfig config) : base(config)
        {
        }

        /// <summary>
        /// Set by tryCmdExec and cleared by each command, usually in its RPC reply, so only one
        /// command runs at a time.
        /// </summary>
        public bool isCmdBusy = false;

        /// <summary>
        /// Drops the command without notice while another command or a guarded incoming request is
        /// running. Otherwise it marks the client busy and runs cmd with true at once when
        /// connected, or after ServiceClient.Begin(60, true, ...) reports the connection result.
        /// cmd has to clear isCmdBusy itself on every path.
        /// </summary>
        public void tryCmdExec(Action<bool> cmd)
        {
            if (isCmdBusy || isRpcActive)
                return;
            isCmdBusy = true;

            // Exceptions from cmd are logged, not rethrown, and they do not clear isCmdBusy.
            Action<bool> doCmd = (bool connected) =>
            {
                try
                {
                    cmd(connected);
                }
                catch (Exception e) { SLog.Write(e.ToString()); }
            };
            if (ServiceClient.Singleton.IsConnected)
            {
                doCmd(true);
            }
            else
            {
                ServiceClient.Singleton.Begin(60, true,
                    (bool connected) =>
                    {
                        doCmd(connected);
                    });
            }
        }
        #region RPC query for AppCAD

        /// <summary>
        /// Asks the master for the switchback link of this CAD window and passes the decoded link
        /// to answer. If decoding throws, the error is logged and answer is skipped.
        /// </summary>
        public void RequestGetSwitchbackLink(Action<SwitchbackLink> answer = null)
        {
            tryCmdExec((bool connected) =>
            {
                SLog.Write("RequestGetSwitchbackLink {0}", connected);
                if (!connected)
                {
                    isCmdBusy = false;
                    return;
                }
                Process cadProcess = Process.GetCurrentProcess();

                rpc.request(appShare,
                    "rpcRequestGetSwitchbackLink",
                    MsgArg.SerializeToBytes(new MsgArg()
                    {
                        asUInt64 = new MsgArgUInt64() { val = (ulong)cadProcess.MainWindowHandle }
                    }),
                    (result, bytes) =>
                    {
                        // Cleared before decoding, so a malformed reply still frees the command
                        // slot.
                        isCmdBusy = false;
                        try
                        {
                            var msgArg = MsgArg.Deserialize(bytes);
                            var ret = SwitchbackLink.Deserialize(msgArg.asBinary);
                            answer?.Invoke(ret);
                        } catch (Exception e) { SLog.Write(e.ToString()); }
                    });
            }
            );
        }

        /// <summary>
        /// Requests rpcRequestExport for this window with the boolean false; CmdNight sends it as
        /// true. The reply's process id goes to CheckActiveViewer so the viewer becomes linked.
        /// ended runs after every reply, but not when the connection fails.
        /// </summary>
        public void CmdExport(Action ended = null)
        {
            tryCmdExec((bool connected) =>
            {
                SLog.Write("CmdExport {0}", connected);
                if (connected)
                {
                    Process cadProcess = Process.GetCurrentProcess();

                    rpc.request(appShare,
                        "rpcRequestExport",
                        MsgArg.SerializeToBytes(new MsgArg()
                        {
                            asUInt64 = new MsgArgUInt64() { val = (ulong)cadProcess.MainWindowHandle },
                            asBool = new MsgArgBool() { val = false }
                        }),
                        (res, _data) =>
                        {
                            isCmdBusy = false;
                            if (_data != null)
                            {
                                MsgArg respArg = MsgArg.Deserialize(_data);
                                var remotePID = respArg.asInt.val;
                                CheckActiveViewer(remotePID);
                            }
                            SLog.Write("CmdExport end");

                            if (ended != null)
                                ended();
                        });
                }
                else
                {
                    isCmdBusy = false;
                }
            }
            );
        }

        /// <summary>
        /// The reply bytes are passed unchanged to a connected linked viewer as
        /// rpcActionUpdateSwitchbackLink.
        /// </summary>
        public void CmdProjectLink()
        {
            tryCmdExec((bool connected) =>
            {
                SLog.Write("CmdProjectLink {0}", connected);
                if (connected)
                {
                    Process cadProcess = Process.GetCurrentProcess();

                    rpc.request(appShare,
                        "rpcRequestProjectLink",
                        MsgArg.SerializeToBytes(new MsgArg()
                        {
                            asUInt64 = new MsgArgUInt64() { val = (ulong)cadProcess.MainWindowHandle }
                        }),
                        (res, _data) =>
                        {
                            isCmdBusy = false;
                            SLog.Write("CmdProjectLink end");
                            if (linkedViewer?.IsConnected ?? false)
                            {
                                linkedViewer.rpc.action("rpcActionUpdateSwitchbackLink", _data);
                            }
                        });
                }
                else
                {
                    isCmdBusy = false;
                }
            }
            );
        }


        /// <summary>
        /// Blocks the calling thread until _from replies, logging every 5 seconds with no overall
        /// limit. The reply's bool means cancel, and a failed call or empty reply also counts as
        /// cancel. The method returns true only when retry was chosen.
        /// </summary>
        public bool CmdRequestRetryCancel(AppCommon _from, string text)
        {
            if (_from == null)
            {
                SLog.Write("CmdRequestRetryCancel : '_app_from' is null");
                return false;
            }

            bool cancel = true;
            System.Threading.ManualResetEvent evnt = new System.Threading.ManualResetEvent(false);
            _from.rpc.request(
                _from,
                "rpcRequestRetryCancel",
                MsgArg.SerializeToBytes(new MsgArg()
                {
                    asString = text
                }),
                (res, _data) =>
                {
                    SLog.Write("CmdRequestRetryCancel end");
                    if (res == RPC.Result.Ok)
                    {
                        if (_data != null)
                        {
                            MsgArg respArg = MsgArg.Deserialize(_data);
                            cancel = respArg.asBool.val;
                        }
                    }
                    evnt.Set();
                });

            // The timeout exists only to log progress; after each log line the loop keeps waiting.
            while (!evnt.WaitOne(5000)) // 5 seconds waiting
            {
                SLog.Write("wait for CmdRequestRetryCancel end");
            }
            return !cancel;
        }

        /// <summary>
        /// Uses the same rpcRequestExport as CmdExport, with the boolean true and an optional list
        /// of project references. A null list leaves asStrings unset. Unlike CmdExport, the reply
        /// is not inspected.
        /// </summary>
        public void CmdNight(List<string> projectRef = null)
        {
            tryCmdExec((bool connected) =>
            {
                SLog.Write("CmdNight {0}", connected);
                if (connected)
                {
                    Process cadProcess = Process.GetCurrentProcess();
                    var mArg = new MsgArg()
                    {
                        asUInt64 = new MsgArgUInt64() { val = (ulong)cadProcess.MainWindowHandle },
                        asBool = new MsgArgBool() { val = true }
                    };
                    mArg.asStrings = projectRef == null ? null : new MsgStrings { list = projectRef };
                    rpc.request(appShare,
                        "rpcRequestExport",
                        MsgArg.SerializeToBytes(mArg),
                        (res, _data) =>
                        {
                            isCmdBusy = false;
                            SLog.Write("CmdNight end");
                        });
                }
                else
                {
                    isCmdBusy = false;
                }
            }
            );
        }

        /// <summary>
        /// isCmdBusy is cleared before acting, because ActivateViewer returns without waiting for
        /// the viewer.
        /// </summary>
        public void CmdActivate()
        {
            tryCmdExec((bool connected) =>
            {
                SLog.Write("CmdActivate {0}", connected);
                isCmdBusy = false;
                if (connected)
                {
                    ActivateViewer();
                }
            }
            );
        }

        /// <summary>
        /// Same flow as CmdActivate, but for a marker: it clears isCmdBusy and then calls
        /// PostMarker, which may park the marker.
        /// </summary>
        [Obsolete]
        public void CmdNewIssue(SMarkerApi sMarkerApi, Action<SMarker, int> convertToWorld = null)
        {
            tryCmdExec((bool connected) =>
            {
                SLog.Write("CmdNewIssue {0}", connected);
                isCmdBusy = false;
                if (connected)
                {
                    PostMarker(sMarkerApi, convertToWorld);
                }
            }
            );
        }

        /// <summary>
        /// If no viewer is usable, SendToIssueRequest caches the request, and it is sent once a
        /// viewer is linked and ready.
        /// </summary>
        public void CommandNewIssueExecuted(ToIssue_Request request)
        {
            tryCmdExec((bool connected) =>
            {
                SLog.Write("CommandNewIssueExecuted {0}", connected);
                isCmdBusy = false;
                if (connected)
                    SendToIssueRequest(request);
            }
            );
        }

        /// <summary>
        /// Same flow as CmdExport with rpcRequestExportClashes. The returned process id links the
        /// viewer through CheckActiveViewer.
        /// </summary>
        public void CmdClashes()
        {
            tryCmdExec((bool connected) =>
            {
                SLog.Write("CmdClashes {0}", connected);
                if (connected)
                {
                    Process cadProcess = Process.GetCurrentProcess();

                    var mArg = new MsgArg()
                    {
                        asUInt64 = new MsgArgUInt64() { val = (ulong)cadProcess.MainWindowHandle }
                    };
                    rpc.request(appShare,
                        "rpcRequestExportClashes",
                        MsgArg.SerializeToBytes(mArg),
                        (res, _data) =>
                        {
                            isCmdBusy = false;
                            if (_data != null)
                            {
                                MsgArg respArg = MsgArg.Deserialize(_data);
                                var remotePID = respArg.asInt.val;
                                CheckActiveViewer(remotePID);
                            }
                            SLog.Write("CmdClashes end");
                        });
                }
                else
                {
                    isCmdBusy = false;
                }
            }
            );
        }

        #endregion

        #region RPC answer AppCAD

        /// <summary>
        /// Allows one incoming request at a time. It is set by setRpcActive and cleared in each
        /// handler's answer wrapper, and it also makes tryCmdExec drop commands.
        /// </summary>
        protected bool isRpcActive = false;

        /// <summary>
        /// Test-and-set under lock(this). It returns false without changing anything when a request
        /// is already running.
        /// </summary>
        protected bool setRpcActive()
        {
            lock (this)
            {
                if (isRpcActive) return false;
                isRpcActive = true;
            }
            return true;
        }

        protected void clearRpcActive()
        {
            lock (this)
            {
                isRpcActive = false;
            }
        }

        /// <summary>
        /// Rejects with res -6 and message Busy when another request is running. Otherwise it runs
        /// the export on the application dispatcher and clears the flag in doAnswer just before
        /// replying, so the export handler has to call doAnswer for the flag to be released.
        /// </summary>
        public void rpcExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            if (!setRpcActive())
            {
                answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = -6, error_message = "Busy" }));
                return;
            }
            Action<byte[]> doAnswer = (byte[] b) =>
            {
                clearRpcActive();
                answer(b);
            };
            // BeginInvoke queues the work on the dispatcher thread and returns at once; the reply
            // is sent later from there.
            Evvirel.MarkersApp.Instance.dispatcher.BeginInvoke(
                DispatcherPriority.Normal,
                new Action(() =>
                {
                    Evvirel.MarkersApp.Instance?.OnExport(from, data, doAnswer, progress);
                }));

        }

        /// <summary>
        /// Handled exactly like rpcExport and through the same OnExport handler.
        /// </summary>
        public void rpcPartExport(AppCommon from, byte[] data, Action<byte[]> answer, ProgressAsyncInterface progress)
        {
            if (!setRpcActive())
            {
                answer(ExportArgs.SerializeToBytes(new ExportArgs() { res = -6, error_message = "Busy" }));
                return;
            }
            Action<byte[]> doAnswer = (byte[] b) =>
            {
                clearRpcActive();
                answer(b);
            };
            Evvirel.MarkersApp.Instance.dispatcher.BeginInvoke(
                DispatcherPriority.Normal,
                new Action(() =>
                {
                    Evvirel.MarkersApp.Instance?.OnExport(from, data, doAnswer, progress);
                }));

        }

        /// <summary>
        /// Decodes an optional project list from the message strings and runs CmdNight on the
        /// dispatcher through the master client. Without data or strings, CmdNight gets null.
        /// </summary>
        public void rpcActionNightOptions(AppCommon from, byte[] data)
        {
            Evvirel.MarkersApp.Instance.dispatcher.BeginInvoke(
                DispatcherPriority.Normal,
                new Action(() =>
                {
                    if (Evvirel.MarkersApp.Instance == null) return;
                    List<string> projectRef = null;
                    if (data != null)
                    {
                        MsgArg msgArg = MsgArg.Deserialize(data);
                        if (msgArg.asStrings?.list != null)
                            projectRef = msgArg.asStrings.list;
                    }
                    (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdNight(projectRef);
                }
                ));
        }

        /// <summary>
        /// Working set in whole mebibytes, truncated. For example, 1,610,612,736 bytes divided by
        /// 1024 twice gives 1536.
        /// </summary>
        public void rpcRequestProcessMemory(AppCommon from, byte[] data, Action<byte[]> answer)
        {

            answer(MsgArgInt.SerializeToBytes(new MsgArgInt()
            {
                val = (int)(Process.GetCurrentProcess().WorkingSet64 / 1024 / 1024)
            }));
        }

        /// <summary>
        /// Unlike the export handlers, a busy state answers null instead of an error record.
        /// </summary>
        public void rpcRequestGetViews(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (!setRpcActive())
            {
                answer(null);
            }
            else
            {
                Action<byte[]> doAnswer = (byte[] b) =>
                {
                    clearRpcActive();
                    answer(b);
                };

                Evvirel.MarkersApp.Instance.dispatcher.BeginInvoke(
                    DispatcherPriority.Normal,
                    new Action(() =>
                    {
                        if (Evvirel.MarkersApp.Instance == null) return;
                        Evvirel.MarkersApp.Instance.OnGetViews(from, data, doAnswer);
                    }));
            }
        }

        /// <summary>
        /// Same guard and dispatcher pattern as rpcRequestGetViews, using the merge-data handler.
        /// </summary>
        public void rpcRequestGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (!setRpcActive())
            {
                answer(null);
            }
            else
            {
                Action<byte[]> doAnswer = (byte[] b) =>
                {
                    clearRpcActive();
                    answer(b);
                };

                Evvirel.MarkersApp.Instance.dispatcher.BeginInvoke(
                    DispatcherPriority.Normal,
                    new Action(() =>
                    {
                        if (Evvirel.MarkersApp.Instance == null) return;
                        Evvirel.MarkersApp.Instance.OnGetMergeData(from, data, doAnswer);
                    }));
            }
        }
        /// <summary>
        /// Same guard and dispatcher pattern, using the sheets handler.
        /// </summary>
        public void rpcRequestSheets(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (!setRpcActive())
            {
                answer(null);
            }
            else
            {
                Action<byte[]> doAnswer = (byte[] b) =>
                {
                    clearRpcActive();
                    answer(b);
                };

                Evvirel.MarkersApp.Instance.dispatcher.BeginInvoke(
                    DispatcherPriority.Normal,
                    new Action(() =>
                   {
                       if (Evvirel.MarkersApp.Instance == null) return;
                       Evvirel.MarkersApp.Instance.OnSheets(from, data, doAnswer);
                   }));
            }
        }

        /// <summary>
        /// The payload is decoded on the calling thread before dispatching. disassemble's result is
        /// serialized as the reply, or null is sent when it returns none.
        /// </summary>
        public void rpcRequestMarker(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (!setRpcActive())
            {
                answer(null);
            }
            else
            {
                Action<byte[]> doAnswer = (byte[] b) =>
                {
                    clearRpcActive();
                    answer(b);
                };
                var In = SMarkerApi.Deserialize(data);
                Evvirel.MarkersApp.Instance.dispatcher.BeginInvoke(
                    DispatcherPriority.Normal,
                    new Action(() =>
                    {
                        if (Evvirel.MarkersApp.Instance == null) return;
                        Evvirel.MarkersApp.Instance.disassemble(In, (SMarkerApi result) =>
                        {
                            if (result != null)
                                doAnswer(SMarkerApi.SerializeToBytes(result));
                            else
                                doAnswer(null);
                        });
                    }));
            }
        }

        #endregion
        #region Switchback

        /// <summary>
        /// Runs at once on the calling thread, without the isRpcActive guard. It answers null when
        /// the app cannot provide transforms.
        /// </summary>
        public void RpcRequest_TransformProvider_GetTransformForPositioning(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            if (Evvirel.MarkersApp.Instance is ITransformProviderSupporter supporter)
            {
                var request = GetTransform_Request.Deserialize(data);
                var response = supporter.GetTransformForPositioning(request);
                answer(GetTransform_Response.SerializeToBytes(response));
            }
            else
            {
                answer(null);
            }
        }

        /// <summary>
        /// First cancels any switchback still running in a cancellable app. The response is
        /// computed on the dispatcher, and then clearRpcActive runs and the reply is sent.
        /// </summary>
        public void RpcRequest_Switchback_From3d(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ISwitchbackSupporter supporter = Evvirel.MarkersApp.Instance as ISwitchbackSupporter;
            (Evvirel.MarkersApp.Instance as ISwitchbackCancellable)?.Cancel();
            // Short-circuiting means setRpcActive is called only for an app that is not
            // cancellable. A cancellable supporter is accepted even while another request runs;
            // otherwise the request is refused with null when setRpcActive fails.
            if (supporter == null || !((Evvirel.MarkersApp.Instance as ISwitchbackCancellable) != null ||
                setRpcActive()))
            {
                answer(null);
            }
            else
            {
                var request = From3d_Request.Deserialize(data);
                Evvirel.MarkersApp.Instance?.dispatcher?.BeginInvoke(
                    DispatcherPriority.Normal,
                    new Action(() =>
                        {
                            var response = supporter.From3d(request);
                            clearRpcActive();
                            answer(PlainResponse.SerializeToBytes(response));
                        })
                    );
            }
        }

        /// <summary>
        /// Same flow as From3d. The payload is decoded as From3d_Request here too.
        /// </summary>
        public void RpcRequest_Switchback_FromIssue(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ISwitchbackSupporter supporter = Evvirel.MarkersApp.Instance as ISwitchbackSupporter;
            (Evvirel.MarkersApp.Instance as ISwitchbackCancellable)?.Cancel();
            if (supporter == null || !((Evvirel.MarkersApp.Instance as ISwitchbackCancellable) != null ||
                setRpcActive()))
            {
                answer(null);
            }
            else
            {
                var request = From3d_Request.Deserialize(data);
                Evvirel.MarkersApp.Instance?.dispatcher?.BeginInvoke(
                    DispatcherPriority.Normal,
                    new Action(() =>
                        {
                            var response = supporter.FromIssue(request);
                            clearRpcActive();
                            answer(PlainResponse.SerializeToBytes(response));
                        })
                    );
            }
        }

        /// <summary>
        /// Same flow as From3d, with a clash request passed to FromClash.
        /// </summary>
        public void RpcRequest_Switchback_FromClash(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ISwitchbackSupporter supporter = Evvirel.MarkersApp.Instance as ISwitchbackSupporter;
            (Evvirel.MarkersApp.Instance as ISwitchbackCancellable)?.Cancel();
            if (supporter == null || !((Evvirel.MarkersApp.Instance as ISwitchbackCancellable) != null ||
                setRpcActive()))
            {
                answer(null);
            }
            else
            {
                var request = FromClash_Request.Deserialize(data);
                Evvirel.MarkersApp.Instance?.dispatcher?.BeginInvoke(
                    DispatcherPriority.Normal,
                    new Action(() =>
                        {
                            var response = supporter.FromClash(request);
                            clearRpcActive();
                            answer(PlainResponse.SerializeToBytes(response));
                        })
                    );
            }
        }

        /// <summary>
        /// Same flow as From3d, with a 2D request passed to From2d.
        /// </summary>
        public void RpcRequest_Switchback_From2d(AppCommon from, byte[] data, Action<byte[]> answer)
        {
            ISwitchbackSupporter supporter = Evvirel.MarkersApp.Instance as ISwitchbackSupporter;
            (Evvirel.MarkersApp.Instance as ISwitchbackCancellable)?.Cancel();
            if (supporter == null || !((Evvirel.MarkersApp.Instance as ISwitchbackCancellable) != null ||
                setRpcActive()))
            {
                answer(null);
            }
            else
            {
                var request = From2d_Request.Deserialize(data);
                Evvirel.MarkersApp.Instance?.dispatcher?.BeginInvoke(
                    DispatcherPriority.Normal,
                    new Action(() =>
                        {
                            var response = supporter.From2d(request);
                            clearRpcActive();
                            answer(PlainResponse.SerializeToBytes(response));
                        })
                    );
            }
        }

        #endregion

        #region registry functions

        /// <summary>
        /// Returns the name of the first subkey whose location value equals app_path, ignoring
        /// case. It returns empty when rKey is null or nothing matches, and each subkey is disposed
        /// after it is checked.
        /// </summary>
        static string getClientRegistryName(Microsoft.Win32.RegistryKey rKey, string app_path)
        {
            if (rKey != null)
            {
                foreach (var rSubKeyName in rKey.GetSubKeyNames())
                {
                    using var rSubKey = rKey.OpenSubKey(rSubKeyName);
                    if (rSubKey != null)
                    {
                        string s = rSubKey.GetValue(regValueLocation) as string;
                        if (string.Equals(s, app_path, StringComparison.InvariantCultureIgnoreCase))
                            return rSubKeyName;
                    }
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// Lookup only: with a null subkey nothing is ever written.
        /// </summary>
        public static string GetClientRegistryName()
        {
            return GetCheckClientRegistryName(null);
        }
        /// <summary>
        /// Searches the current-user key first, then the local-machine one. If neither lists this
        /// executable and subkey is given, the executable is registered under subkey in the
        /// current-user key and subkey is returned. Errors are logged and give an empty result.
        /// </summary>
        public static string GetCheckClientRegistryName(string subkey)
        {
            string app_path = System.Windows.Forms.Application.ExecutablePath;
            string rootKeyName = @"SOFTWARE\Daltalia LLC\Evvirel5\CADs";

            try
            {
                var rKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(rootKeyName);
                var id = getClientRegistryName(rKey, app_path);
                if (string.IsNullOrEmpty(id))
                {
                    rKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(rootKeyName);
                    id = getClientRegistryName(rKey, app_path);
                }
                if (string.IsNullOrEmpty(id))
                {
                    SLog.Write("GetClientRegistryName: app_path '" + app_path + "' not found");

                    if (!string.IsNullOrEmpty(subkey))
                    {
                        if (TryWriteClientRegistryName(subkey, app_path))
                            return subkey;

                        SLog.Write("ACTHUNG! cad_id is empty!!! Scheduler will not work! (No registry record found?)");
                    }
                }
                
                return id;
            }
            catch (Exception e)
            {
                SLog.Write("GetClientRegistryName error: {0}", e.ToString());
            }
            return string.Empty;
        }

        /// <summary>
        /// Opens the current-user root key for writing, or creates it, then creates or opens subkey
        /// and stores the executable path as its location value. It returns true only when that
        /// value was written.
        /// </summary>
        static bool TryWriteClientRegistryName(string subkey, string app_path)
        {
            if (string.IsNullOrEmpty(subkey))
            {
                SLog.Write("TryWriteClientRegistryName subkey is null");
                return false;
            }

            string rootKeyName = @"SOFTWARE\Daltalia LLC\Evvirel5\CADs";
            try
            {
                using var rKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(rootKeyName, true) ?? Microsoft.Win32.Registry.CurrentUser.CreateSubKey(rootKeyName);
                using var rSubKey = rKey.CreateSubKey(subkey);
                if (rSubKey != null)
                {
                    rSubKey.SetValue(regValueLocation, app_path);
                    SLog.Write($"Successfully adding subKey '{subkey}', location : {app_path}");
                    return true;
                }
                else
                    SLog.Write("Failed creating subKey '{0}'", subkey);
            }
            catch (Exception e)
            {
                SLog.Write("GetClientRegistryName error: {0}", e.ToString());
            }

            return false;

        }

        #endregion

        /// <summary>
        /// Log file collection is left to the shared helper.
        /// </summary>
        public override void RequestLogFiles(Action<List<string>> answer)
        {
            Utils.LogHelper.RequestLogFiles(answer);
        }
    }
}
