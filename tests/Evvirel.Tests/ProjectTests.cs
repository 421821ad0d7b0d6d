/*
 * Exercises the export library: the hash, the order of a tree walk, and a project written,
 * reopened and written again. On re-export the link merger pairs models by path, so they keep
 * their ids; a cancelled close leaves nothing new behind. Each test instance works in its own temp
 * folder, which Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using vim;
using vimexp;
using Xunit;

namespace Evvirel.Tests
{
	public class ProjectTests : IDisposable
	{
		class Tree : TreeTraverser<string>
		{
			/// <summary>
			/// Roots a and d; a has b and c, b has x, and every other node has none.
			/// </summary>
			public Tree() : base(new[] { "a", "d" }) { }
			protected override IEnumerable<string> GetChildren(string n) => n == "a" ? new[] { "b", "c" } : n == "b" ? new[] { "x" } : new string[0];
		}

		class PathMerger : LinkMergerBase
		{
			public PathMerger(CadMergeData d) : base(d) { }
			protected override string GetModelName(CadModelMergeData md) => vib.Extensions.ToPathString(md.path);
			/// <summary>
			/// Finds an earlier model by its full path, so a re-export pairs models with the same
			/// path whatever their new scene id.
			/// </summary>
			protected override CadModelMergeData FindMergeDataByTag(CadModelMergeData tag) => MergeData?.models.Find(m => m.path.SequenceEqual(tag.path));
			protected override void UpdateLinkImpl(CadModelMergeData md, VimedTreeNode link) { }
		}

		class Factory : ILinkMergerFactory
		{
			public CadMergeData seen;
			/// <summary>
			/// Records the merge data the project passes, which stays null when no earlier export
			/// exists.
			/// </summary>
			public ILinkMerger CreateLinkMerger(CadMergeData d) { seen = d; return new PathMerger(d); }
		}

		class Attributes : EntityExport
		{
			public Attributes(EntityStorage s) : base(s) { }
			public void Name(ulong id) => AddAttribute(id, "name", "n" + id);
		}

		readonly string Dir = Path.Combine(Path.GetTempPath(), "vx-tests-" + System.Guid.NewGuid().ToString("N"));

		public void Dispose()
		{
			if (Directory.Exists(Dir))
				Directory.Delete(Dir, true);
		}

		static Project Open(string folder, Factory f) => Project.OpenProject(new Project.ExportContext { CadModelName = "root", ExportArgs = new ExportArgs { project_path = folder } },
			s => new Attributes(s), f);

		static ScenePart Part(Project p, string docId, SceneNode parent, params string[] path)
		{
			// The part and its model are named after the last path element; the callback gives
			// each entity the attribute "n" plus its id through Attributes.
			var part = p.CreateScenePart(docId, path.Last(), parent, Transform_d.CreateIdentity(), path.Last(),
				new CadModelMergeData { name = path.Last(), path = path.ToList() }, (s, id) => ((Attributes)p.nodesEntities).Name(id), false, null, false, null);
			return part;
		}

		[Fact]
		public void HashIsFnv1a64AndStable()
		{
			Assert.Equal(0xE71FA2190541574BUL, Hash.Long("abc"));
			Assert.Equal(Hash.Long("abc"), Hash.Long(new byte[] { 97, 98, 99 }));
			// Int xors the two 32-bit halves of the 64-bit hash: 0xE71FA219 ^ 0x0541574B.
			Assert.Equal(0xE71FA219U ^ 0x0541574BU, Hash.Int("abc"));
			Assert.NotEqual(Hash.Int("abc"), Hash.Int("abc", 7));
		}

		[Fact]
		public void TraversalEntersBeforeChildrenAndLeavesAfterThem()
		{
			var log = new List<string>();
			var t = new Tree();
			// Returning false for b skips its child x, but b is still left, giving a, b, leave b,
			// c, leave c, leave a, d, leave d.
			t.OnNodeEnter += n => { log.Add(n); return n != "b"; };
			t.OnNodeLeave += () => log.Add("-");
			t.Traverse();
			Assert.Equal("a b - c - - d -", string.Join(" ", log));
		}

		[Fact]
		public void ReExportKeepsEachModelsIdByItsPath()
		{
			var folder = Path.Combine(Dir, "keep");
			var f = new Factory();
			var p = Open(folder, f);
			var root = Part(p, "1", null, "R");
			var a = Part(p, "2", root.Node, "R", "A");
			p.nodesEntities.DoneEntity();
			p.nodesEntities.DoneEntity();
			// With no earlier export the factory is never called, so seen stays null.
			Assert.True(p.Close(false, true).IsOk);
			Assert.Null(f.seen);
			// A's id comes from its scene id 2.
			Assert.Equal(Project.GetEvvirelIdFromSceneId(2), a.Node.Id);
			Assert.Contains($"{a.Node.Id}\tname\tn{a.Node.Id}", File.ReadAllLines(Path.Combine(folder, "attributes.txt")));
			Assert.Equal(2, File.ReadAllLines(Path.Combine(folder, "project.txt")).Count(l => l.StartsWith("part\t")));

			p = Open(folder, f);
			root = Part(p, "1", null, "R");
			// The same path R/A under the new scene id 3 keeps the first export's id; B is new and
			// takes its id from scene id 4.
			var a2 = Part(p, "3", root.Node, "R", "A");
			var b = Part(p, "4", root.Node, "R", "B");
			Assert.True(p.Close(false, true).IsOk);
			// The merge data from the first export holds both models, R and A.
			Assert.Equal(2, f.seen.models.Count);
			Assert.Equal(a.Node.Id, a2.Node.Id);
			Assert.Equal(Project.GetEvvirelIdFromSceneId(4), b.Node.Id);
			var merged = CadMergeData.Deserialize(File.ReadAllBytes(Path.Combine(folder, "merge.bin")));
			// merge.bin stores A's id as its cadModelId.
			Assert.Equal(a.Node.Id.ToString(), merged.models.Single(m => m.name == "A").cadModelId);
		}

		[Fact]
		public void CancelledCloseLeavesNoProjectOrTheEarlierOne()
		{
			var folder = Path.Combine(Dir, "cancel");
			var p = Open(folder, new Factory());
			Part(p, "1", null, "R");
			// Close with a first argument of true reports Canceled and leaves no folder.
			Assert.Equal(amazon.lib.Result.Canceled, p.Close(true, true).result);
			Assert.False(Directory.Exists(folder));

			p = Open(folder, new Factory());
			Part(p, "1", null, "R");
			p.Close(false, true);
			var before = File.ReadAllText(Path.Combine(folder, "project.txt"));

			p = Open(folder, new Factory());
			Part(p, "5", null, "Other");
			// Cancelling over an existing project leaves its project.txt as it was.
			Assert.False(p.Close(true, true).IsOk);
			Assert.Equal(before, File.ReadAllText(Path.Combine(folder, "project.txt")));
			// No other folder whose name starts with the project's path remains beside it.
			Assert.Equal(new[] { folder }, Directory.GetDirectories(Dir).Where(d => d.StartsWith(folder)));
		}
	}
}
