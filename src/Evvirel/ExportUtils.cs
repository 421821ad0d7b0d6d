using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using Bentley.DgnPlatformNET;
using Bentley.GeometryNET;

namespace Evvirel
{
	public static class Utils
	{
		// What the export is set to do beyond ExportArgs: nothing yet.
		public class ExportSettings
		{
			public static ExportSettings Create()
			{
				return new ExportSettings();
			}
		}

		public static string RemoveIllegalCharacters(string s)
		{
			return string.Concat(s.Split(Path.GetInvalidPathChars()));
		}

		// The project's thumbnail (thumbnail.png): a plain image, no renderer.
		public static void CreateThumbnail(vimexp.Project project)
		{
			using (var bmp = new Bitmap(256, 256))
			{
				using (var g = Graphics.FromImage(bmp))
					g.Clear(Color.LightGray);
				bmp.Save(Path.Combine(project.WorkFolder, "thumbnail.png"), ImageFormat.Png);
			}
		}

		// An attachment's transform to its parent with the translation in scene units (times uorParent).
		public static vim.Transform_d BentleyTransformToVIM_Transform(DTransform3d t, DgnModel model, double uorParent)
		{
			double s = new SceneDesc(model).data.scale * uorParent;
			return new vim.Transform_d
			{
				Matrix = new[] { t.RowX.X, t.RowX.Y, t.RowX.Z, t.RowY.X, t.RowY.Y, t.RowY.Z, t.RowZ.X, t.RowZ.Y, t.RowZ.Z },
				Orig = new vim.Vector3d(t.Translation.X * s, t.Translation.Y * s, t.Translation.Z * s)
			};
		}

		// The design carries no geographic location.
		public static vim.SiteLocation GetSiteLocation()
		{
			return new vim.SiteLocation();
		}
	}
}
