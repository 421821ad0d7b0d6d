// SKELETON: replaced by issue 7 (plug-in)
using System;
using DorviLin;
using vim;

namespace Evvirel
{
	public class MarkersApp
	{
		public static MarkersApp Instance;
		public System.Windows.Threading.Dispatcher dispatcher;
		public void OnExport(AppCommon from, byte[] data, Action<byte[]> answer, vib.ProgressAsyncInterface progress) { throw null; }
		public void OnGetViews(AppCommon from, byte[] data, Action<byte[]> answer) { throw null; }
		public void OnGetMergeData(AppCommon from, byte[] data, Action<byte[]> answer) { throw null; }
		public void OnSheets(AppCommon from, byte[] data, Action<byte[]> answer) { throw null; }
		public void disassemble(SMarkerApi marker, Action<SMarkerApi> answer) { throw null; }
	}
}
