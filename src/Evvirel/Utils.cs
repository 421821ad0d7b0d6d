/*
 * Collects merge data for the active model and its attachments, and builds material, texture and
 * mesh descriptions for export. GetMergeData seeds a collector with the active model. Its
 * traverser visits point clouds and displayed attachments, skipping scene names already seen, and
 * each visited node adds one CadModelMergeData carrying its path from the root. Materials take
 * color and transparency from element symbology and derive their Id by hashing key properties, so
 * materials with identical values share an Id. Mesh groups faces into surfaces by material:
 * InitSurface before adding faces, CloseAndAddSurface after, then StoreMaterials to hand pending
 * materials to the scene.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using vim;
using vimexp;

using Bentley.MstnPlatformNET;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;

namespace Evvirel
{
    /// <summary>
    /// A traversal node: a model, the attachment it was reached through (null for the root and for
    /// point clouds), and a point cloud query when the node stands for a point cloud inside model.
    /// </summary>
    public class DGNPair
    {
        public DgnModel model;
        public DgnAttachment attach;
        public PointCloudQuery pq;

        public DGNPair(DgnModel _model, DgnAttachment _attach, PointCloudQuery _pq = null)
        {
            model = _model;
            attach = _attach;
            pq = _pq;
        }
    }

    public sealed class MicroStationLinkMergerFactory : ILinkMergerFactory
    {
        public ILinkMerger CreateLinkMerger(CadMergeData data)
        {
            return new MicroStationLinkMerger(data);
        }
    }

    public sealed class MicroStationLinkMerger : LinkMergerBase
    {
        public MicroStationLinkMerger(CadMergeData data) : base(data)
        {
        }

        /// <summary>
        /// Runs one traversal and turns each node into merge data. Names are pushed in OnNodeEnter
        /// and popped in OnNodeLeave, so _path holds the branch from the root to the current node,
        /// top first.
        /// </summary>
        class MergeDataCollector
        {
            class ModelTraverser : TreeTraverser<DGNPair>
            {
                public event Func<DGNPair, bool> OnGetModelChildren;

                public ModelTraverser(IEnumerable<DGNPair> root_pair) : base(root_pair)
                {
                }

                /// <summary>
                /// Notifies the collector about this node, loads its attachments, then yields the
                /// model's point clouds and after them its displayed attachments that have a loaded
                /// model. Any scene name already in model_names, including the root's, is skipped,
                /// which also stops cycles. Being an iterator, this body runs only as the traverser
                /// enumerates the result.
                /// </summary>
                protected override IEnumerable<DGNPair> GetChildren(DGNPair dgn_pair)
                {
                    var processChildren = OnGetModelChildren?.Invoke(dgn_pair) ?? true;
                    dgn_pair.model.ReadAndLoadDgnAttachments(new DgnAttachmentLoadOptions(true, true, true));

                    var pc_elements = dgn_pair.model.GetGraphicElements().Where((Element e) => e is PointCloudElement);
                    foreach (var e in pc_elements)
                    {
                        PointCloudQuery pq = PointCloudQuery.GetAsPointCloudQuery(e);
                        if (pq == null) continue;

                        if (!model_names.Add(Export.GetPointCloudSceneName(dgn_pair.model, pq))) continue;

                        yield return new DGNPair(dgn_pair.model, null, pq);
                    }

                    foreach (var child in dgn_pair.model.GetDgnAttachments())
                    {
                        if ((child.GetDgnModel() == null) || !child.IsDisplayed) continue;

                        if (!model_names.Add(Export.GetSceneName(child.GetDgnModel(), child))) continue;

                        yield return new DGNPair(child.GetDgnModel(), child);
                    }
                }
            }

            /// <summary>
            /// Static and replaced in each collector's constructor, so it holds the names of the
            /// traversal begun by the most recently created collector.
            /// </summary>
            public static HashSet<string> model_names;

            readonly ModelTraverser _modelTraverser;
            readonly CadMergeData _mergeData = new CadMergeData() { models = new List<CadModelMergeData>() };

            readonly Stack<string> _path = new Stack<string>(32);
            readonly Stack<bool> _hidden = new Stack<bool>(32);

            public MergeDataCollector(DGNPair root_pair)
            {
                model_names = new HashSet<string>();
                // The root's name is added up front, so an attachment that points back to the root
                // is not visited again.
                model_names.Add(Export.GetSceneName(root_pair.model, root_pair.attach));

                _modelTraverser = new ModelTraverser(new List<DGNPair> { root_pair });
                _modelTraverser.OnNodeEnter += OnNodeEnter;
                _modelTraverser.OnNodeLeave += OnNodeLeave;
                _modelTraverser.OnGetModelChildren += OnGetModelChildren;
            }

            public CadMergeData Collect()
            {
                _modelTraverser.Traverse();
                return _mergeData;
            }

            bool OnNodeEnter(DGNPair dgn_pair)
            {
                _path.Push(GetNameForPath(dgn_pair));

                // No node is marked hidden; every entry on this stack is false.
                bool hidden = false;
                _hidden.Push(hidden);

                return true;
            }

            void OnNodeLeave()
            {
                _path.Pop();
                _hidden.Pop();
            }

            /// <summary>
            /// Builds merge data from the current path and hidden flag, adds it to the result, and
            /// reports whether an entry was added.
            /// </summary>
            bool OnGetModelChildren(DGNPair dgn_pair)
            {
                var md = GetLeafModelMergeData(dgn_pair, _path, _hidden.Peek());
                if (md != null) _mergeData.models.Add(md);
                return (md != null);
            }

        } // MergeDataCollector

        protected override string GetModelName(CadModelMergeData md)
        {
            return vib.Extensions.ToPathString(md.path);
        }

        /// <summary>
        /// With no model tag, the ID comes from the link's source ID through the project; otherwise
        /// the base class resolves it.
        /// </summary>
        public override void UpdateLink(CadModelMergeData modelTag, VimedTreeNode link, out ulong evvirelId)
        {
            if (modelTag == null)
                evvirelId = Project.GetEvvirelIdFromSceneId(link.source_id);
            else
                base.UpdateLink(modelTag, link, out evvirelId);
        }

        public static string GetNameForPath(DGNPair dgn_pair)
        {
            // Point cloud nodes are named by their scene name within the model; all other nodes by
            // model and attachment.
            return (dgn_pair.pq == null) ? Export.GetSceneName(dgn_pair.model, dgn_pair.attach) : Export.GetPointCloudSceneName(dgn_pair.model, dgn_pair.pq);
        }

        public static CadModelMergeData GetLeafModelMergeData(DGNPair dgn_pair, IEnumerable<string> path, bool hidden)
        {
            return GetModelMergeData(dgn_pair, path, hidden);
        }

        static CadModelMergeData GetModelMergeData(DGNPair dgn_pair, IEnumerable<string> path, bool hidden)
        {
            // path arrives as a stack, top first; reversing it gives root-to-node order, which
            // FindMergeDataByTag compares element by element.
            return new CadModelMergeData()
            {
                name = GetNameForPath(dgn_pair),
                path = new List<string>(path.Reverse()),
                sourceFileName = dgn_pair.model.GetDgnFile().GetFileName(),
                hidden = hidden,
                cadModelId = null
            };
        }

        protected override void UpdateLinkImpl(CadModelMergeData modelMergeData, VimedTreeNode link)
        {
        }

        protected override CadModelMergeData FindMergeDataByTag(CadModelMergeData modelTag)
        {
            // Matches on the whole path sequence, so models with the same name under different
            // branches stay distinct. Returns null when MergeData is null or nothing matches.
            return MergeData?.models.Find((CadModelMergeData link) => link.path.SequenceEqual(modelTag.path));
        }

        public static CadMergeData GetMergeData()
        {
            var collector = new MergeDataCollector(new DGNPair(Session.Instance.GetActiveDgnModel(), null));
            return collector.Collect();
        }
    }

    class MaterialLinker : vim.Vimexp2.vMaterialLinker
    {
    }

    public class TextureDesc : vim.Vimexp2.SceneTexture
    {
        public TextureDesc(string texture_path)
        {
            // Id stays the empty GUID and path stays unset when the file does not exist.
            Id = (vimexp.Guid)System.Guid.Empty;

            if (File.Exists(texture_path))
            {
                path = texture_path;
                // The texture ID hashes the full path with the project's stable hash.
                Id = vimexp.Utils.IntToGUID((uint)vim.Hash.Long(Path.GetFullPath(path)));
            }
        }
    }

    public class MaterialDesc : vim.Vimexp2.SceneMaterial
    {

        #region ExternalFuncsDeclaration

        [DllImport("EvvirelTools5.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern uint CheckMaterial(IntPtr matSymb);

        #endregion

        public TextureDesc m_textureDesc { get; private set; }

        /// <summary>
        /// Default constructor
        /// </summary>
        public MaterialDesc()
        {
            // A fixed light grey, glossy material; SetUpAsPointCloud uses it for point clouds.
            data.name = "test material";
            data.diffuse_color = new Vector3 { x = 0.8f, y = 0.8f, z = 0.8f };
            data.glossiness = 0.9f;

            GuidCalculate();
        }

        /// <summary>
        /// Constructor with parameters
        /// </summary>
        public MaterialDesc(ElementDisplayParameters displayParams, Element element)
        {
            Byte[] rawColor;

            if (displayParams.IsLineColorTBGR)
            {
                // On little-endian hosts a TBGR value gives the bytes R, G, B, T. Example:
                // 0x80FF0000 yields blue 1.0, red and green 0, and transparency 128/255, about
                // 0.5.
                rawColor = BitConverter.GetBytes(displayParams.LineColorTBGR);
            }
            else
            {
                rawColor = BitConverter.GetBytes(displayParams.LineColor);
            }

            data.diffuse_color = new Vector3 { x = rawColor[0] / 255.0f, y = rawColor[1] / 255.0f, z = rawColor[2] / 255.0f };
            data.transparency = rawColor[3] / 255.0f;

            // A zero transparency from the color falls back to the level's transparency, when the
            // level is found.
            if (data.transparency == 0)
            {
                LevelHandle level = element.DgnModel.GetFileLevelCache().GetLevel(displayParams.Level, false);

                if (level != null)
                    data.transparency = (float)level.Transparency;
            }

            GuidCalculate();
        }

        public MaterialDesc(Element element)
        {
            GuidCalculate();
        }

        public MaterialDesc(ElementMatSymbology matSymb, Element element)
        {
            DisplayableElement dispElement = element as DisplayableElement;
            if (dispElement != null)
            {
                MaterialPropertiesExtension materialExt = dispElement.GetAsMaterialPropertiesExtension();
                if (materialExt != null)
                {
                    ProjectionAttachmentType projectionAttachmentType = materialExt.FindMaterialProjection();
                    materialExt.FindMaterialAttachment(element.DgnModelRef);
                    MaterialProjectionParameters projectionParams;
                    materialExt.GetMaterialProjectionParameters(projectionAttachmentType, MapUnits.Feet, out projectionParams);
                }
            }

            // Raster frames use the file named by their description as a diffuse texture when that
            // file exists, and keep the default color. Other elements take their diffuse color
            // from the fill color. Transparency always comes from the fill color's fourth byte.
            RasterFrameElement re = element as RasterFrameElement;

            byte[] rawColor = BitConverter.GetBytes(matSymb.FillColor);

            if (re != null)
            {
                if (re.Description != null && File.Exists(re.Description))
                {
                    TextureDesc tx = new TextureDesc(re.Description);
                    data.diffuse_map_id = tx.Id;
                    m_textureDesc = tx;
                }
            }
            else
            {
                data.diffuse_color = new Vector3 { x = rawColor[0] / 255.0f, y = rawColor[1] / 255.0f, z = rawColor[2] / 255.0f };
            }

            data.transparency = rawColor[3] / 255.0f;

            // Default scale for simple mesh and skins
            data.scale.x = data.scale.y = 1;

            GuidCalculate();
        }

        /// <summary>
        /// Calculates guid from string of some properties
        /// </summary>
        public void GuidCalculate()
        {
            // The values are joined without separators and hashed, so materials with identical
            // properties get the same Id. It must run after data is final, as every constructor
            // does last.
            StringBuilder sbMaterial = new StringBuilder();
            sbMaterial.Append(data.diffuse_color.x);
            sbMaterial.Append(data.diffuse_color.y);
            sbMaterial.Append(data.diffuse_color.z);
            sbMaterial.Append(data.diffuse_map_id);
            sbMaterial.Append(data.scale.x);
            sbMaterial.Append(data.scale.y);
            sbMaterial.Append(data.glossiness);
            sbMaterial.Append(data.transparency);
            sbMaterial.Append(data.bump_map_id);

            Id = vimexp.Utils.IntToGUID(Hash.Int(sbMaterial.ToString()));
        }
    }

    class VSurface : SurfaceDef
    {
        /// <summary>
        /// The material this surface was opened with; InitSurface compares its Id to decide whether
        /// to reuse the surface.
        /// </summary>
        public MaterialDesc m_mat { get; private set; }

        public VSurface(MaterialDesc mat)
        {
            m_mat = mat;
        }
    }

    public class Mesh : vim.Vimexp2.vMesh
    {
        /// <summary>
        /// The surface being filled between InitSurface and CloseAndAddSurface; isNewSurface says
        /// whether it is to be appended or replaces the last entry.
        /// </summary>
        VSurface m_current_surface;
        bool isNewSurface;
        vimexp.Guid init_guid;

        readonly List<MaterialDesc> _skinMaterials = new List<MaterialDesc>();

        public Mesh()
        {
        }

        /// <summary>
        /// Adds three fixed indexes, a default material and a single points surface with face_count
        /// 1, and adds NumPoints to the scene's point statistics.
        /// </summary>
        public void SetUpAsPointCloud()
        {
            Indexes.Add(0);
            Indexes.Add(1);
            Indexes.Add(2);
            
            data.topology = MeshDesc.TopologyType.TOPOLOGY_POINTS;

            Export.GetScene().stats.geom.points += (ulong)NumPoints;

            MaterialDesc mat = new MaterialDesc();
            _skinMaterials.Add(mat);
            var surface = new SurfaceDef
            {
                first_face = 0,
                face_count = 1,
                topology = MeshDesc.TopologyType.TOPOLOGY_POINTS
            };
            data.surfaces.Add(surface);

        }

        /// <summary>
        /// Adds each pending material to the scene, then a linker listing them, and returns the
        /// linker's scene index. The pending list is cleared, so the next call starts empty.
        /// </summary>
        public int StoreMaterials()
        {
            var materialLinker = new MaterialLinker();
            foreach (var m in _skinMaterials)
            {
                Export.GetScene().Add(m);
            }
            materialLinker.SetMaterials(_skinMaterials);
            int idx = Export.GetScene().Add(materialLinker);
            _skinMaterials.Clear();
            return idx;
        }
        public void InitSurface(MaterialDesc mat)
        {
            isNewSurface = true;

            // The new surface's first_face is Positions.Count / 3 at this moment; for example, 30
            // positions give first face 10.
            init_guid = mat.Id;

            if (data.surfaces.Count > 0)
            {
                // compare recent material with last used
                if (((VSurface)data.surfaces.Last()).m_mat.Id == mat.Id)
                {
                    // Same material as the last surface, so that surface keeps growing instead of
                    // a new one starting. The cast requires the last entry of data.surfaces to be
                    // a VSurface.
                    m_current_surface = (VSurface)data.surfaces.Last();
                    isNewSurface = false;
                }
                else
                {
                    m_current_surface = new VSurface(mat);
                    m_current_surface.first_face = Positions.Count / 3;
                    _skinMaterials.Add(mat);
                }
            }
            else
            {
                m_current_surface = new VSurface(mat);
                m_current_surface.first_face = 0;

                _skinMaterials.Add(mat);
            }
        }

        public void CloseAndAddSurface()
        {
            // face_count spans from first_face to the current count; for example, first_face 10
            // with 45 positions gives 5. An empty surface is not added, and a reused surface
            // overwrites the last entry with its updated count.
            m_current_surface.face_count = Positions.Count / 3 - m_current_surface.first_face;

            if (m_current_surface.face_count > 0)
            {
                if (isNewSurface)
                {
                    data.surfaces.Add(m_current_surface);
                }
                else
                {
                    data.surfaces[data.surfaces.Count - 1] = m_current_surface;
                }
            }
        }

        public void End()
        {
            CheckFarMesh();
            CalculateGuid();
        }
    }
}
