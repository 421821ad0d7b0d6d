using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace vimexp
{
	/// <summary>
	/// The entity attributes of the project (attributes.txt): one line per name/value pair of a node,
	/// written as one block when the node's entity is done.
	/// </summary>
	public class EntityStorage
	{
		readonly StreamWriter w;
		readonly Dictionary<ulong, List<string>> pending = new Dictionary<ulong, List<string>>();

		internal EntityStorage(string file)
		{
			w = new StreamWriter(file);
		}

		internal void Add(ulong id, string name, string value)
		{
			if (!pending.TryGetValue(id, out var lines))
				pending[id] = lines = new List<string>();
			lines.Add(Utils.Line(new object[] { id, name, value }));
		}

		internal void Commit(ulong id)
		{
			if (pending.TryGetValue(id, out var lines))
			{
				lines.ForEach(w.WriteLine);
				pending.Remove(id);
			}
		}

		internal void Close()
		{
			foreach (var id in pending.Keys.ToList())
				Commit(id);
			w.Close();
		}
	}

	/// <summary>
	/// Each scene part created opens its node's entity; DoneEntity ends the one opened last.
	/// </summary>
	public class EntityExport
	{
		readonly EntityStorage storage;
		readonly Stack<ulong> open = new Stack<ulong>();

		public EntityExport(EntityStorage storage)
		{
			this.storage = storage;
		}

		internal void BeginEntity(ulong nodeId)
		{
			open.Push(nodeId);
		}

		protected void AddAttribute(ulong nodeId, string name, string value)
		{
			storage.Add(nodeId, name, value);
		}

		public void DoneEntity()
		{
			if (open.Count > 0)
				storage.Commit(open.Pop());
		}
	}
}
