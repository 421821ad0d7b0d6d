// SKELETON: replaced by issue 7 (export)
namespace Evvirel
{
	public class BenlteySheets
	{
		public BenlteySheets(ProgressBar pb) { throw null; }
		public void ExportSheets(VSHEETS planes, vim.ExportArgs.ExportParams exportParams) { throw null; }
		public static string GetRelativePath() { throw null; }
	}
}
