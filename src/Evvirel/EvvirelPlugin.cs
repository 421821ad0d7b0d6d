using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Threading;
using Bentley.DgnPlatformNET;
using Bentley.MstnPlatformNET;
using DorviLin;
using vim;

namespace Evvirel
{
	/// <summary>
	/// The add-in that the CAD program starts: MarkersApp on the main thread, the link to the
	/// service, the active document told to the other apps, and the key-ins.
	/// </summary>
	public class EvvirelPlugin : AddIn
	{
		AppCadMasterClient app;

		public override int Run(string[] commandLine)
		{
			new MarkersApp(Dispatcher.CurrentDispatcher);
			app = new AppCadMasterClient(new AppConfig());
			new ServiceClient(app);

			// Without the service the commands connect later.
			ServiceClient.Singleton.Begin(2, false, connected => SLog.Write("EvvirelPlugin: service {0}", connected ? "connected" : "not found"));

			var session = Session.Instance;
			session.DesignFileOpened += file => Post(SMarkerApi.Code.DocumentActive, file);
			session.DesignFileClosing += file => Post(SMarkerApi.Code.DocumentClosed, file);
			if (session.GetActiveDgnFile() != null)
				Post(SMarkerApi.Code.DocumentActive, session.GetActiveDgnFile());

			AddKeyin("evvirel export", a => app.CmdExport());
			AddKeyin("evvirel night", a => app.CmdNight());
			AddKeyin("evvirel clashes", a => app.CmdClashes());
			AddKeyin("evvirel activate", a => app.CmdActivate());
			AddKeyin("evvirel project link", a => app.CmdProjectLink());
			AddKeyin("evvirel new issue", a => app.RequestGetSwitchbackLink(link => MarkersApp.Instance.dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
			{
				if (IssueTracker.TryCreateNewIssueRequest(link, out var request))
					app.CommandNewIssueExecuted(request);
			}))));
			return 0;
		}

		// The active model's name goes with the file (the file is still active when it closes).
		void Post(SMarkerApi.Code code, DgnFile file)
		{
			app.PostAsBroadcast(new SMarkerApi { code = code, file_name = file.GetFileName(), model_name = Session.Instance.GetActiveDgnModel()?.ModelName });
		}

		public class ScreenCapture
		{
			// The active view as an image file; returns its path.
			public string NativeBentleyCaptureWindow()
			{
				string path = Path.Combine(Path.GetTempPath(), $"evvirel-view-{Process.GetCurrentProcess().Id}.png");
				Session.Instance.CaptureView(IssueTracker.GetActiveViewNumber(), path);
				return path;
			}

			// The image as PNG whose longer side is size pixels; null without the image.
			public MemoryStream ImageResizeToStream(string path, int size)
			{
				if (!File.Exists(path))
					return null;
				using (var image = Image.FromFile(path))
				{
					double k = (double)size / Math.Max(image.Width, image.Height);
					using (var resized = new Bitmap(image, (int)Math.Round(image.Width * k), (int)Math.Round(image.Height * k)))
					{
						var stream = new MemoryStream();
						resized.Save(stream, ImageFormat.Png);
						return stream;
					}
				}
			}
		}
	}
}
