// Stand-in for MicroStation's session and add-in API (Bentley.MstnPlatformNET): the active design, key-ins, design open/close events.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Bentley.DgnPlatformNET;
using Bentley.DgnPlatformNET.Elements;

namespace Bentley.MstnPlatformNET
{
	public abstract class AddIn
	{
		public abstract int Run(string[] commandLine);

		// The key-in runs on the main thread with the rest of its line.
		protected void AddKeyin(string name, Action<string> action)
		{
			Session.Instance.keyins[name] = action;
		}
	}

	public class Session
	{
		[DllImport("EvvirelTools5.dll", CallingConvention = CallingConvention.Cdecl)]
		static extern void SetActiveViewNumber(int number);

		public static Session Instance { get; } = new Session();

		internal DgnFile file;
		internal DgnModel model;
		internal readonly List<Element> selection = new List<Element>();
		internal readonly Dictionary<string, Action<string>> keyins = new Dictionary<string, Action<string>>(StringComparer.OrdinalIgnoreCase);

		// Opened: the file is active. Closing: the file is still active.
		public event Action<DgnFile> DesignFileOpened;
		public event Action<DgnFile> DesignFileClosing;

		Session()
		{
			keyins["VIEWATTRIBUTESDIALOG SETCLIPVOLUMEATTRIBUTE"] = SetClipVolumeAttribute;
			keyins["print"] = a => Print();
			keyins["select"] = a => Select(DgnModel.Find(model.elements, long.Parse(a)) ?? throw new COMException($"Element {a} not found in {model.name}"));
			keyins["model active"] = a => Activate(file.models.Find(m => m.name == a) ?? throw new COMException($"Model {a} not found"));
		}

		public DgnModel GetActiveDgnModel() => model;
		public DgnFile GetActiveDgnFile() => file;

		// A key-in is its longest registered name, then its arguments.
		public void Keyin(string line)
		{
			line = line.Trim();
			var name = keyins.Keys.Where(k => line.StartsWith(k, StringComparison.OrdinalIgnoreCase) && (line.Length == k.Length || line[k.Length] == ' '))
				.OrderByDescending(k => k.Length).FirstOrDefault();
			if (name == null)
				Console.WriteLine($"Unknown key-in: {line}");
			else
				keyins[name](line.Substring(name.Length).Trim());
		}

		internal DgnFile Open(string path)
		{
			path = Path.GetFullPath(path);
			if (file?.path == path)
				return file;
			if (!File.Exists(path))
				throw new COMException($"Design file not found: {path}");

			Close();
			Design.loaded.Clear();
			file = Design.Load(path);
			model = file.models[0];
			var views = file.viewGroups.active;
			SetActiveViewNumber(views.activeView);
			Console.WriteLine($"Design file opened: {path}: {file.models.Count} models, {file.levels.levels.Count} levels, {views.views.Count} views; active model {model.name}, active view {views.activeView}");
			DesignFileOpened?.Invoke(file);
			return file;
		}

		internal void Close()
		{
			if (file == null)
				return;
			DesignFileClosing?.Invoke(file);
			Console.WriteLine($"Design file closed: {file.path}");
			file = null;
			model = null;
			selection.Clear();
		}

		// The active view shows the activated model.
		internal void Activate(DgnModel m)
		{
			model = m;
			var views = file.viewGroups.active;
			views.GetViewInformation(views.activeView).model = m;
			Console.WriteLine($"Model activated: {m.name}");
		}

		internal void Select(Element e)
		{
			if (!selection.Contains(e))
				selection.Add(e);
			Console.WriteLine($"Element selected: {e.id} ({Path.GetFileName(e.model.file.path)}, {e.model.name})");
		}

		// The view as a PNG file; every view of the stand-in is 1280 x 720 pixels and shows a plain background.
		public void CaptureView(int viewNumber, string path)
		{
			using (var image = new Bitmap(1280, 720))
			{
				using (var g = Graphics.FromImage(image))
					g.Clear(Color.White);
				image.Save(path, ImageFormat.Png);
			}
			Console.WriteLine($"View {viewNumber} captured: {path}");
		}

		// VIEWATTRIBUTESDIALOG SETCLIPVOLUMEATTRIBUTE <view> <part> <attribute> <value>
		void SetClipVolumeAttribute(string args)
		{
			// Only records the value as text under its part and attribute names and logs it; the
			// view's native clip planes stay as they were, where the real key-in changes the
			// view's clip volume.
			var a = args.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
			var view = file.viewGroups.active.GetViewInformation(int.Parse(a[0]));
			view.clip[$"{a[1]} {a[2]}"] = a[3];
			Console.WriteLine($"View {view.number}: clip volume {a[1]} {a[2]} {a[3]}");
		}

		unsafe void Print()
		{
			Console.WriteLine($"Design {file.path}, active model {model.name} ({(model.is3d ? "3D" : "2D")}{(model.type == DgnModelType.Sheet ? " sheet" : "")})");
			foreach (var m in file.models)
				Console.WriteLine($"  model {m.id} {m.name}: {m.elements.Count} elements, {m.attachments.Count} references");
			var group = file.viewGroups.active;
			foreach (var v in group.views)
			{
				var camera = v.camera ? $" camera eye={v.eye} target={v.target} up={v.up} lens={v.lens}" : "";
				Console.WriteLine($"  view {v.number} {v.name}{(v.number == group.activeView ? " (active)" : "")}: model {v.model.name}, {(v.TreatViewAs3D() ? "3D" : "2D")}{camera}");
				var block = (int*)v.native;
				var planes = (double*)(block + 2);
				for (int i = 0; i < *block; i++)
					Console.WriteLine($"    clip plane {i}: {planes[i * 4]} normal {planes[i * 4 + 1]},{planes[i * 4 + 2]},{planes[i * 4 + 3]}");
				foreach (var c in v.clip)
					Console.WriteLine($"    clip volume {c.Key} {c.Value}");
			}
			Console.WriteLine($"  selection: {string.Join(" ", selection.Select(e => e.id))}");
			Console.WriteLine($"  key-ins: {string.Join(", ", keyins.Keys)}");
		}
	}
}
