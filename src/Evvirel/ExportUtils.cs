// SKELETON: replaced by issue 7 (export)
using Bentley.DgnPlatformNET;
using Bentley.GeometryNET;

namespace Evvirel
{
	public static class Utils
	{
		public class ExportSettings
		{
			public static ExportSettings Create() { throw null; }
		}
		public static string RemoveIllegalCharters(string s) { throw null; }
		public static void CreateThumbnail(vimexp.Project project) { throw null; }
		public static vim.Transform_d BentleyTansformToVIM_Transform(DTransform3d t, DgnModel model, double uorParent) { throw null; }
		public static vim.SiteLocation GetSiteLocation() { throw null; }
	}
}
