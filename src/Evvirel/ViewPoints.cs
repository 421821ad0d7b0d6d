// SKELETON: replaced by issue 7 (export)
using Bentley.DgnPlatformNET;
using vim;

namespace Evvirel
{
	public static class ViewPoints
	{
		public static ViewInformation ExportViewPoints(ExportArgs.ExportParams exportParams, VSHEETS planes, int viewNumber) { return null; } // 7a: until 7b's
		public static double SetCameraPositio(SMarker.Camera camera, ViewInformation viewInfo) { throw null; }
		public static void UpdateMarker(ViewInformation viewInfo, vim.Switchback.ToIssue_Request request) { throw null; }
	}
}
