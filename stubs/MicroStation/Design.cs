// Stand-in for MicroStation's DGN file reader: reads the stand-in's plain text design file.
// One item a line; '#' starts a comment; words split on blanks; key=value words in any order.
//   level <id> <name> [transparency 0..1]                      levels of the file (ids from 1)
//   model <name> 3d|2d|sheet [origin=x,y,z] [uor=<UORs per sub unit>]   the lines below belong to it
//   box|cell|pointcloud|raster <id> [level=<id>] [color=<hex>] [fill=<hex>] [box=x0,y0,z0,x1,y1,z1]
//       [file=<path>] [in=<cell id>]   colors are the uint the host hands out (TTBBGGRR);
//       no level= means LevelId.Invalid; file= (point cloud, raster) becomes the Description; in= makes a cell child
//   ref <id> file=<design> [model=<name>] [logical=<name>] [displayed=0] [at=x,y,z]   a reference
//   view <number> <name> [model=<name>] [active] [eye=x,y,z target=x,y,z up=x,y,z lens=<degrees>]   eye= turns the camera on;
//       views of the active view group; the first or the one marked active is active
// Paths are relative to the design file; coordinates are in UORs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;

namespace Bentley.DgnPlatformNET
{
	static class Design
	{
		// the files read since the active design was opened, so a file referenced twice is one object
		internal static readonly Dictionary<string, DgnFile> loaded = new Dictionary<string, DgnFile>();

		internal static DgnFile Load(string path)
		{
			path = Path.GetFullPath(path);
			if (loaded.TryGetValue(path, out var f))
				return f;

			f = loaded[path] = new DgnFile { path = path };
			string dir = Path.GetDirectoryName(path);
			var group = f.viewGroups.active;
			DgnModel m = null;
			foreach (var line in File.ReadAllLines(path))
			{
				var w = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				if (w.Length == 0)
					continue;

				var kv = w.Where(x => x.Contains('=')).ToDictionary(x => x.Substring(0, x.IndexOf('=')), x => x.Substring(x.IndexOf('=') + 1));
				string S(string k) => kv.TryGetValue(k, out var v) ? v : null;
				double[] N(string k) => S(k)?.Split(',').Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
				DPoint3d P(string k, DPoint3d d) => N(k) is double[] n ? new DPoint3d(n[0], n[1], n[2]) : d;
				uint Hex(string k) => S(k) == null ? 0 : uint.Parse(S(k), NumberStyles.HexNumber);

				switch (w[0])
				{
					case "level":
						f.levels.levels.Add(new LevelHandle { LevelId = new LevelId { id = int.Parse(w[1]) }, name = w[2], Transparency = w.Length > 3 ? double.Parse(w[3], CultureInfo.InvariantCulture) : 0 });
						break;
					case "model":
						m = new DgnModel { file = f, id = f.models.Count, name = w[1], is3d = w[2] == "3d", type = w[2] == "sheet" ? DgnModelType.Sheet : DgnModelType.Normal,
							info = new ModelInfo { GlobalOrigin = P("origin", default), UorPerSub = N("uor")?[0] ?? 1 } };
						f.models.Add(m);
						break;
					case "view":
						var v = new ViewInformation { number = int.Parse(w[1]), name = w[2], model = S("model") == null ? f.models[0] : f.models.Find(x => x.name == S("model")),
							camera = S("eye") != null, eye = P("eye", default), target = P("target", default), up = P("up", new DPoint3d(0, 0, 1)), lens = N("lens")?[0] ?? 60 };
						group.views.Add(v);
						if (group.views.Count == 1 || w.Contains("active"))
							group.activeView = v.number;
						break;
					case "ref":
						m.attachments.Add(new DgnAttachment { id = long.Parse(w[1]), file = S("file"), path = Path.Combine(dir, S("file")), modelName = S("model"), logical = S("logical"),
							displayed = S("displayed") != "0", transform = new DTransform3d { rowX = new DPoint3d(1, 0, 0), rowY = new DPoint3d(0, 1, 0), rowZ = new DPoint3d(0, 0, 1), translation = P("at", default) } });
						break;
					default:
						Element e = w[0] == "box" ? new DisplayableElement() : w[0] == "cell" ? new CellHeaderElement() : w[0] == "pointcloud" ? new PointCloudElement()
							: w[0] == "raster" ? new RasterFrameElement() : throw new FormatException($"{path}: unknown line: {line}");
						e.id = long.Parse(w[1]);
						e.model = m;
						e.level = new LevelId { id = S("level") == null ? 0 : int.Parse(S("level")) };
						e.color = Hex("color");
						e.fill = Hex("fill");
						e.box = N("box");
						e.description = S("file") == null ? null : Path.Combine(dir, S("file"));
						(S("in") == null ? m.elements : DgnModel.Find(m.elements, long.Parse(S("in"))).children).Add(e);
						break;
				}
			}
			// every design has views: one without view lines gets view 1 on its first model
			if (group.views.Count == 0)
			{
				group.views.Add(new ViewInformation { number = 1, name = "1", model = f.models[0], up = new DPoint3d(0, 0, 1), lens = 60 });
				group.activeView = 1;
			}
			return f;
		}
	}
}
