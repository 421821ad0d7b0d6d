using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace vim.Vimexp2
{
	public class MaterialData
	{
		public string name;
		public Vector3 diffuse_color = new Vector3();
		public float glossiness;
		public float transparency;
		public vimexp.Guid diffuse_map_id;
		public Vector2 scale = new Vector2();
		public vimexp.Guid bump_map_id;
	}

	public class SceneMaterial
	{
		public MaterialData data = new MaterialData();
		public vimexp.Guid Id;
	}

	public class SceneTexture
	{
		public vimexp.Guid Id;
		public string path;
	}

	/// <summary>
	/// The materials of one mesh, by id, in the order of its surfaces.
	/// </summary>
	public class vMaterialLinker
	{
		public List<vimexp.Guid> Materials = new List<vimexp.Guid>();

		public void SetMaterials(IEnumerable<SceneMaterial> materials)
		{
			Materials = materials.Select(m => m.Id).ToList();
		}
	}

	public class vMesh
	{
		// Beyond this distance from the origin float positions lose precision; the viewer is told.
		const float FarLimit = 1e6f;

		public List<Vector3> Positions = new List<Vector3>();
		public List<int> Indexes = new List<int>();
		public MeshDesc data = new MeshDesc();
		public vimexp.Guid Id;
		public bool IsFar;

		public int NumPoints => Positions.Count;

		public void CheckFarMesh()
		{
			IsFar = Positions.Any(p => Math.Abs(p.x) > FarLimit || Math.Abs(p.y) > FarLimit || Math.Abs(p.z) > FarLimit);
		}

		// The id hashes the geometry, so equal meshes get equal ids.
		public void CalculateGuid()
		{
			var ms = new MemoryStream();
			var w = new BinaryWriter(ms);
			foreach (var p in Positions)
			{
				w.Write(p.x);
				w.Write(p.y);
				w.Write(p.z);
			}
			foreach (var i in Indexes)
				w.Write(i);
			foreach (var s in data.surfaces)
			{
				w.Write(s.first_face);
				w.Write(s.face_count);
			}
			w.Write((int)data.topology);
			var bytes = BitConverter.GetBytes(Hash.Long(ms.ToArray())).Concat(BitConverter.GetBytes(((ulong)Positions.Count << 32) | (uint)Indexes.Count));
			Id = (vimexp.Guid)new System.Guid(bytes.ToArray());
		}
	}
}
