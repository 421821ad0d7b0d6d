using System.Collections.Generic;
using vim;

namespace Evvirel
{
	/// <summary>
	/// The saved views and sheets of an export; the project writes them at its Close (planes.txt).
	/// </summary>
	public class VSHEETS
	{
		public class ViewPoint
		{
			public string name;
			public SMarker.Camera camera;
		}

		public class Sheet
		{
			public int id;
			public string name;
			public string preview;
			public string pdf;
		}

		public readonly vimexp.Project project;
		public readonly List<ViewPoint> viewPoints = new List<ViewPoint>();
		public readonly List<Sheet> sheets = new List<Sheet>();

		public VSHEETS(vimexp.Project project)
		{
			this.project = project;
		}
	}
}
