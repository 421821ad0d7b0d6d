// Stand-in for MicroStation's COM API (Bentley.Interop.MicroStationDGN, InteropServices.Utilities.ComApp) over the session's design.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Bentley.MstnPlatformNET;
using Dgn = Bentley.DgnPlatformNET;

namespace Bentley.MstnPlatformNET.InteropServices
{
	public static class Utilities
	{
		public static Interop.MicroStationDGN.Application ComApp { get; } = new Interop.MicroStationDGN.ComApplication();
	}
}

namespace Bentley.Interop.MicroStationDGN
{
	public enum MsdV7Action { AskUser }

	public enum MsdDrawingMode { Normal }

	public struct Point3d { }

	public interface View { }

	public interface Element
	{
		long ID { get; }
	}

	public interface ElementEnumerator
	{
		bool MoveNext();
		Element Current { get; }
	}

	public interface ModelReference
	{
		ElementEnumerator GetSelectedElements();
		void Activate();
		void SelectElement(Element element, bool displayAsSelected);
		Element GetElementByID64(long id);
		Attachments Attachments { get; }
	}

	public interface Attachment : ModelReference
	{
		string AttachName { get; }
	}

	public interface Attachments : IEnumerable { }

	public interface ModelReferences : IEnumerable
	{
		ModelReference this[object index] { get; }
	}

	public interface DesignFile
	{
		ModelReference DefaultModelReference { get; }
		ModelReferences Models { get; }
	}

	public interface Application
	{
		string Version { get; }
		DesignFile ActiveDesignFile { get; }
		ModelReference ActiveModelReference { get; }
		DesignFile OpenDesignFile(string fileName, bool readOnly, MsdV7Action v7Action);
	}

	public interface ILocateCommandEvents
	{
		void Accept(Element element, ref Point3d point, View view);
		void Cleanup();
		void Dynamics(ref Point3d point, View view, MsdDrawingMode drawMode);
		void LocateFailed();
		void LocateFilter(Element element, ref Point3d point, ref bool accepted);
		void LocateReset();
		void Start();
	}

	class ComApplication : Application
	{
		/// <summary>
		/// A fixed text, where the real application gives the version of the running program.
		/// </summary>
		public string Version => "10.0 (stand-in)";
		public DesignFile ActiveDesignFile => new ComDesignFile { file = Session.Instance.file };
		public ModelReference ActiveModelReference => new ComModel { model = Session.Instance.model };
		public DesignFile OpenDesignFile(string fileName, bool readOnly, MsdV7Action v7Action) => new ComDesignFile { file = Session.Instance.Open(fileName) };
	}

	class ComDesignFile : DesignFile
	{
		internal Dgn.DgnFile file;

		public ModelReference DefaultModelReference => new ComModel { model = file.models[0] };
		public ModelReferences Models => new ComModels { list = file.models.Select(m => new ComModel { model = m }).ToList() };
	}

	class ComModel : Attachment
	{
		internal Dgn.DgnModel model;
		internal string name;

		public string AttachName => name;
		public ElementEnumerator GetSelectedElements() => new ComElements { enumerator = Session.Instance.selection.ToList().GetEnumerator() };
		public void Activate() => Session.Instance.Activate(model);
		/// <summary>
		/// The display flag is ignored: the element only joins the session's selection list, once
		/// however often it is selected, and is never shown as selected as the real call can do.
		/// </summary>
		public void SelectElement(Element element, bool displayAsSelected) => Session.Instance.Select(((ComElement)element).element);

		public Element GetElementByID64(long id) =>
			new ComElement { element = Dgn.DgnModel.Find(model?.elements ?? new List<Dgn.Elements.Element>(), id) ?? throw new COMException($"Element {id} not found") };

		public Attachments Attachments
		{
			get
			{
				// an attachment whose file is missing has no model and no attachments
				model?.ReadAndLoadDgnAttachments(null);
				return new ComModels { list = (model?.attachments ?? new List<Dgn.DgnAttachment>()).Select(a => new ComModel { model = a.model, name = a.file }).ToList() };
			}
		}
	}

	class ComModels : Attachments, ModelReferences
	{
		internal List<ComModel> list;

		public ModelReference this[object index] => list.Find(m => m.model.name == (string)index) ?? throw new COMException($"Model {index} not found");
		public IEnumerator GetEnumerator() => list.GetEnumerator();
	}

	class ComElement : Element
	{
		internal Dgn.Elements.Element element;

		public long ID => element.id;
	}

	class ComElements : ElementEnumerator
	{
		internal IEnumerator<Dgn.Elements.Element> enumerator;

		public bool MoveNext() => enumerator.MoveNext();
		public Element Current => new ComElement { element = enumerator.Current };
	}
}
