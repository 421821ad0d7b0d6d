/*
 * Turns CAD elements and point clouds into meshes of one scene part, reporting each element to the
 * progress bar and stopping on cancel. For each element, AddFacets collects its facets into one
 * mesh, recursing into a cell's children so that each child adds its own surface; only meshes that
 * end up with points become nodes. Every position is multiplied by the scale that SceneDesc
 * derives from the model given to the constructor.
 */
using System.Collections.Generic;
using System.Linq;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;
using DorviLin;
using vim;

namespace Evvirel
{
	public class GeomStats
	{
		public ulong points;
	}

	public class SceneStats
	{
		public GeomStats geom = new GeomStats();
	}

	/// <summary>
	/// One scene part of the export: each element becomes a node with one mesh (a cell: its children's
	/// facets, a surface per material); positions are the model's UORs in scene units.
	/// </summary>
	public class BentleyScene
	{
		readonly vimexp.ScenePart part;
		readonly string name;
		readonly ProgressBar pb;
		readonly double scale;

		public string m_docId;
		public vimexp.SceneNode Node;
		public SceneStats stats = new SceneStats();

		public BentleyScene(vimexp.ScenePart part, string name, string docId, ProgressBar pb, DgnModel model)
		{
			this.part = part;
			this.name = name;
			this.pb = pb;
			m_docId = docId;
			Node = part.Node;
			// For example, UorPerSub 10 gives 1 / (10 × 1000) = 0.0001 scene units per UOR.
			scale = new SceneDesc(model).data.scale;
		}

		// True when the export was cancelled.
		public bool ExportElementsCollection(IEnumerable<Element> elements, LevelHandle level = null)
		{
			foreach (var e in elements)
			{
				// Cancel is checked before each element, so the element in progress always
				// finishes.
				if (pb.isCanceled)
					return true;

				var mesh = new Mesh();
				AddFacets(mesh, e);
				if (mesh.NumPoints > 0)
				{
					int linker = mesh.StoreMaterials();
					mesh.End();
					// The node id is the element id reinterpreted as unsigned; the node's name
					// starts with the level's name when a level is given.
					var node = part.AddNode((ulong)(long)e.ElementId, (level == null ? "" : level.Name + ": ") + e.GetType().Name + " " + (long)e.ElementId);
					part.AddMesh(mesh, linker, node);
				}
				// Every element is counted as a step, including those without facets.
				pb.Step(1, name);
			}
			return pb.isCanceled;
		}

		void AddFacets(Mesh mesh, Element e)
		{
			if (e is CellHeaderElement)
			{
				foreach (var child in e.GetChildren())
					AddFacets(mesh, child);
				return;
			}

			var facets = (e as DisplayableElement)?.GetFacets();
			if (facets == null || facets.Count == 0)
				return;

			// Raster frames take their material from ElementMatSymbology; other elements take it
			// from ElementDisplayParameters.
			mesh.InitSurface(e is RasterFrameElement ? new MaterialDesc(new ElementMatSymbology(e), e) : new MaterialDesc(new ElementDisplayParameters(e), e));
			foreach (var p in facets)
			{
				// Each point gets its own index, equal to the position count before it is added,
				// so no vertices are shared.
				mesh.Indexes.Add(mesh.NumPoints);
				mesh.Positions.Add(ToScene(p.X, p.Y, p.Z));
			}
			mesh.CloseAndAddSurface();
		}

		Vector3 ToScene(double x, double y, double z)
		{
			return new Vector3 { x = (float)(x * scale), y = (float)(y * scale), z = (float)(z * scale) };
		}

		public void ExportPointCloudElement(PointCloudQuery pq)
		{
			var mesh = new Mesh();
			mesh.Positions.AddRange(pq.GetPoints().Select(p => ToScene(p.X, p.Y, p.Z)));
			mesh.SetUpAsPointCloud();
			int linker = mesh.StoreMaterials();
			mesh.End();
			// A point cloud's mesh is added without a node.
			part.AddMesh(mesh, linker);
		}

		public int Add(vim.Vimexp2.SceneMaterial material)
		{
			// A MaterialDesc's texture is added to the part before the material itself.
			if (material is MaterialDesc d && d.m_textureDesc != null)
				part.Add(d.m_textureDesc);
			return part.Add(material);
		}

		public int Add(vim.Vimexp2.vMaterialLinker linker)
		{
			return part.Add(linker);
		}

		public void Done()
		{
			SLog.Write("Scene {0} done ({1} points)", name, stats.geom.points);
		}

		public void Close(bool cancel)
		{
			part.Close(cancel);
		}
	}
}
