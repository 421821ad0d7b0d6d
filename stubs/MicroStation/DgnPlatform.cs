// Stand-in for MicroStation's .NET API (Bentley.GeometryNET, Bentley.DgnPlatformNET and .Elements): the in-memory design that Design.cs reads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Bentley.DgnPlatformNET.Elements;
using Bentley.GeometryNET;

namespace Bentley.GeometryNET
{
	public struct DPoint3d
	{
		public double X, Y, Z;

		public DPoint3d(double x, double y, double z)
		{
			X = x; Y = y; Z = z;
		}

		public override string ToString() => $"{X},{Y},{Z}";
	}

	public struct DTransform3d
	{
		// rows of the 3x3 matrix, then the translation
		internal DPoint3d rowX, rowY, rowZ, translation;

		public DPoint3d RowX => rowX;
		public DPoint3d RowY => rowY;
		public DPoint3d RowZ => rowZ;
		public DPoint3d Translation => translation;
	}
}

namespace Bentley.DgnPlatformNET
{
	public enum StatusInt { Success, Error }

	[Flags]
	public enum DgnModelSections { GraphicElements = 4, All = 15 }

	public enum DgnModelType { Normal, Sheet }

	public enum MapUnits { Feet }

	public enum ProjectionAttachmentType { None }

	public class DisplayPath { }

	public class ElementAgendaDisplayable { }

	public class Material { }

	public class MaterialProjectionParameters { }

	public struct ElementId
	{
		internal long id;

		public static explicit operator long(ElementId e) => e.id;
	}

	public struct LevelId
	{
		internal int id;

		public static LevelId Invalid => default;
		public static bool operator ==(LevelId a, LevelId b) => a.id == b.id;
		public static bool operator !=(LevelId a, LevelId b) => a.id != b.id;
		public override bool Equals(object o) => o is LevelId l && l.id == id;
		public override int GetHashCode() => id;
	}

	public class LevelHandle
	{
		internal string name;

		public string Name => name;
		public LevelId LevelId { get; internal set; }
		public double Transparency { get; internal set; }
	}

	public class FileLevelCache
	{
		internal readonly List<LevelHandle> levels = new List<LevelHandle>();

		public IEnumerable<LevelHandle> GetHandles() => levels;
		public LevelHandle GetLevel(LevelId id, bool flag) => levels.Find(l => l.LevelId == id);
	}

	public class ElementDisplayParameters
	{
		// the stand-in's elements carry true colors only
		public ElementDisplayParameters(Element e)
		{
			LineColorTBGR = LineColor = e.color;
			Level = e.level;
		}

		public bool IsLineColorTBGR => true;
		public uint LineColorTBGR { get; }
		public uint LineColor { get; }
		public LevelId Level { get; }
	}

	public class ElementMatSymbology
	{
		public ElementMatSymbology(Element e)
		{
			FillColor = e.fill;
		}

		public uint FillColor { get; }
	}

	// The stand-in's designs attach no materials.
	public class MaterialPropertiesExtension
	{
		public ProjectionAttachmentType FindMaterialProjection() => ProjectionAttachmentType.None;
		public Material FindMaterialAttachment(DgnModelRef modelRef) => null;

		public void GetMaterialProjectionParameters(ProjectionAttachmentType type, MapUnits units, out MaterialProjectionParameters p)
		{
			p = new MaterialProjectionParameters();
		}
	}

	public class ModelInfo
	{
		public DPoint3d GlobalOrigin { get; internal set; }
		public double UorPerSub { get; internal set; }
	}

	public class ModelIndex
	{
		public DgnModelType ModelType { get; internal set; }
		public string Name { get; internal set; }
		public int Id { get; internal set; }
	}

	public class DgnFile
	{
		internal string path;
		internal readonly List<DgnModel> models = new List<DgnModel>();
		internal readonly FileLevelCache levels = new FileLevelCache();
		internal readonly ViewGroupCollection viewGroups = new ViewGroupCollection();

		public string GetFileName() => path;
		public IEnumerable<ModelIndex> GetModelIndexCollection() => models.Select(m => new ModelIndex { ModelType = m.type, Name = m.name, Id = m.id });
		public ViewGroupCollection GetViewGroups() => viewGroups;

		// sheet output: a plain text plot of the model's elements (one box a line, in UORs)
		public void PlotToFile(int modelId, string file)
		{
			var m = models.Find(x => x.id == modelId);
			File.WriteAllLines(file, new[] { $"plot {Path.GetFileName(path)} {m.name}" }.Concat(m.elements.Where(e => e.box != null).Select(e => $"box {e.id} {string.Join(",", e.box)}")));
		}
	}

	public class ViewGroupCollection
	{
		internal readonly ViewGroup active = new ViewGroup();

		public ViewGroup GetActive() => active;
	}

	public class ViewGroup
	{
		internal readonly List<ViewInformation> views = new List<ViewInformation>();
		internal int activeView;

		public ViewInformation GetViewInformation(int number) => views.Find(v => v.number == number);
	}

	public unsafe class ViewInformation
	{
		internal int number;
		internal string name;
		internal DgnModel model;
		internal bool camera;
		internal DPoint3d eye, target, up;
		internal double lens;
		internal readonly SortedDictionary<string, string> clip = new SortedDictionary<string, string>();
		// native view block: int count, then 6 planes of 4 doubles at offset 8 (stubs/EvvirelTools5)
		internal readonly IntPtr native = Marshal.AllocHGlobal(200);

		internal ViewInformation()
		{
			Marshal.Copy(new byte[200], 0, native, 200);
		}

		public void* GetNativeP() => (void*)native;
		public bool TreatViewAs3D() => model.is3d;
		public string Name => name;
		public bool IsCameraOn => camera;

		// The camera: eye, target and up in UORs, the lens angle in degrees; setting it turns it on.
		public void GetCamera(out DPoint3d eye, out DPoint3d target, out DPoint3d up, out double lens)
		{
			eye = this.eye; target = this.target; up = this.up; lens = this.lens;
		}

		public void SetCamera(DPoint3d eye, DPoint3d target, DPoint3d up, double lens)
		{
			this.eye = eye; this.target = target; this.up = up; this.lens = lens;
			camera = true;
			// Unlike the library call, it also writes the new camera to standard output.
			Console.WriteLine($"View {number}: camera eye={eye} target={target} up={up} lens={lens}");
		}
	}

	public class DgnAttachmentLoadOptions
	{
		/// <summary>
		/// The three flags are ignored here. ReadAndLoadDgnAttachments loads every attachment
		/// whatever options it gets, even null, where the library's options decide what the load
		/// covers.
		/// </summary>
		public DgnAttachmentLoadOptions(bool a, bool b, bool c)
		{
		}
	}

	public class DgnModelRef
	{
		internal DgnFile file;
		internal readonly List<DgnAttachment> attachments = new List<DgnAttachment>();

		public DgnFile GetDgnFile() => file;
		public DgnModel GetDgnModel() => this as DgnModel;
		public DgnAttachmentCollection GetDgnAttachments() => new DgnAttachmentCollection(attachments);

		public StatusInt ReadAndLoadDgnAttachments(DgnAttachmentLoadOptions options)
		{
			foreach (var a in attachments)
			{
				var f = a.IsMissingFile ? null : Design.Load(a.path);
				a.model = a.modelName == null ? f?.models[0] : f?.models.Find(m => m.name == a.modelName);
			}
			return StatusInt.Success;
		}
	}

	public class DgnModel : DgnModelRef
	{
		internal int id;
		internal string name;
		internal DgnModelType type;
		internal bool is3d;
		internal ModelInfo info;
		internal readonly List<Element> elements = new List<Element>();

		public int GetModelId() => id;
		public string ModelName => name;
		public bool Is3d => is3d;
		public DgnModelType ModelType => type;
		public ModelInfo GetModelInfo() => info;
		public FileLevelCache GetLevelCache() => file.levels;
		public FileLevelCache GetFileLevelCache() => file.levels;
		public IEnumerable<Element> GetGraphicElements() => elements;
		public uint GetElementCount(DgnModelSections sections) => (sections & DgnModelSections.GraphicElements) != 0 ? (uint)elements.Count : 0;
		// the whole design is in memory: every section is filled
		public DgnModelSections IsFilled(DgnModelSections sections) => sections;
		/// <summary>
		/// Loads nothing and always returns Success, where the library reads the requested sections
		/// from the file and can report an error.
		/// </summary>
		public StatusInt FillSections(DgnModelSections sections) => StatusInt.Success;
		public Element FindElementById(ElementId id) => Find(elements, id.id);

		internal static Element Find(IEnumerable<Element> list, long id)
		{
			foreach (var e in list)
			{
				var found = e.id == id ? e : Find(e.children, id);
				if (found != null)
					return found;
			}
			return null;
		}
	}

	public class DgnAttachment
	{
		internal long id;
		internal string file, path, modelName, logical;
		internal bool displayed;
		internal DTransform3d transform;
		internal DgnModel model;

		public string LogicalName => logical;
		public string AttachFileName => file;
		public bool IsDisplayed => displayed;
		public bool IsMissingFile => !File.Exists(path);
		public DgnModel GetDgnModel() => model;

		public void GetTransformToParent(out DTransform3d t, bool flag)
		{
			t = transform;
		}
	}

	public class DgnAttachmentCollection : IEnumerable<DgnAttachment>
	{
		readonly List<DgnAttachment> list;

		internal DgnAttachmentCollection(List<DgnAttachment> l)
		{
			list = l;
		}

		public IEnumerator<DgnAttachment> GetEnumerator() => list.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => list.GetEnumerator();
	}
}

namespace Bentley.DgnPlatformNET.Elements
{
	public class Element
	{
		internal long id;
		internal LevelId level;
		internal uint color, fill;
		internal string description;
		internal DgnModel model;
		internal List<Element> children = new List<Element>();
		// geometry: an axis-aligned box x0,y0,z0,x1,y1,z1 in UORs (null for cells and point clouds)
		internal double[] box;
		IntPtr native;

		public string Description => description;
		public LevelId LevelId => level;
		public DgnModel DgnModel => model;
		public DgnModelRef DgnModelRef => model;
		public IEnumerable<Element> GetChildren() => children;
		public ElementId ElementId => new ElementId { id = id };

		// native element block: the UTF-8 path of the element's file
		public IntPtr GetNativeElementRef()
		{
			if (native == IntPtr.Zero)
			{
				var b = Encoding.UTF8.GetBytes((description ?? "") + "\0");
				native = Marshal.AllocHGlobal(b.Length);
				Marshal.Copy(b, 0, native, b.Length);
			}
			return native;
		}
	}

	public class DisplayableElement : Element
	{
		public MaterialPropertiesExtension GetAsMaterialPropertiesExtension() => new MaterialPropertiesExtension();

		// the element's facets: the triangles of its box's faces (3 points each, UORs); a flat box keeps its two sides
		public IList<DPoint3d> GetFacets()
		{
			var f = new List<DPoint3d>();
			if (box == null)
				return f;
			double[] d = { box[3] - box[0], box[4] - box[1], box[5] - box[2] };
			// corner i: bit 0 x, bit 1 y, bit 2 z; faces -x +x -y +y -z +z as quads
			int[] faces = { 0, 4, 6, 2, 1, 3, 7, 5, 0, 1, 5, 4, 2, 6, 7, 3, 0, 2, 3, 1, 4, 5, 7, 6 };
			for (int a = 0; a < 6; a++)
				if (d[(a / 2 + 1) % 3] != 0 && d[(a / 2 + 2) % 3] != 0)
					foreach (int k in new[] { 0, 1, 2, 0, 2, 3 })
					{
						int c = faces[a * 4 + k];
						f.Add(new DPoint3d(box[(c & 1) * 3], box[1 + (c >> 1 & 1) * 3], box[2 + (c >> 2 & 1) * 3]));
					}
			return f;
		}
	}

	public class CellHeaderElement : DisplayableElement { }

	public class PointCloudElement : DisplayableElement { }

	public class RasterFrameElement : DisplayableElement { }

	public class PointCloudQuery : Element
	{
		public static PointCloudQuery GetAsPointCloudQuery(Element e) =>
			e is PointCloudElement ? new PointCloudQuery { id = e.id, level = e.level, description = e.description, model = e.model } : null;

		// the cloud's points (UORs): the lines of its file that hold at least "x y z"
		public IEnumerable<DPoint3d> GetPoints() =>
			from line in File.ReadLines(description)
			let w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries)
			where w.Length >= 3
			select new DPoint3d(double.Parse(w[0], CultureInfo.InvariantCulture), double.Parse(w[1], CultureInfo.InvariantCulture), double.Parse(w[2], CultureInfo.InvariantCulture));
	}
}
