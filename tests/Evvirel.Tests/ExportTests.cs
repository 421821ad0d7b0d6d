/*
 * Writes a small set of text design files into a temporary folder, opens the root one through
 * Utilities.ComApp, runs Export.DoExport into dir/project and checks what lands there: the part
 * lines of project.txt, attributes.txt, planes.txt, the sheet files, per-part node files, the
 * thumbnail and merge.bin. Open has to run before Run, because Run exports whatever design is
 * open. Run builds a fresh ServiceClient and gives DoExport a ProgressBar, whose Result it
 * returns. Read and Parts only look at the files the last Run left in the project folder, and
 * Dispose removes the whole temporary folder.
 */
using System;
using System.IO;
using System.Linq;
using Bentley.Interop.MicroStationDGN;
using Bentley.MstnPlatformNET.InteropServices;
using DorviLin;
using vim;
using Xunit;

// Export and ServiceClient.Singleton are static: no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Evvirel.Tests
{
	// Export and re-export and their rules: Export.DoExport on a design written here.
	[Collection("Export")]
	public class ExportTests : IDisposable
	{
		/// <summary>
		/// The root design that most tests open. Level B is listed with 0.5, and model Root carries
		/// origin 1000,2000,3000. Cell 4 holds box 5 on level 1 and box 6 on level 2. Pointcloud 8
		/// names a file Open never writes, reference 11 is not displayed, and S is a sheet model.
		/// The tests below take their expectations from these entries.
		/// </summary>
		const string Root = @"level 1 A
level 2 B 0.5
model Root 3d uor=1 origin=1000,2000,3000
box 1 level=1 color=000000ff box=0,0,0,1000,1000,1000
box 2 color=4013458b box=0,0,0,1000,1000,1000
box 3 level=2 color=00ff0000 box=0,0,0,1000,1000,1000
cell 4
box 5 level=1 color=000000ff box=0,0,0,10,10,10 in=4
box 6 level=2 color=00ff0000 box=0,0,0,10,10,10 in=4
pointcloud 7 file=pts.pts
pointcloud 8 file=none.pts
ref 9 file=b.dgn model=B logical=One at=2000,0,0
ref 10 file=b.dgn model=B logical=Two
ref 11 file=b.dgn model=B logical=Hidden displayed=0
model S sheet
box 20 box=0,0,0,420,297,0
";
		/// <summary>
		/// Model B refers back to root.dgn, so following references from the root runs into a
		/// cycle; ReferencesOnceRepeatLinkedCycleStopsHiddenSkipped expects no second root part
		/// from it.
		/// </summary>
		const string B = "model B 3d uor=1\nbox 30 box=0,0,0,1,1,1\nref 31 file=root.dgn\n";

		/// <summary>
		/// A new GUID per instance, and xUnit builds one instance per test, so no two tests share
		/// files.
		/// </summary>
		readonly string dir = Path.Combine(Path.GetTempPath(), "export-tests-" + Guid.NewGuid().ToString("N"));
		string Project => Path.Combine(dir, "project");

		public void Dispose()
		{
			Directory.Delete(dir, true);
		}

		void Open(string folder, string b = B, string root = Root)
		{
			Directory.CreateDirectory(folder);
			File.WriteAllText(Path.Combine(folder, "root.dgn"), root);
			File.WriteAllText(Path.Combine(folder, "b.dgn"), b);
			// Only pts.pts is written, so pointcloud 8 (none.pts) has no file;
			// PointCloudsOnlyWithTheirFile expects the points 1 2 3 and 4 5 6 back as 0.001 to
			// 0.006, without the trailing 100.
			File.WriteAllText(Path.Combine(folder, "pts.pts"), "2\n1 2 3\n4 5 6 100\n");
			Utilities.ComApp.OpenDesignFile(Path.Combine(folder, "root.dgn"), false, MsdV7Action.AskUser);
		}

		amazon.lib.ResultInfo Run(Action<vib.ProgressAsyncInterface> update = null)
		{
			new ServiceClient(new AppCadMasterClient(new AppConfig()));
			var args = new ExportArgs { project_path = Project, export_params = new ExportArgs.ExportParams { model3d = true, sheets = true, point_cloud = true } };
			var pb = new ProgressBar(new RPC.ProgressAsync(update) { Threshold = -1 });
			Export.DoExport(args, pb);
			return pb.Result;
		}

		string Read(string file) => File.ReadAllText(Path.Combine(Project, file));

		// project.txt's part lines: index, parent, id, doc id, name, node name, matrix, origin
		string[][] Parts() => Read("project.txt").Split('\n').Select(l => l.Split('\t')).Where(w => w[0] == "part").ToArray();

		[Fact]
		public void ExportWritesTheProject()
		{
			Open(Path.Combine(dir, "d"));
			Run();
			// the root part: no parent, moved by the global origin in scene units
			var root = Parts()[0];
			// Fields are positional after the leading part tag: 2 is the parent, 5 the name, 16 to
			// 18 the origin, so origin=1000,2000,3000 with uor=1 comes back as -1,-2,-3.
			Assert.Equal(new[] { "-1", "root.dgn", "-1", "-2", "-3" }, new[] { root[2], root[5], root[16], root[17], root[18] });
			Assert.Contains("Model\tRoot", Read("attributes.txt"));
			// One sheet line for model S, the only sheet model, numbered 1, with png and pdf paths
			// built from the root file name.
			Assert.Equal("sheet\t1\tS\tsheets/root-1.png\tsheets/root-1.pdf", Read("planes.txt").Trim());
			Assert.StartsWith("plot root.dgn S", Read("sheets/root-1.dwf"));
			Assert.True(File.Exists(Path.Combine(Project, "thumbnail.png")));
			// merge.bin lists only what was exported: none.pts, which GetMergeData still reports
			// before an export, is absent, and so is the undisplayed reference Hidden.
			Assert.Equal(new[] { "root.dgn", "root.dgn/PointCloudsForModel pts.pts", "root.dgn/One, b.dgn", "root.dgn/Two, b.dgn" },
				CadMergeData.Deserialize(File.ReadAllBytes(Path.Combine(Project, "merge.bin"))).models.Select(m => string.Join("/", m.path)));
		}

		[Fact]
		public void ReferencesOnceRepeatLinkedCycleStopsHiddenSkipped()
		{
			Open(Path.Combine(dir, "d"));
			Run();
			var parts = Parts();
			// Every child part has the root, index 0, as parent; Hidden is missing because of
			// displayed=0, and B's reference back to root.dgn adds no part.
			Assert.Equal(new[] { "root.dgn -1", "PointCloudsForModel pts.pts 0", "One, b.dgn 0", "Two, b.dgn 0" }, parts.Select(p => p[5] + " " + p[2]));
			// One's origin: at=2000,0,0 is scaled the same way as the root's origin, giving 2,0,0.
			Assert.Equal(new[] { "2", "0", "0" }, parts[2].Skip(16));
			Assert.Contains("node\t30\tDisplayableElement 30", Read("parts/2.txt"));
			// Two links the same model B as One, so it gets a part line but no parts file of its
			// own.
			Assert.False(File.Exists(Path.Combine(Project, "parts/3.txt")));
			Assert.Contains("Logical name\tOne", Read("attributes.txt"));
		}

		[Fact]
		public void ElementsByLevelCellsByLastChildUnleveledLast()
		{
			Open(Path.Combine(dir, "d"));
			Run();
			var lines = Read("parts/0.txt").Split('\n').Select(l => l.Split('\t')).ToArray();
			// Nodes come grouped by level, A then B, with the unleveled element 2 last; cell 4
			// sorts under B because its last child, box 6, is on level 2.
			Assert.Equal(new[] { "A: DisplayableElement 1", "B: DisplayableElement 3", "B: CellHeaderElement 4", "DisplayableElement 2" }, lines.Where(w => w[0] == "node").Select(w => w[2]));
			// TBGR colors (red in the low byte); level B's transparency for an opaque color; the cell's two children are two surfaces
			Assert.Contains(lines, w => w[0] == "material" && w[6] == "1" && w[8] == "0.5");
			// Box 2's 4013458b splits into T 0x40, B 0x13, G 0x45, R 0x8b; each is divided by 255
			// and written as red, green, blue, then 0, then 0x40/255 = 0.2509804.
			Assert.Contains(lines, w => w[0] == "material" && string.Join(" ", w.Skip(4).Take(5)) == "0.5450981 0.2705882 0.07450981 0 0.2509804");
			Assert.Equal("s\t0\t12\t0\t12\t12\t0", Read("parts/0.txt").Split('\n').Where(l => l.StartsWith("s\t")).ElementAt(2));
		}

		[Fact]
		public void PointCloudsOnlyWithTheirFile()
		{
			Open(Path.Combine(dir, "d"));
			Run();
			// The design lists cloud 8, but its none.pts does not exist, so it yields no part.
			Assert.DoesNotContain(Parts(), p => p[5].Contains("none.pts"));
			var cloud = Read("parts/1.txt").Split('\n');
			Assert.Equal("1", cloud.First(l => l.StartsWith("mesh")).Split('\t')[4]);
			// Points are scaled by 0.001, and the fourth value on the second point line is
			// dropped.
			Assert.Equal("p\t0.001\t0.002\t0.003\t0.004\t0.005\t0.006", cloud.First(l => l.StartsWith("p")));
		}

		[Fact]
		public void ARepeatedCloudLeavesTheNextCloudAndThePaths()
		{
			// Cloud 8 gives way to a second cloud on pts.pts (12) and to one on b.pts (13); b.pts
			// is a copy made on the next line.
			Open(Path.Combine(dir, "d"), B, Root.Replace("pointcloud 8 file=none.pts", "pointcloud 12 file=pts.pts\npointcloud 13 file=b.pts"));
			File.Copy(Path.Combine(dir, "d", "pts.pts"), Path.Combine(dir, "d", "b.pts"));
			// The merge paths are read before the export so that merge.bin can be compared against
			// them afterwards.
			var paths = MicroStationLinkMerger.GetMergeData().models.Select(m => string.Join("/", m.path)).ToArray();
			Run();
			// Both pts.pts clouds become parts, and b.pts still follows them rather than being
			// dropped.
			Assert.Equal(new[] { "root.dgn", "pts.pts", "pts.pts", "b.pts", "One, b.dgn", "Two, b.dgn" }, Parts().Select(p => p[5].Replace("PointCloudsForModel ", "")));
			Assert.Equal(paths, CadMergeData.Deserialize(File.ReadAllBytes(Path.Combine(Project, "merge.bin"))).models.Select(m => string.Join("/", m.path)));
		}

		[Fact]
		public void CancelLeavesNoProject()
		{
			Open(Path.Combine(dir, "d"));
			Run(p =>
			{
				// Requests a cancel at the first report with progress above zero.
				if (p.Get(out _) > 0)
					p.CancelRequest();
			});
			// After a cancel, neither the project folder nor a project.new folder remains.
			Assert.False(Directory.Exists(Project));
			Assert.False(Directory.Exists(Project + ".new"));
		}

		[Fact]
		public void AFailedExportIsAnErrorAndLeavesNoProject()
		{
			Open(Path.Combine(dir, "d"));
			// A first line of non-numbers makes the point file unreadable for the export.
			File.WriteAllText(Path.Combine(dir, "d", "pts.pts"), "x y z\n1 2 3\n");
			// The failed export reports Error through the ProgressBar's result and, as with a
			// cancel, leaves no project behind.
			Assert.Equal(amazon.lib.Result.Error, Run()?.result);
			Assert.False(Directory.Exists(Project));
		}

		[Fact]
		public void MergeDataPathsAndAModelKeepsItsId()
		{
			Open(Path.Combine(dir, "d"));
			// Before any export, the merge data lists none.pts too and leaves out Hidden.
			Assert.Equal(new[] { "root.dgn", "root.dgn/PointCloudsForModel pts.pts", "root.dgn/PointCloudsForModel none.pts", "root.dgn/One, b.dgn", "root.dgn/Two, b.dgn" },
				MicroStationLinkMerger.GetMergeData().models.Select(m => string.Join("/", m.path)));
			Run();
			// Part 2 is reference One to model B.
			var first = Parts()[2];

			// B becomes the second model of its file: a new doc id, the same path
			Open(Path.Combine(dir, "e"), "model X 3d\n" + B);
			Run();
			var second = Parts()[2];
			// The second Run exports folder e into the same project path: field 4, the doc id,
			// must change, while field 3, the id, must stay the same.
			Assert.NotEqual(first[4], second[4]);
			Assert.Equal(first[3], second[3]);
		}
	}
}
