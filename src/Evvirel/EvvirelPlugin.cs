// SKELETON: replaced by issue 7 (plug-in)
namespace Evvirel
{
	public class EvvirelPlugin : Bentley.MstnPlatformNET.AddIn
	{
		public override int Run(string[] commandLine) { throw null; }

		public class ScreenCapture
		{
			public string NativeBentleyCaptureWindow() { throw null; }
			public System.IO.MemoryStream ImageResizeToStream(string path, int size) { throw null; }
		}
	}
}
