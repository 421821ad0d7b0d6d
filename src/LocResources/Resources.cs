/*
 * Keeps the plug-in's user-facing text as English constants in Loc.English, and Resources exposes
 * each one through a read-only property of the same name.
 */
namespace Loc
{
	/// <summary>The plug-in's user-facing strings, in English.</summary>
	internal static class English
	{
		internal const string WaitingForThumbnails = "Waiting for thumbnails";
		internal const string CommittingScenes = "Committing scenes";
	}
}

namespace LocResources
{
	public static class Resources
	{
		public static string WaitingForThumbnails => Loc.English.WaitingForThumbnails;
		public static string CommittingScenes => Loc.English.CommittingScenes;
	}
}
