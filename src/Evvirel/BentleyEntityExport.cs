// SKELETON: replaced by issue 7 (export)
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;

namespace Evvirel
{
	public class BentleyEntityExport : vimexp.EntityExport
	{
		BentleyEntityExport(vimexp.EntityStorage storage) : base(storage) { }
		public static BentleyEntityExport Create(vimexp.EntityStorage storage) { throw null; }
		public void ExportEntityAttributes(ulong nodeId, DgnModel model, DgnAttachment attach) { throw null; }
		public void ExportEntityAttributesPQ(ulong nodeId, DgnModel model, PointCloudQuery pq) { throw null; }
	}
}
