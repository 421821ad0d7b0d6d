/*
 * Builds issue requests from the current view and applies incoming issue markers back to the
 * session. TryCreateNewIssueRequest captures the window, resizes the image twice, packs the
 * current selection into a serialized intersection condition through CreateVisualOperations, and
 * then adds camera data for 3D views or sheet identity for sheet models. OpMarkerView goes the
 * other way: it sets the camera, passes up to six section planes to the native helper, and
 * reselects elements by ID, searching attachments recursively. OnIssue2DShow searches attachment
 * files depth first for a sheet that matches the request's name and ID, then opens that file and
 * activates the sheet.
 */
using Bentley.DgnPlatformNET;
using Bentley.MstnPlatformNET;
using Bentley.MstnPlatformNET.InteropServices;
using DorviLin;
using Evvirel.LIILS;
using Evvirel.LIILS.BENTLEY;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using vim;
using Switchback = vim.Switchback;
using SearchProto = vim.SearchProto;

namespace Evvirel
{
    class IssueTracker
    {
        public static ElementAgendaDisplayable agenda;

        #region ExternalFuncsDeclaration

        [DllImport("EvvirelTools5.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void CreateScreenShot(int view_num);

        /// <summary>
        /// planes holds count groups of four doubles, laid out as ApplySectionBoxFromMarker fills
        /// them; vinfo is the native pointer of the target view's information.
        /// </summary>
        [DllImport("EvvirelTools5.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void ApplyClipPlanes(double[] planes, int count, IntPtr vinfo);

        [DllImport("EvvirelTools5.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SelectElements(IntPtr element_ref, IntPtr path_ref, IntPtr model_ref);

        /// <summary>
        /// The returned number is used both with GetViewInformation and in the clip-volume key-ins.
        /// </summary>
        [DllImport("EvvirelTools5.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int GetActiveViewNumber();

        #endregion

        static void markerConvertToWorld(SMarker marker, int iProjectPositioning)
        {
        }

        static void markerConvertToLocal(SMarker marker, int iProjectPositioning)
        {
        }

        /// <summary>
        /// On any exception it logs and returns false. result may already hold a partly filled
        /// request if the failure came after it was built, so callers must go by the return value.
        /// Snapshot stays null when the large image could not be produced.
        /// </summary>
        public static bool TryCreateNewIssueRequest(SwitchbackLink switchbackLink, out Switchback.ToIssue_Request result)
        {
            result = null;
            SMarker.Snapshot snapshot = null;

            DgnModel mref = Session.Instance.GetActiveDgnModel();

            try {

                int viewNum;
                EvvirelPlugin.ScreenCapture appCapture = new EvvirelPlugin.ScreenCapture();
                string imagePath = appCapture.NativeBentleyCaptureWindow();
                // The same captured file is resized twice: to 1024 for the original buffer and to
                // 300 for the thumbnail.
                System.IO.MemoryStream ms = appCapture.ImageResizeToStream(imagePath, 1024);
                System.IO.MemoryStream msSmall = appCapture.ImageResizeToStream(imagePath, 300);

                // A thumbnail is kept only together with a large image; if the large stream is
                // null, no snapshot is attached at all.
                if (ms != null)
                {
                    snapshot = new SMarker.Snapshot
                    {
                        filename = "snapshot.png",
                        sub_markups_type = 0
                    };
                    snapshot.buffer_original = ms.ToArray();

                    if (msSmall != null)
                    {
                        snapshot.buffer_small = msSmall.ToArray();
                    }
                }

                // Each request gets a fresh GUID. VisualOperations is null if building the
                // selection failed, because CreateVisualOperations logs and swallows its own
                // errors.
                result = new Switchback.ToIssue_Request
                {
                    CadHostAppId = 18,
                    Guid = System.Guid.NewGuid().ToString(),
                    Version = 1,
                    Snapshot = snapshot,
                    VisualOperations = CreateVisualOperations(switchbackLink),
                    SwitchbackLink = switchbackLink
                };
                ViewGroupCollection viewGroups = mref.GetDgnFile().GetViewGroups();
                // The view is looked up in the active view group of the active model's file, using
                // the native active view number.
                viewNum = GetActiveViewNumber();
                ViewInformation viewInfo = viewGroups.GetActive().GetViewInformation(viewNum);

                // 3D views get camera data written into the request. 2D views get sheet data only
                // when the active model is a sheet, so a 2D design model gets neither.
                if (viewInfo.TreatViewAs3D())
                {
                    ViewPoints.UpdateMarker(viewInfo, result);
                }
                else if (mref.ModelType == DgnModelType.Sheet)
                {
                    var dgnFile = mref.GetDgnFile();

                    foreach (var sheet in dgnFile.GetModelIndexCollection())
                    {
                        if (sheet.ModelType != DgnModelType.Sheet)
                        {
                            continue;
                        }

                        // Sheets are matched to the active model by name only; the first match is
                        // used and the loop stops.
                        if (sheet.Name == mref.ModelName)
                        {
                            // The guid hashes the sheet name joined with the relative path, so one
                            // sheet name in different locations yields different guids. number is
                            // the sheet ID made into a valid file name.
                            result.Sheet = new SMarker.Sheet
                            {
                                name = sheet.Name,
                                number = vib.Utils.GetValidFileName(sheet.Id.ToString()),
                                id = sheet.Id,
                                guid = Hash.Int(sheet.Name + BentleySheets.GetRelativePath(), 0).ToString(),
                                viewScale = 1,
                                aspect = 0.8f
                            };

                            break;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                SLog.Write("On TryCreateNewIssueRequest exception occurred: {0}", ex.ToString());
                return false;
            }

            return true;
        }

        /// <summary>
        /// Turns the current selection in the default model into one visual operation with a single
        /// intersection condition. Each selected element ID goes through the provider factory
        /// together with the active file's name without extension. The items are serialized, and
        /// the bytes, their hash and the item count fill the storage slot. With nothing selected
        /// the items list is empty, but the operation is still built. On error it logs and returns
        /// null.
        /// </summary>
        static List<SearchProto.VisualOperation> CreateVisualOperations(SwitchbackLink switchbackLink)
        {
            ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, String> providerFactory = new ProviderFactory();

            List<SearchProto.SelectionStorageItemLIILS> storageItems = new List<SearchProto.SelectionStorageItemLIILS>();

            try
            {
                Bentley.Interop.MicroStationDGN.Application app = Utilities.ComApp;

                Bentley.Interop.MicroStationDGN.ElementEnumerator elements = app.ActiveDesignFile.DefaultModelReference.GetSelectedElements();

                string fileName = Path.GetFileNameWithoutExtension(Session.Instance.GetActiveDgnModel().GetDgnFile().GetFileName());

                SwitchbackLinkData switchbackLinkData = new SwitchbackLinkData(switchbackLink, fileName); 

                // Selection
                while (elements.MoveNext())
                {
                    storageItems.Add(providerFactory.From(switchbackLinkData, elements.Current.ID.ToString()).Get());
                }

                SearchProto.SelectionStorageItemsLIILS selectionItems = new SearchProto.SelectionStorageItemsLIILS { items = storageItems };
       
                // storage_hash is computed over these same bytes, so the slot's hash matches its
                // payload.
                byte[] _storage = SearchProto.SelectionStorageItemsLIILS.SerializeToBytes(selectionItems);

                // Create intersec Vs for selection
                List<SearchProto.VisualOperation> visualComps = new List<SearchProto.VisualOperation> {
                    new SearchProto.VisualOperation
                    {
                        selection = new SearchProto.SmartSelectionCondition
                        {
                            items = new List<SearchProto.Condition> {
                                new SearchProto.Condition
                                {
                                    selection_cond = new SearchProto.SelectionCondition
                                    {
                                        operation = (int)SearchProto.SelectionCondition.OperationKind.OP_KIND_INTERSECTION,
                                        storage_slot = new SearchProto.SelectionStorageSlot
                                        {
                                            storage_format = (int)SearchProto.SelectionStorageSlot.StorageFormat.FORMAT_SELECTION_BIN_LIILS2,
                                            count = storageItems.Count,
                                            storage = _storage,
                                            storage_hash = (long)Hash.Long(_storage)
                                        }
                                    }
                                }
                            }
                        }
                    }
                };

                return visualComps;
            }
            catch (Exception ex)
            {
                 SLog.Write("On AddSelectionIntoMarker exception occurred: {0}", ex.ToString());
            }

            return null;
        }

        /// <summary>
        /// Errors are logged and dropped. The files set starts empty for each call and records the
        /// file names already searched.
        /// </summary>
        public static void OnIssue2DShow(Switchback.From2d_Request request)
        {
            try
            {
                DgnModel mref = Session.Instance.GetActiveDgnModel();

                HashSet<String> files = new HashSet<String>();

                SearchAndOpenSheetsInAttachment(mref, request, files);                
            }
            catch (Exception ex)
            {
                SLog.Write("On OnIssue2DShow, exception occurred: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Depth-first search: first the sheets of this model's own file, then each attachment that
        /// is not missing and whose file name is new to files. A sheet matches only when both its
        /// name and its ID equal the request's. The owning file is then opened through COM and the
        /// sheet model activated. Returns true at the first match and false if this subtree has
        /// none.
        /// </summary>
        static bool SearchAndOpenSheetsInAttachment(DgnModelRef model, Switchback.From2d_Request request, HashSet<String> files)
        {
            if (model == null) return false;

            // Attachments are loaded before they are listed, so nested references are available to
            // the recursion.
            model.ReadAndLoadDgnAttachments(new DgnAttachmentLoadOptions(true, true, false));
            DgnAttachmentCollection dgnAttachments = model.GetDgnAttachments();
            DgnFile dgnFile = model.GetDgnFile();
            String current_dgn_file_path = dgnFile.GetFileName();
            files.Add(Path.GetFileName(dgnFile.GetFileName()));

            // find sheet
            foreach (ModelIndex modelIndex in dgnFile.GetModelIndexCollection())
            {
                if (modelIndex.ModelType != DgnModelType.Sheet)
                    continue;

                if ((request.Sheet.name == modelIndex.Name) && (request.Sheet.id == modelIndex.Id))
                {
                    Bentley.Interop.MicroStationDGN.Application application = Utilities.ComApp;
                    // Opens the file that owns the matched sheet by its full path, so a sheet
                    // found in an attachment becomes part of the opened file.
                    Bentley.Interop.MicroStationDGN.DesignFile designFile = application.OpenDesignFile(current_dgn_file_path, true, Bentley.Interop.MicroStationDGN.MsdV7Action.AskUser);

                    designFile.Models[modelIndex.Name].Activate();

                    return true;
                }
            }

            foreach (DgnAttachment dgnAttachment in dgnAttachments)
            {
                if (dgnAttachment.IsMissingFile) continue;

                // HashSet.Add returns false for a file name already visited, which stops loops
                // between files that attach each other.
                if (files.Add(dgnAttachment.AttachFileName))
                {
                    if (SearchAndOpenSheetsInAttachment(dgnAttachment.GetDgnModel(), request, files))
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Does nothing when there is no active model or the request has no camera. Otherwise the
        /// order matters: the camera call returns the linear unit that scales the section planes,
        /// and the selection is applied last.
        /// </summary>
        public static void OpMarkerView(Switchback.From3d_Request request)
        {
            DgnModel mref = Session.Instance.GetActiveDgnModel();

            int viewNum = GetActiveViewNumber();
            if (mref != null && request.CommonArgs.Camera != null)
            {
                
                ViewGroupCollection viewGroups = mref.GetDgnFile().GetViewGroups();  // getting the active views IViewGroup object

                ViewInformation viewInfo = viewGroups.GetActive().GetViewInformation(viewNum);

                double linearUnit = ViewPoints.SetCameraPosition(request.CommonArgs.Camera, viewInfo);

                // Section distances are multiplied by linearUnit to bring them into the view's
                // units.
                ApplySectionBoxFromMarker(request.CommonArgs.SectionCuts, linearUnit);

                ApplySelection(request);
            }
        }

        /// <summary>
        /// Entities whose AuthoringToolId does not parse as a 64-bit integer are skipped, as are
        /// IDs found in neither the active model nor its attachments. Each search starts with an
        /// empty seen set. An exception ends the loop and is logged.
        /// </summary>
        private static void ApplySelection(Switchback.From3d_Request request)
        {
            try
            {
                if (request.Selected.Count > 0)
                {
                    foreach(Switchback.Entity selectedEntity in request.Selected)
                    {
                        long elemId;
                        if (long.TryParse(selectedEntity.AuthoringToolId, out elemId))
                        {
                            Bentley.Interop.MicroStationDGN.Application MApp = Utilities.ComApp;

                            Bentley.Interop.MicroStationDGN.Element refElem = FindReferenceModel2(elemId, MApp.ActiveModelReference, new HashSet<String>());
                            if (refElem != null)
                            {
                                MApp.ActiveDesignFile.DefaultModelReference.SelectElement(refElem, false);
                            }
                        }
                    }
                }
            } catch(Exception ex)
            {
                SLog.Write("On ApplySelection, exception: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Looks the ID up in the given model reference and treats a COMException from the lookup
        /// as not found. It then recurses into each attachment whose AttachName was not seen before
        /// and returns the first hit. seen_models is shared across the whole search, so each
        /// attachment name is visited once; null means not found anywhere.
        /// </summary>
        private static Bentley.Interop.MicroStationDGN.Element FindReferenceModel2(Int64 id, Bentley.Interop.MicroStationDGN.ModelReference model, HashSet<String> seen_models)
        {
            Bentley.Interop.MicroStationDGN.Element elem = null;
            try
            {
                elem = model.GetElementByID64(id);
            }
            catch (COMException) {}

            if (elem == null)
            {
                foreach (Bentley.Interop.MicroStationDGN.Attachment attachment in model.Attachments)
                {
                    if (seen_models.Add(attachment.AttachName))
                    {
                        elem = FindReferenceModel2(id, attachment, seen_models);

                        if (elem != null)
                        {
                            break;
                        }
                    }

                    if (elem != null)
                    {
                        break;
                    }
                }
            }
            return elem;
        }

        /// <summary>
        /// Same search on the DgnPlatform side. A null model means the active model, attachments
        /// are loaded before lookup, and seen_models is keyed by attachment file name.
        /// </summary>
        private static Bentley.DgnPlatformNET.Elements.Element FindReferenceModel(ElementId id, DgnModel model, HashSet<String> seen_models, DisplayPath path)
        {
            Bentley.DgnPlatformNET.Elements.Element elem = null;
            
            model = (model == null) ? Session.Instance.GetActiveDgnModel() : model;
            model.ReadAndLoadDgnAttachments(new DgnAttachmentLoadOptions(true, true, true));
            
            elem = model.FindElementById(id);

            if (elem == null)
            {
                foreach (DgnAttachment attachment in model.GetDgnAttachments())
                {
                    if (seen_models.Add(attachment.AttachFileName))
                    {
                        elem = FindReferenceModel(id, attachment.GetDgnModel(), seen_models, path);

                        if (elem != null)
                        {
                            break;
                        }
                    }
                }
            }
            return elem;
        }

        /// <summary>
        /// Each plane is packed as distance times scale followed by the normal reordered from x,y,z
        /// to x,z,-y, with components below 0.001 in magnitude set to zero. Example: dist 2, scale
        /// 1000 and normal (0, 0.0005, 1) become 2000, 0, 1, 0. The clip-volume display key-ins are
        /// sent only when at least one section exists, but ApplyClipPlanes is called either way,
        /// with count 0 when there are none.
        /// </summary>
        private static unsafe void ApplySectionBoxFromMarker(List<SPlane5> section, double scale)
        {
            int viewNum;
    
            viewNum = GetActiveViewNumber();

            ViewGroupCollection viewGroups = Session.Instance.GetActiveDgnFile().GetViewGroups();  
            ViewInformation viewInfo = viewGroups.GetActive().GetViewInformation(viewNum);

            double eps = 0.001;
            // Room for six planes of four doubles each, the sides of a section box; sections past
            // the sixth are not applied.
            double[] planes = new double[6 * 4];
            int count = Math.Min(section.Count, 6);

            if (section.Count > 0)
            {
                for (int i = 0; i < count; i++)
                {
                    planes[i * 4    ] = section[i].dist * scale;
                    planes[i * 4 + 1] = (Math.Abs(section[i].normal.x) < eps ? 0 :  section[i].normal.x);
                    planes[i * 4 + 2] = (Math.Abs(section[i].normal.z) < eps ? 0 :  section[i].normal.z);
                    planes[i * 4 + 3] = (Math.Abs(section[i].normal.y) < eps ? 0 : -section[i].normal.y);                
                }
                Session.Instance.Keyin(string.Format("VIEWATTRIBUTESDIALOG SETCLIPVOLUMEATTRIBUTE {0} BACKWARD Display ENABLED", viewNum.ToString()));
                Session.Instance.Keyin(string.Format("VIEWATTRIBUTESDIALOG SETCLIPVOLUMEATTRIBUTE {0} FORWARD Display ENABLED", viewNum.ToString()));
                Session.Instance.Keyin(string.Format("VIEWATTRIBUTESDIALOG SETCLIPVOLUMEATTRIBUTE {0} CUT Display ENABLED", viewNum.ToString()));
            }
            // The native view pointer tells the native code which view the planes apply to.
            IntPtr helper = new IntPtr(viewInfo.GetNativeP());

            ApplyClipPlanes(planes, count, helper);
        }
    }
}
