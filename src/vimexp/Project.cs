using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using amazon.lib;
using vim;

namespace vimexp
{
	/// <summary>
	/// Writes an export into the folder that ExportArgs.project_path names. Everything goes first
	/// into a folder beside it (name + ".new"), which Close moves into place on commit and deletes on
	/// cancel, so an earlier project stays as it was until the new one is whole. Layout:
	/// project.txt (header, then one "part" line per scene part), parts/&lt;index&gt;.txt (ScenePart),
	/// attributes.txt (EntityStorage), merge.bin (CadMergeData with each model's id in cadModelId),
	/// planes.txt (VSHEETS), textures/.
	/// </summary>
	public class Project
	{
		public class ExportContext
		{
			public string AuthoringToolName;
			public string CadModelFilePath;
			public string CadModelName;
			public ExportArgs ExportArgs;
			public SceneDescData SceneDesc;
			public SiteLocation SiteLocation;
		}

		const string MergeFile = "merge.bin";

		readonly ExportContext context;
		readonly ILinkMerger merger;
		readonly EntityStorage storage;
		readonly List<ScenePart> parts = new List<ScenePart>();
		readonly CadMergeData mergeData = new CadMergeData { models = new List<CadModelMergeData>() };

		// The project folder, and the folder written now (thumbnail, previews go here too).
		public readonly string Folder, WorkFolder;

		public EntityExport nodesEntities;
		public Evvirel.VSHEETS planesExp;

		// (0..1, what is being committed) while Close commits.
		public event Action<float, string> OnProgress;

		Project(ExportContext context, Func<EntityStorage, EntityExport> entities, ILinkMergerFactory mergers)
		{
			this.context = context;
			Folder = Path.GetFullPath(context.ExportArgs.project_path).TrimEnd(Path.DirectorySeparatorChar);
			WorkFolder = Folder + ".new";
			if (Directory.Exists(WorkFolder))
				Directory.Delete(WorkFolder, true);
			Directory.CreateDirectory(Path.Combine(WorkFolder, "parts"));

			var previous = Path.Combine(Folder, MergeFile);
			merger = mergers?.CreateLinkMerger(File.Exists(previous) ? CadMergeData.Deserialize(File.ReadAllBytes(previous)) : null);
			storage = new EntityStorage(Path.Combine(WorkFolder, "attributes.txt"));
			nodesEntities = entities?.Invoke(storage);
		}

		public static Project OpenProject(ExportContext context, Func<EntityStorage, EntityExport> entities, ILinkMergerFactory mergers)
		{
			return new Project(context, entities, mergers);
		}

		public static ulong GetEvvirelIdFromSceneId(ulong sceneId)
		{
			return Hash.Long(BitConverter.GetBytes(sceneId));
		}

		/// <summary>
		/// The merger gives the part's node its id (kept from the previous export where its merge data
		/// is found); the node's entity is opened and exportAttributes writes its attributes.
		/// The last four arguments are false/null at every call site and unused.
		/// </summary>
		public ScenePart CreateScenePart(string docId, string name, SceneNode parent, Transform_d transform, string nodeName,
			CadModelMergeData modelMergeData, Action<EntityStorage, ulong> exportAttributes,
			bool reserved1, object reserved2, bool reserved3, object reserved4)
		{
			var link = new VimedTreeNode { source_id = ulong.TryParse(docId, out var sceneId) ? sceneId : Hash.Long(docId) };
			ulong id = GetEvvirelIdFromSceneId(link.source_id);
			merger?.UpdateLink(modelMergeData, link, out id);
			if (modelMergeData != null && !mergeData.models.Exists(m => m.path.SequenceEqual(modelMergeData.path)))
			{
				modelMergeData.cadModelId = id.ToString();
				mergeData.models.Add(modelMergeData);
			}

			var part = new ScenePart(WorkFolder, docId, name, new SceneNode(id, nodeName, parent, transform, parts.Count));
			parts.Add(part);
			nodesEntities?.BeginEntity(id);
			exportAttributes?.Invoke(storage, id);
			return part;
		}

		public ResultInfo Close(bool cancel, bool model3d)
		{
			try
			{
				for (int i = 0; i < parts.Count; i++)
				{
					OnProgress?.Invoke(0.8f * i / parts.Count, parts[i].Name);
					parts[i].Close(cancel);
				}
				storage.Close();
				if (cancel)
				{
					Directory.Delete(WorkFolder, true);
					return new ResultInfo(Result.Canceled, null, null);
				}

				OnProgress?.Invoke(0.8f, "project");
				WriteTree(model3d);
				File.WriteAllBytes(Path.Combine(WorkFolder, MergeFile), CadMergeData.SerializeToBytes(mergeData));
				WritePlanes();

				OnProgress?.Invoke(0.9f, "commit");
				var old = Folder + ".old";
				if (Directory.Exists(old))
					Directory.Delete(old, true);
				if (Directory.Exists(Folder))
					Directory.Move(Folder, old);
				Directory.Move(WorkFolder, Folder);
				if (Directory.Exists(old))
					Directory.Delete(old, true);
				OnProgress?.Invoke(1, "done");
				return new ResultInfo(Result.Ok, null, null);
			}
			catch (Exception e)
			{
				Log.Write("Project.Close failed: {0}", e);
				if (Directory.Exists(WorkFolder))
					Directory.Delete(WorkFolder, true);
				return new ResultInfo(Result.Error, e.Message, null);
			}
		}

		// model3d 0 says the scene holds the tree without geometry (a sheets-only export).
		void WriteTree(bool model3d)
		{
			var c = context;
			var lines = new List<object[]>
			{
				new object[] { "tool", c.AuthoringToolName },
				new object[] { "file", c.CadModelFilePath },
				new object[] { "model", c.CadModelName },
				new object[] { "model3d", model3d ? 1 : 0 },
				new object[] { "scale", c.SceneDesc?.scale ?? 1 },
				new object[] { "site", c.SiteLocation?.latitude ?? 0, c.SiteLocation?.longitude ?? 0, c.SiteLocation?.elevation ?? 0 }
			};
			foreach (var p in parts)
			{
				var n = p.Node;
				var t = n.Transform ?? Transform_d.CreateIdentity();
				lines.Add(new object[] { "part", n.part, n.Parent?.part ?? -1, n.Id, p.DocId, p.Name, n.Name }
					.Concat(t.Matrix.Cast<object>()).Concat(new object[] { t.Orig.x, t.Orig.y, t.Orig.z }).ToArray());
			}
			File.WriteAllLines(Path.Combine(WorkFolder, "project.txt"), lines.Select(Utils.Line));
		}

		// Viewpoints: name and camera (eye, target, up, fov); sheets: id, name and the preview and
		// PDF files relative to the project folder.
		void WritePlanes()
		{
			var lines = new List<object[]>();
			if (planesExp != null)
			{
				foreach (var v in planesExp.viewPoints)
				{
					var cam = v.camera;
					lines.Add(new object[] { "view", v.name }.Concat(new[] { cam.eye, cam.target, cam.up }
						.SelectMany(p => new object[] { p.x, p.y, p.z })).Concat(new object[] { cam.fov }).ToArray());
				}
				foreach (var s in planesExp.sheets)
					lines.Add(new object[] { "sheet", s.id, s.name, Relative(s.preview), Relative(s.pdf) });
			}
			File.WriteAllLines(Path.Combine(WorkFolder, "planes.txt"), lines.Select(Utils.Line));
		}

		string Relative(string path)
		{
			return path == null ? "" : vib.Utils.SafeMakeRelativePath(WorkFolder, path).Replace('\\', '/');
		}
	}
}
