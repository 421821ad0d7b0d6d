using System.Collections.Generic;
using System.IO;
using System.Linq;
using vim;
using vim.Vimexp2;

namespace vimexp
{
	public class SceneNode
	{
		public readonly ulong Id;
		public readonly string Name;
		public readonly SceneNode Parent;
		public readonly Transform_d Transform;
		internal readonly int part;

		internal SceneNode(ulong id, string name, SceneNode parent, Transform_d transform, int part)
		{
			Id = id;
			Name = name;
			Parent = parent;
			Transform = transform;
			this.part = part;
		}
	}

	/// <summary>
	/// One part of the scene (a model, a reference, a point cloud). What is added is written at once
	/// to parts/&lt;index&gt;.txt of the project; a part that gets nothing has no file.
	/// </summary>
	public class ScenePart
	{
		readonly string root, file;
		readonly Dictionary<Guid, int> materials = new Dictionary<Guid, int>();
		readonly HashSet<Guid> textures = new HashSet<Guid>();
		int linkers;
		StreamWriter w;

		public readonly string DocId, Name;
		public readonly SceneNode Node;

		internal ScenePart(string root, string docId, string name, SceneNode node)
		{
			DocId = docId;
			Name = name;
			Node = node;
			this.root = root;
			file = Path.Combine(root, "parts", node.part + ".txt");
		}

		void Write(params object[] items)
		{
			Items(items);
		}

		void Items(IEnumerable<object> items)
		{
			(w ?? (w = new StreamWriter(file))).WriteLine(Utils.Line(items));
		}

		// A material is stored once per part, by id; the answer is its index.
		public int Add(SceneMaterial m)
		{
			if (!materials.TryGetValue(m.Id, out int i))
			{
				materials[m.Id] = i = materials.Count;
				var d = m.data;
				Write("material", i, m.Id, d.name, d.diffuse_color.x, d.diffuse_color.y, d.diffuse_color.z,
					d.glossiness, d.transparency, d.diffuse_map_id, d.scale.x, d.scale.y, d.bump_map_id);
			}
			return i;
		}

		// The texture file is copied into the project's textures folder.
		public void Add(SceneTexture t)
		{
			if (t.path == null || !textures.Add(t.Id))
				return;
			var name = Path.Combine("textures", t.Id + Path.GetExtension(t.path));
			Directory.CreateDirectory(Path.Combine(root, "textures"));
			File.Copy(t.path, Path.Combine(root, name), true);
			Write("texture", t.Id, name.Replace('\\', '/'));
		}

		// The answer is the linker's index, which AddMesh takes.
		public int Add(vMaterialLinker l)
		{
			Items(new object[] { "linker", linkers }.Concat(l.Materials.Cast<object>()));
			return linkers++;
		}

		// A node under the part's node, e.g. for one CAD element (id = its element id).
		public SceneNode AddNode(ulong id, string name)
		{
			Write("node", id, name);
			return new SceneNode(id, name, Node, null, Node.part);
		}

		public void AddMesh(vMesh mesh, int linker, SceneNode node = null)
		{
			Write("mesh", (node ?? Node).Id, linker, mesh.Id, (int)mesh.data.topology, mesh.IsFar ? 1 : 0);
			Items(new object[] { "p" }.Concat(mesh.Positions.SelectMany(p => new object[] { p.x, p.y, p.z })));
			Items(new object[] { "i" }.Concat(mesh.Indexes.Cast<object>()));
			Items(new object[] { "s" }.Concat(mesh.data.surfaces.SelectMany(s => new object[] { s.first_face, s.face_count, (int)s.topology })));
		}

		// Further calls are harmless; on cancel the project drops the whole folder at its Close.
		public void Close(bool cancel)
		{
			w?.Close();
		}
	}
}
