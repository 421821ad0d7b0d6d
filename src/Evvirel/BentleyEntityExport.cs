/*
 * Attaches text attributes to a scene node through the base class's AddAttribute: the model name,
 * its file name, the attachment's logical name when an attachment is given, and the count of
 * graphic elements; for a point cloud, the model name and the query's description.
 */
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;

namespace Evvirel
{
	/// <summary>
	/// The attributes of a scene part's node: its model, file, reference and contents.
	/// </summary>
	public class BentleyEntityExport : vimexp.EntityExport
	{
		/// <summary>
		/// Private, so instances come only from Create.
		/// </summary>
		BentleyEntityExport(vimexp.EntityStorage storage) : base(storage)
		{
		}

		public static BentleyEntityExport Create(vimexp.EntityStorage storage)
		{
			return new BentleyEntityExport(storage);
		}

		public void ExportEntityAttributes(ulong nodeId, DgnModel model, DgnAttachment attach)
		{
			AddAttribute(nodeId, "Model", model.ModelName);
			AddAttribute(nodeId, "File", model.GetDgnFile().GetFileName());
			if (attach != null)
				AddAttribute(nodeId, "Logical name", attach.LogicalName);
			AddAttribute(nodeId, "Elements", model.GetElementCount(DgnModelSections.GraphicElements).ToString());
		}

		public void ExportEntityAttributesPQ(ulong nodeId, DgnModel model, PointCloudQuery pq)
		{
			AddAttribute(nodeId, "Model", model.ModelName);
			AddAttribute(nodeId, "Point cloud", pq.Description);
		}
	}
}
