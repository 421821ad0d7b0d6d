namespace vim
{
	/// <summary>
	/// A scene link: source_id is the scene id of the part (its doc id).
	/// </summary>
	public class VimedTreeNode
	{
		public ulong source_id;
	}

	public interface ILinkMerger
	{
		void UpdateLink(CadModelMergeData modelTag, VimedTreeNode link, out ulong evvirelId);
	}

	public interface ILinkMergerFactory
	{
		ILinkMerger CreateLinkMerger(CadMergeData data);
	}

	/// <summary>
	/// MergeData is the previous export's merge data (null on a first export). A model found there
	/// keeps the id stored in its cadModelId and is handed to UpdateLinkImpl; any other gets an id
	/// derived from the link's scene id.
	/// </summary>
	public abstract class LinkMergerBase : ILinkMerger
	{
		protected LinkMergerBase(CadMergeData data)
		{
			MergeData = data;
		}

		public CadMergeData MergeData { get; }

		protected abstract string GetModelName(CadModelMergeData md);

		protected abstract CadModelMergeData FindMergeDataByTag(CadModelMergeData modelTag);

		protected abstract void UpdateLinkImpl(CadModelMergeData modelMergeData, VimedTreeNode link);

		public virtual void UpdateLink(CadModelMergeData modelTag, VimedTreeNode link, out ulong evvirelId)
		{
			ulong id = 0;
			var prev = FindMergeDataByTag(modelTag);
			bool kept = prev != null && ulong.TryParse(prev.cadModelId, out id);
			if (!kept)
				id = vimexp.Project.GetEvvirelIdFromSceneId(link.source_id);

			amazon.lib.Log.Write("Link {0}: id {1}{2}", GetModelName(modelTag), id, kept ? " (kept)" : "");
			if (prev != null)
				UpdateLinkImpl(prev, link);
			evvirelId = id;
		}
	}
}
