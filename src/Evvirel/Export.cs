/*
 * Exports the active MicroStation model and its displayed reference attachments into a project,
 * with one scene part per distinct file-and-model. DoExport drives the run: the constructor and
 * Init open the project and create the root scene, Start counts elements for the progress bar, and
 * then walks the attachment tree through ExportHierarchy. Close commits the project, or cleans it
 * up when the export was cancelled or failed. Static fields hold the state for one export at a
 * time: the scene map, the stack of open scenes and CurrentScenePart. An attachment or point cloud
 * that is already exported becomes a scene part that references the existing scene rather than a
 * second copy.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using Bentley.DgnPlatformNET.Elements;
using DorviLin;

namespace Evvirel
{
    internal class Export
    {
        /// <summary>
        /// Set by the constructor; Init, ExportHierarchy and Close read the export parameters from
        /// it.
        /// </summary>
        static vim.ExportArgs exportArgs = null;

        vimexp.Project project = null;
        Bentley.DgnPlatformNET.DgnModel m_model = null;

        /// <summary>
        /// Every BentleyScene created in this export, keyed by document id; Close closes each one.
        /// Dictionary.Add throws on a repeated id, so callers check ContainsKey before pushing.
        /// </summary>
        static Dictionary<string, BentleyScene> m_scenes = null;
        /// <summary>
        /// Scene keys already counted by GetElementsCountInProject; a top-level call with a count
        /// of zero resets it.
        /// </summary>
        static List<string> m_logic_scenes_names = null;

        /// <summary>
        /// Chain of scenes that are open from the root down to the one being filled. The top entry
        /// is always CurrentScenePart, and PopScene returns the new top.
        /// </summary>
        static Stack<BentleyScene> m_scenePartsStack;
        static BentleyScene CurrentScenePart { get; set; }

        BentleyEntityExport nodesEntities;

        /// <summary>
        /// Path names that run parallel to the scene stack and are passed to GetLeafModelMergeData.
        /// Each scene push adds one name, and PopScene removes one.
        /// </summary>
        Stack<string> _currentItemPath = new Stack<string>();

        /// <summary>
        /// Native check on a point cloud element's native reference; isPointCloudExist treats a
        /// return of 0 as "file exists".
        /// </summary>
        [DllImport("EvvirelTools5.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int iSPointCloudFileExist(IntPtr elementRef);


        /// <summary>
        /// Also publishes this object through the static instance field.
        /// </summary>
        private Export(vim.ExportArgs export_args)
        {
            exportArgs = export_args;
            m_model = Bentley.MstnPlatformNET.Session.Instance.GetActiveDgnModel();
            instance = this;
        }


        
        /// <summary>
        /// Must run before Start or Close, because it creates the project, the scene collections
        /// and the root scene that both depend on.
        /// </summary>
        private void Init(bool isExport3dScene)
        {
            _currentItemPath = new Stack<string>();

            m_scenes = new Dictionary<string, BentleyScene>();
            m_scenePartsStack = new Stack<BentleyScene>();
            CurrentScenePart = null;

            

            SceneDesc _desc = new SceneDesc(m_model);

            var cad_model_file_path = m_model.GetDgnFile().GetFileName();
            var cad_model_name = GetSceneName(m_model, null);
            var export_context = new vimexp.Project.ExportContext 
            {
                AuthoringToolName = ($"Bentley Microstation version: {Bentley.MstnPlatformNET.InteropServices.Utilities.ComApp.Version}"),
                CadModelFilePath = cad_model_file_path,
                CadModelName = cad_model_name,
                ExportArgs = exportArgs,
                SceneDesc = _desc.data,              
                SiteLocation = Utils.GetSiteLocation()
            };

            exportSettings = Utils.ExportSettings.Create();


            // The storage callback assigns nodesEntities. The attribute lambdas passed to
            // CreateScenePart later rely on that assignment.
            project = vimexp.Project.OpenProject(export_context, 
                                                (vimexp.EntityStorage storage) => nodesEntities = BentleyEntityExport.Create(storage), 
                                                new MicroStationLinkMergerFactory());
            
            
            var doc_id = GetDocId(m_model);
            _currentItemPath.Push(MicroStationLinkMerger.GetNameForPath(new DGNPair(m_model, null, null)));

            vim.Transform_d trans = vim.Transform_d.CreateIdentity();

            Bentley.GeometryNET.DPoint3d origin = m_model.GetModelInfo().GlobalOrigin;

            double scale = _desc.m_scale;
            // Converts model units to export units. For example, an origin X of 1000 with
            // UorPerSub 10 and scale 1 gives main_model_scale 10 and Orig.X = -100.
            double main_model_scale = m_model.GetDgnModel().GetModelInfo().UorPerSub * scale;


            trans.Orig = new vim.Vector3d(-origin.X / main_model_scale, -origin.Y / main_model_scale, -origin.Z / main_model_scale);

            var mergeData = MicroStationLinkMerger.GetLeafModelMergeData(new DGNPair(m_model, null, null), _currentItemPath, false);
            // CurrentScenePart was reset to null above, so the root scene gets no parent node.
            var scene = project.CreateScenePart(doc_id, cad_model_name, CurrentScenePart?.Node, trans, cad_model_name, mergeData, 
                                                ( (storage, nodeId) => nodesEntities.ExportEntityAttributes(nodeId, m_model, null) ), 
                                                false, null, false, null);


            CurrentScenePart = new BentleyScene(scene, cad_model_name, doc_id, pb, m_model);
            // The root scene stays on the stack, and its path name stays pushed, until Close calls
            // PopScene.
            PushScene(CurrentScenePart, doc_id);
        }

        public BentleyScene GetCurrentScene()
        {
            return CurrentScenePart;
        }


        /// <summary>
        /// Pushes CurrentScenePart rather than the scene argument, so callers assign
        /// CurrentScenePart first.
        /// </summary>
        public void PushScene(BentleyScene scene, string docId)
        {
            m_scenePartsStack.Push(CurrentScenePart);
            m_scenes.Add(docId, CurrentScenePart);
        }

        /// <summary>
        /// Ends the scene on top of the stack: it drops one path name, finishes and closes the
        /// scene, pops it, and calls DoneEntity. The caller gets the parent scene to make current,
        /// or null once the root has been popped.
        /// </summary>
        public BentleyScene PopScene()
        {
            if (_currentItemPath.Count > 0)
                _currentItemPath.Pop();

            if (CurrentScenePart != null)
            {
                CurrentScenePart.Done();
                CurrentScenePart.Close(false);

                m_scenePartsStack.Pop();
            }

            project.nodesEntities.DoneEntity();

            return m_scenePartsStack.Count == 0 ? null : m_scenePartsStack.Peek();
        }

        public static string GetSceneName(Bentley.DgnPlatformNET.DgnModel model, Bentley.DgnPlatformNET.DgnAttachment attach)
        {
            var full_path = model.GetDgnFile().GetFileName();

            // Splitting on invalid path characters and joining the pieces removes those characters
            // before Path.GetFileName runs.
            full_path = string.Concat(full_path.Split(Path.GetInvalidPathChars()));

            string file_name = Path.GetFileName(full_path);
            string des = (attach != null && !string.IsNullOrWhiteSpace(attach.LogicalName))
                        ? attach.LogicalName + ", "
                        : null;


            // For example, an attachment with logical name "Site" on file plan.dgn gives "Site,
            // plan.dgn". With no attachment, or a blank logical name, the result is just
            // "plan.dgn".
            return des is null ? file_name : $"{des}{file_name}";
        }

        public static bool isPointCloudExist(PointCloudQuery pq)
        {
            // Any nonzero native result counts as missing.
            if (iSPointCloudFileExist(((Element)pq).GetNativeElementRef()) == 0)
                return true; //1 - false, 0 - true
            else
                return false;
        }

        public static string GetPointCloudSceneName(Bentley.DgnPlatformNET.DgnModel model, PointCloudQuery pq)
        {
            // Falls back to the model's file name when the element has no description. Otherwise
            // it uses the file-name part of the description.
            return string.IsNullOrEmpty(((Element)pq).Description)
                     ? $"PointCloudsForModel {Path.GetFileName(model.GetDgnFile().GetFileName())}"
                     : $"PointCloudsForModel {Path.GetFileName(((Element)pq).Description)}";
        }

        private string GetDocId(Bentley.DgnPlatformNET.DgnModel model)
        {
            var full_path = model.GetDgnFile().GetFileName();
            // Joins the cleaned file name without its extension to the model id, so the same model
            // of the same file always hashes to the same id. This lets repeated attachments be
            // found in m_scenes.
            var docIdStr = Path.GetFileNameWithoutExtension(Utils.RemoveIllegalCharacters(full_path)) + model.GetModelId();

            return vim.Hash.Long(docIdStr).ToString();
        }

        private static ProgressBar pb;

        public static void DoExport(vim.ExportArgs export_args, ProgressBar _exportProgress)
        {
            // Kept static so that Close and the export steps can reach the progress bar. It is set
            // to null after a cancel has been reported.
            pb = _exportProgress;

            bool isCanceled = false;
            using (vib.Utils.LogStopwatch sw = new vib.Utils.LogStopwatch("DoExport", null, false, false))
            {
                
                Export ex = new Export(export_args);


                try
                {
                    ex.Init(export_args.export_params.model3d);
                    VSHEETS planes = new VSHEETS(ex.project);

                    ViewPoints.ExportViewPoints(export_args.export_params, planes, 0);

                    ex.Start();

                    // The cancel flag is read only here, after the hierarchy walk.
                    isCanceled = pb.isCanceled;

                    if (isCanceled)
                    {
                        pb.End(new amazon.lib.ResultInfo(amazon.lib.Result.Canceled, null, null), null);
                        // Clearing pb stops the steps after this one from calling the progress bar
                        // that has already ended.
                        pb = null;
                    }
                    else
                        Utils.CreateThumbnail(ex.project);

                    // Sheets are exported only when requested and not cancelled, after the
                    // thumbnail has been created.
                    if (export_args.export_params.sheets && !isCanceled)
                    {
                        BentleySheets sheets = new BentleySheets(pb);
                        sheets.ExportSheets(planes, export_args.export_params);
                    }

                    ex.project.planesExp = planes;
                }
                catch (Exception e)
                {
                    amazon.lib.Log.Write("Exception occured during the export: {0}", e.ToString());
                    // The partial project is cleaned up and the error is the export's result.
                    isCanceled = true;
                    pb?.End(new amazon.lib.ResultInfo(amazon.lib.Result.Error, e.Message, null), null);
                }
                finally
                {
                    Previews_WaitUntilFinished(pb);
                    // Close receives the cancel flag read right after Start (or set by an
                    // exception), so a cancel made later during thumbnails or sheets does not turn
                    // the commit into a cleanup.
                    ex.Close(isCanceled);
                }
            }
        }


        /// <summary>
        /// Asks the CAD master client to signal when previews are done, then polls every second. It
        /// returns only after the callback has set finished. Each poll steps the bar by zero so
        /// that only the waiting message updates.
        /// </summary>
        public static void Previews_WaitUntilFinished(ProgressBar pb)
        {
            bool finished = false;

            Thread.Sleep(500);

            Action _action = new Action(() =>
                                            {
                                                finished = true;
                                            });

            (ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdWaitPreview(_action);
            
                                        
            
            
            while (!finished)
            {
                Thread.Sleep(1000);

                pb?.Step(0.0f, LocResources.Resources.WaitingForThumbnails);
            }
        }


        /// <summary>
        /// Walks the attachment tree recursively and adds each model's graphic element count plus
        /// one for the model itself. For example, a root with 100 elements and one displayed
        /// attachment with 50 gives 101, then 152. Keys that were already seen are skipped, which
        /// stops both double counting and endless recursion through cyclic attachments.
        /// </summary>
        public uint GetElementsCountInProject(uint element_count, Bentley.DgnPlatformNET.DgnModel model, string logic_name)
        {
            if(element_count == 0)
                m_logic_scenes_names = new List<string>();

            try
            {
                // Without a logical name the model's hash code is the key. Otherwise the key is
                // the model name joined with the logical name.
                string sceneName = string.IsNullOrEmpty(logic_name) ? model.GetHashCode().ToString() : model.ModelName + logic_name;

                if (m_logic_scenes_names.Contains(sceneName))
                    return element_count;

                // Attachments must be loaded before GetDgnAttachments can return them.
                model.ReadAndLoadDgnAttachments(new Bentley.DgnPlatformNET.DgnAttachmentLoadOptions(true, true, true));


                m_logic_scenes_names.Add(sceneName);

                element_count += model.GetElementCount(Bentley.DgnPlatformNET.DgnModelSections.GraphicElements);
                element_count++;

                var coll = model.GetDgnAttachments();

                foreach (var attach in coll)
                {

                    if (attach.GetDgnModel() != null && attach.IsDisplayed)
                    {
                        element_count =  GetElementsCountInProject(element_count, attach.GetDgnModel(), attach.LogicalName);
                    }
                }

            }
            catch (Exception e)
            {
                // On an exception the count gathered so far is returned, so the progress maximum
                // may be low.
                SLog.Write("On GetElementsCountInProject exception occurred: {0}", e.ToString());
            }

            return element_count;

        }



        void Start()
        {
            pb.SetInfo("Counting elements in the model");

            
            uint element_count = GetElementsCountInProject(0, m_model, null);

            // The unsigned total is cast to int for the progress maximum.
            pb.Maximum = (int)element_count;

            m_logic_scenes_names = new List<string>();

            ExportHierarchy(m_model, pb);
        }


        public static BentleyScene GetScene()
        {

           
            return CurrentScenePart; 
        }

        /// <summary>
        /// An element with a valid level matches only its own level. A cell header with an invalid
        /// level matches through the level of its last child. Every other element returns false.
        /// </summary>
        private bool CheckElement(Bentley.DgnPlatformNET.Elements.Element e, Bentley.DgnPlatformNET.LevelHandle levelhandle)
        {
            if(e.LevelId != Bentley.DgnPlatformNET.LevelId.Invalid)
                return (e.LevelId == levelhandle.LevelId);

            if (e is Bentley.DgnPlatformNET.Elements.CellHeaderElement)
            {
                if (e.GetChildren().Any() && e.GetChildren().Last().LevelId == levelhandle.LevelId)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Exports only non-null 3D models. For each level in turn, it exports the elements on that
        /// level into CurrentScenePart, then the elements that have no level. After that it
        /// recurses into each displayed attachment as a child scene.
        /// </summary>
        void ExportHierarchy(Bentley.DgnPlatformNET.DgnModel model, ProgressBar pb)
        {
            if (model != null && model.Is3d)
            {
                model.ReadAndLoadDgnAttachments(new Bentley.DgnPlatformNET.DgnAttachmentLoadOptions(true, true, true));

                Bentley.DgnPlatformNET.DgnModelSections ret = model.IsFilled(Bentley.DgnPlatformNET.DgnModelSections.All);

                // Tests bits 2 and 4 of the filled-sections flags; any other combination skips
                // this model's elements but still visits its attachments.
                if (((int)ret & 6) != 0)
                {
                    if(exportArgs.export_params.point_cloud && exportArgs.export_params.model3d)
                        ExportModelAsPointCloud(model);

                    if (exportArgs.export_params.model3d)
                    {

                        var level_cache = model.GetLevelCache();

                        foreach (var level in level_cache.GetHandles())
                        {


                            // GetGraphicElements is enumerated again for every level handle.
                            IEnumerable<Bentley.DgnPlatformNET.Elements.Element> elements = model.GetGraphicElements().Where(e => CheckElement(e, level)); 

                            // A true result ends this model's export at once, so its no-level
                            // elements and its attachments are not visited.
                            if (CurrentScenePart.ExportElementsCollection(elements, level))
                                return;
                        }


                        // Cell headers are excluded here because CheckElement has already handled
                        // them through their last child's level.
                        IEnumerable<Bentley.DgnPlatformNET.Elements.Element> noLevelElements = model.GetGraphicElements().Where(e => e.LevelId == Bentley.DgnPlatformNET.LevelId.Invalid  && !(e is Bentley.DgnPlatformNET.Elements.CellHeaderElement));
                        CurrentScenePart.ExportElementsCollection(noLevelElements);
                    }

                }

                var coll = model.GetDgnAttachments();
                // Always 1 here; it is passed to the transform conversion for every attachment.
                double uor_parent = 1;

                foreach (Bentley.DgnPlatformNET.DgnAttachment attach in coll)
                {
                    // Checked before each attachment, so a cancel stops the walk between
                    // attachments.
                    if (pb.isCanceled)
                        return;

                    // A true result means a new scene was pushed and made current. PopScene must
                    // follow the recursion so that the parent becomes current again.
                    if (AddAttachmentAsScene(attach, uor_parent))
                    {
                        ExportHierarchy(attach.GetDgnModel(), pb);
                        CurrentScenePart = PopScene();
                    }
                }
            }


        }

        /// <summary>
        /// Gives each point cloud element whose file exists its own child scene, identified by a
        /// hash of the point cloud scene name.
        /// </summary>
        private void ExportModelAsPointCloud(Bentley.DgnPlatformNET.DgnModel model)
        {
            var pointCloudElements = model.GetGraphicElements().Where(e => e is PointCloudElement);

            foreach (var elem in pointCloudElements)
            {
                var pq = Bentley.DgnPlatformNET.Elements.PointCloudQuery.GetAsPointCloudQuery(elem);

                vim.CadModelMergeData mergeData = null;
                var pair = new DGNPair(model, null, pq);

                if (pq != null && isPointCloudExist(pq))
                {

                    var pointModelName = GetPointCloudSceneName(pq.DgnModel, pq);
                    var pointDocId = vim.Hash.Long(pointModelName).ToString();

                    vim.Transform_d transformPC = vim.Transform_d.CreateIdentity();

                    if (m_scenes.ContainsKey(pointDocId))
                    {
                        // If the id belongs to a scene that is still open on the stack, the whole
                        // method returns, and any later point clouds in this model are not
                        // visited.
                        foreach (BentleyScene ss in m_scenePartsStack)
                        {
                            if (ss.m_docId == pointDocId)
                                return;
                        }

                        // The name is pushed only to build the merge data and is popped right
                        // away, because no BentleyScene is pushed for a reference scene part.
                        _currentItemPath.Push(MicroStationLinkMerger.GetNameForPath(pair));
                        mergeData = MicroStationLinkMerger.GetLeafModelMergeData(pair, _currentItemPath, false);
                        _currentItemPath.Pop();

                        project.CreateScenePart(pointDocId, pointModelName, CurrentScenePart?.Node, 
                                                             transformPC, pointModelName, mergeData, 
                                                            ((storage, nodeId) => nodesEntities.ExportEntityAttributesPQ(nodeId, pq.DgnModel, pq)), 
                                                            false, null, false, null);

                        // No BentleyScene wraps this part, so DoneEntity is called here rather
                        // than through PopScene.
                        project.nodesEntities.DoneEntity();

                        continue;
                    }

                    _currentItemPath.Push(MicroStationLinkMerger.GetNameForPath(pair));

                    mergeData = MicroStationLinkMerger.GetLeafModelMergeData(pair, _currentItemPath, false);

                    var scene = project.CreateScenePart(pointDocId, pointModelName, CurrentScenePart?.Node, transformPC, 
                                                        pointModelName, mergeData, ((storage, nodeId) => nodesEntities.ExportEntityAttributesPQ(nodeId, pq.DgnModel, pq)), 
                                                        false, null, false, null);

                    CurrentScenePart = new BentleyScene(scene, pointModelName, pointDocId, pb, pq.DgnModel);
                    PushScene(CurrentScenePart, pointDocId);

                    SLog.Write("Getting attach file attached file: {0}", pointModelName);
                  
                    if (exportArgs.export_params.model3d)
                        CurrentScenePart.ExportPointCloudElement(pq);

                    // PopScene also removes the path name pushed at the start of this branch.
                    CurrentScenePart = PopScene();
                }
            }
        }

        /// <summary>
        /// Returns true only when a new BentleyScene has been pushed as current. A hidden
        /// attachment, an attachment without a model, an already exported model or an exception all
        /// return false.
        /// </summary>
        private bool AddAttachmentAsScene(Bentley.DgnPlatformNET.DgnAttachment attach, double uor_parent)
        {
            try
            {
                Bentley.DgnPlatformNET.DgnModel att_model = attach.GetDgnModel();

                if (att_model is null || !attach.IsDisplayed)
                    return false;

                vim.CadModelMergeData mergeData = null;
                // Sections are filled so that ExportHierarchy's IsFilled check and element
                // enumeration see the attachment's contents.
                att_model.FillSections(Bentley.DgnPlatformNET.DgnModelSections.All);

                string sceneName = GetSceneName(att_model, attach);

                string docid_str = GetDocId(att_model);

                // The transform maps the attachment into its parent's coordinates, and scene parts
                // are created under the parent's node.
                attach.GetTransformToParent(out Bentley.GeometryNET.DTransform3d trans, false);

                vim.Transform_d _trans = Utils.BentleyTransformToVIM_Transform(trans, att_model, uor_parent);


                var pair = new DGNPair(att_model, attach, null);

                if (m_scenes.ContainsKey(docid_str))
                {
                    // A model that is still open on the stack is one of this attachment's own
                    // ancestors. Returning false here stops the recursion from looping through the
                    // cycle.
                    foreach (BentleyScene ss in m_scenePartsStack)
                    {
                        if (ss.m_docId == docid_str)
                            return false;
                    }

                    _currentItemPath.Push(MicroStationLinkMerger.GetNameForPath(pair));
                    mergeData = MicroStationLinkMerger.GetLeafModelMergeData(pair, _currentItemPath, false);
                    _currentItemPath.Pop();

                    // A model that was exported elsewhere gets a placed scene part with this
                    // attachment's transform and merge data, but its elements are not exported
                    // again.
                    project.CreateScenePart(docid_str, sceneName, CurrentScenePart?.Node,
                                                         _trans, sceneName, mergeData,
                                                        ((storage, nodeId) => nodesEntities.ExportEntityAttributes(nodeId, att_model, attach)),
                                                        false, null, false, null);

                    project.nodesEntities.DoneEntity();

                    return false;
                }

                _currentItemPath.Push(MicroStationLinkMerger.GetNameForPath(pair));

                mergeData = MicroStationLinkMerger.GetLeafModelMergeData(pair, _currentItemPath, false);

                var scene = project.CreateScenePart(docid_str, sceneName, CurrentScenePart?.Node, _trans, sceneName, mergeData, ((storage, nodeId) => nodesEntities.ExportEntityAttributes(nodeId, att_model, attach)), 
                                                    false, null, false, null);
                                
                CurrentScenePart = new BentleyScene(scene, sceneName, docid_str, pb, att_model);
                PushScene(CurrentScenePart, docid_str);
                SLog.Write("Getting attach file attached file: {0}", sceneName);


                return true;
            }
            catch (Exception ee)
            {
                SLog.Write("On AddAttachmentAsScene exception occurred: {0}", ee.ToString());
                return false;
            }
        }

        /// <summary>
        /// The first PopScene closes the root scene and removes the root path name pushed in Init.
        /// Each scene in m_scenes is then closed with the cancel flag, and the project is closed
        /// last. The first error found becomes the result.
        /// </summary>
        public amazon.lib.ResultInfo Close(bool cancel)
        {
            
            PopScene();
                                   
            using (vib.Utils.LogStopwatch sw = new vib.Utils.LogStopwatch(cancel ? "Project.Cleanup" : "Project.Close", null, true, true))
            {
                amazon.lib.ResultInfo result = new amazon.lib.ResultInfo(amazon.lib.Result.Ok, null, null);

                try
                {

                    foreach (var item in m_scenes)
                    {
                        item.Value.Close(cancel);
                    }
                }
                catch (Exception e)
                {
                    result = new amazon.lib.ResultInfo(amazon.lib.Result.Error, e.Message, null);
                }

                if (pb != null)
                {
                    // Commit progress is passed to the bar only for the duration of project.Close.
                    // It is removed again afterwards so the handler does not stay attached to the
                    // project.
                    project.OnProgress += new Action<float, string>(pb.updateCommitSceneMsg);
                    pb.SetInfo(LocResources.Resources.CommittingScenes);
                }

                var resultClose = project.Close(cancel, exportArgs.export_params.model3d);
            
                // An error from closing the scenes takes priority over the project's own close
                // result.
                if (result.IsOk && !resultClose.IsOk)
                    result = resultClose;
                
                if (pb != null)
                    project.OnProgress -= new Action<float, string>(pb.updateCommitSceneMsg);
                
                return result;
            }
        }

        /// <summary>
        /// Set by the constructor to the export that was created most recently.
        /// </summary>
        public static Export instance;
        /// <summary>
        /// Created in Init.
        /// </summary>
        internal static Utils.ExportSettings exportSettings;
    }

    /// <summary>
    /// Implements MicroStation's locate command events with empty handlers. The only handler that
    /// does anything is LocateFilter, which accepts every element it is offered.
    /// </summary>
    internal class FinderElement : Bentley.Interop.MicroStationDGN.ILocateCommandEvents
    {
        public void Accept(Bentley.Interop.MicroStationDGN.Element Element, ref Bentley.Interop.MicroStationDGN.Point3d Point, Bentley.Interop.MicroStationDGN.View View)
        {
        }

        public void Cleanup()
        {
        }

        public void Dynamics(ref Bentley.Interop.MicroStationDGN.Point3d Point, Bentley.Interop.MicroStationDGN.View View, Bentley.Interop.MicroStationDGN.MsdDrawingMode DrawMode)
        {
        }

        public void LocateFailed()
        {
        }

        public void LocateFilter(Bentley.Interop.MicroStationDGN.Element Element, ref Bentley.Interop.MicroStationDGN.Point3d Point, ref bool Accepted)
        {
            Accepted = true;
        }

        public void LocateReset()
        {
        }

        public void Start()
        {
        }
    }

}
