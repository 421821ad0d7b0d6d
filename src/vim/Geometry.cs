using System.Collections.Generic;

namespace vim
{
	public class Vector3d
	{
		public double x, y, z;

		public Vector3d(double x, double y, double z)
		{
			this.x = x;
			this.y = y;
			this.z = z;
		}
	}

	public class Vector2
	{
		public float x, y;
	}

	/// <summary>
	/// p' = Matrix * p + Orig; Matrix is 3x3, row-major.
	/// </summary>
	public class Transform_d
	{
		public double[] Matrix = { 1, 0, 0, 0, 1, 0, 0, 0, 1 };
		public Vector3d Orig = new Vector3d(0, 0, 0);

		public static Transform_d CreateIdentity()
		{
			return new Transform_d();
		}
	}

	public class MeshDesc
	{
		public enum TopologyType
		{
			TOPOLOGY_TRIANGLES = 0,
			TOPOLOGY_POINTS = 1
		}

		public TopologyType topology;
		public List<SurfaceDef> surfaces = new List<SurfaceDef>();
	}

	public class SurfaceDef
	{
		public int first_face;
		public int face_count;
		public MeshDesc.TopologyType topology;
	}

	// What the project header records of the scene and of the site; filled by the plug-in.
	public class SceneDescData
	{
		public double scale = 1;
	}

	public class SiteLocation
	{
		public double latitude, longitude, elevation;
	}
}
