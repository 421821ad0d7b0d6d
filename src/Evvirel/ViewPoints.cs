using System.Collections.Generic;
using System.Linq;
using Bentley.DgnPlatformNET;
using Bentley.GeometryNET;
using Bentley.MstnPlatformNET;
using vim;

namespace Evvirel
{
	/// <summary>
	/// Saved views and the view camera in scene units: a scene point is the active model's point in
	/// UORs divided by the UORs per scene unit, plus the root scene part's origin (Export.Init).
	/// </summary>
	public static class ViewPoints
	{
		// The active model's UORs per scene unit; origin: the scene's origin.
		internal static double Scale(out Vector3d origin)
		{
			var model = Session.Instance.GetActiveDgnModel();
			var info = model.GetModelInfo();
			double s = info.UorPerSub * new SceneDesc(model).m_scale;
			origin = new Vector3d(-info.GlobalOrigin.X / s, -info.GlobalOrigin.Y / s, -info.GlobalOrigin.Z / s);
			return s;
		}

		// The views of the active view group (the CAD program has views 1 to 8).
		internal static IEnumerable<ViewInformation> SavedViews()
		{
			var group = Session.Instance.GetActiveDgnFile().GetViewGroups().GetActive();
			return Enumerable.Range(1, 8).Select(group.GetViewInformation).Where(v => v != null);
		}

		public static ViewInformation ExportViewPoints(ExportArgs.ExportParams exportParams, VSHEETS planes, int viewNumber)
		{
			foreach (var view in SavedViews().Where(v => v.IsCameraOn))
				planes.viewPoints.Add(new VSHEETS.ViewPoint { name = view.Name, camera = Camera(view) });
			return Session.Instance.GetActiveDgnFile().GetViewGroups().GetActive().GetViewInformation(IssueTracker.GetActiveViewNumber());
		}

		public static double SetCameraPosition(SMarker.Camera camera, ViewInformation viewInfo)
		{
			double s = Scale(out var o);
			DPoint3d Uor(Vector3 p) => new DPoint3d((p.x - o.x) * s, (p.y - o.y) * s, (p.z - o.z) * s);
			viewInfo.SetCamera(Uor(camera.eye), Uor(camera.target), new DPoint3d(camera.up.x, camera.up.y, camera.up.z), camera.fov);
			return s;
		}

		public static void UpdateMarker(ViewInformation viewInfo, vim.Switchback.ToIssue_Request request)
		{
			request.Camera = Camera(viewInfo);
		}

		// fov: the lens angle in degrees.
		static SMarker.Camera Camera(ViewInformation view)
		{
			double s = Scale(out var o);
			view.GetCamera(out var eye, out var target, out var up, out var lens);
			Vector3 Scene(DPoint3d p) => new Vector3 { x = (float)(p.X / s + o.x), y = (float)(p.Y / s + o.y), z = (float)(p.Z / s + o.z) };
			return new SMarker.Camera { eye = Scene(eye), target = Scene(target), up = new Vector3 { x = (float)up.X, y = (float)up.Y, z = (float)up.Z }, fov = (float)lens };
		}
	}
}
