// SKELETON: replaced by issue 7 (export)
using System.Collections.Generic;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;

namespace Evvirel
{
	public class GeomStats { public ulong points; }
	public class SceneStats { public GeomStats geom = new GeomStats(); }

	public class BentleyScene
	{
		public string m_docId;
		public vimexp.SceneNode Node;
		public SceneStats stats = new SceneStats();
		public BentleyScene(vimexp.ScenePart part, string name, string docId, ProgressBar pb, DgnModel model) { throw null; }
		public bool ExportElementsCollection(IEnumerable<Element> elements, LevelHandle level = null) { throw null; }
		public void ExportPointCloudElement(PointCloudQuery pq) { throw null; }
		public int Add(vim.Vimexp2.SceneMaterial material) { throw null; }
		public int Add(vim.Vimexp2.vMaterialLinker linker) { throw null; }
		public void Done() { throw null; }
		public void Close(bool cancel) { throw null; }
	}
}
