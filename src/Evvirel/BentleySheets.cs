using System.Collections.Generic;
using System.IO;
using Bentley.DgnPlatformNET;
using Bentley.MstnPlatformNET;
using DorviLin;

namespace Evvirel
{
	/// <summary>
	/// Plots each sheet model of the active design file and of its references (each file once) into
	/// the project's sheets folder and asks the preview generator for its PDF and preview.
	/// </summary>
	public class BentleySheets
	{
		readonly ProgressBar pb;

		public BentleySheets(ProgressBar pb)
		{
			this.pb = pb;
		}

		// The sheets' folder, relative to the project folder.
		public static string GetRelativePath()
		{
			return "sheets";
		}

		public void ExportSheets(VSHEETS planes, vim.ExportArgs.ExportParams exportParams)
		{
			var folder = Path.Combine(planes.project.WorkFolder, GetRelativePath());
			Directory.CreateDirectory(folder);
			ExportFile(Session.Instance.GetActiveDgnModel(), planes, folder, new HashSet<string>());
		}

		void ExportFile(DgnModelRef model, VSHEETS planes, string folder, HashSet<string> files)
		{
			DgnFile file = model.GetDgnFile();
			if (!files.Add(file.GetFileName()))
				return;

			foreach (var sheet in file.GetModelIndexCollection())
			{
				if (sheet.ModelType != DgnModelType.Sheet || pb?.isCanceled == true)
					continue;

				pb?.SetInfo(sheet.Name);
				var name = Path.Combine(folder, vib.Utils.GetValidFileName($"{Path.GetFileNameWithoutExtension(file.GetFileName())}-{sheet.Id}"));
				file.PlotToFile(sheet.Id, name + ".dwf");
				(ServiceClient.Singleton.appMaster as AppCadMasterClient).CmdRequestConvertDwfToPdf(name + ".dwf", name + ".pdf", name + ".png");
				planes.sheets.Add(new VSHEETS.Sheet { id = sheet.Id, name = sheet.Name, preview = name + ".png", pdf = name + ".pdf" });
			}

			model.ReadAndLoadDgnAttachments(new DgnAttachmentLoadOptions(true, true, false));
			foreach (var attach in model.GetDgnAttachments())
				if (!attach.IsMissingFile && attach.GetDgnModel() != null)
					ExportFile(attach.GetDgnModel(), planes, folder, files);
		}
	}
}
