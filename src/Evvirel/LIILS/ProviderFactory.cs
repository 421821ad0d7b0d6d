using vim;
using vim.SearchProto;

namespace Evvirel.LIILS
{
	public interface ISelectionStorageItemLIILSProvider
	{
		SelectionStorageItemLIILS Get();
	}

	/// <summary>Makes the provider of one selection item from a link's data and an element id.</summary>
	public interface ISelectionStorageItemLIILSProviderFactory<TData, TId>
	{
		ISelectionStorageItemLIILSProvider From(TData data, TId id);
	}
}

namespace Evvirel.LIILS.BENTLEY
{
	/// <summary>The switchback link of the active design and the design file's name.</summary>
	public class SwitchbackLinkData
	{
		public readonly SwitchbackLink link;
		public readonly string fileName;

		public SwitchbackLinkData(SwitchbackLink link, string fileName)
		{
			this.link = link;
			this.fileName = fileName;
		}
	}

	public class ProviderFactory : ISelectionStorageItemLIILSProviderFactory<SwitchbackLinkData, string>
	{
		class Provider : ISelectionStorageItemLIILSProvider
		{
			public SelectionStorageItemLIILS item;
			public SelectionStorageItemLIILS Get() => item;
		}

		public ISelectionStorageItemLIILSProvider From(SwitchbackLinkData data, string id)
		{
			return new Provider { item = new SelectionStorageItemLIILS { document = data.link?.document, file = data.fileName, id = id } };
		}
	}
}
