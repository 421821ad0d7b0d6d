using System;
using System.Collections.Generic;
using System.Linq;

namespace vim
{
	/// <summary>
	/// Depth-first from the roots. OnNodeEnter runs before a node's children are listed; when it
	/// answers false the children are skipped. OnNodeLeave runs after them, for every entered node.
	/// </summary>
	public abstract class TreeTraverser<T>
	{
		readonly IEnumerable<T> _roots;

		public event Func<T, bool> OnNodeEnter;
		public event Action OnNodeLeave;

		protected TreeTraverser(IEnumerable<T> roots)
		{
			_roots = roots;
		}

		protected abstract IEnumerable<T> GetChildren(T node);

		public void Traverse()
		{
			foreach (var root in _roots)
				Visit(root);
		}

		void Visit(T node)
		{
			if (OnNodeEnter?.Invoke(node) ?? true)
			{
				// a node's children are all listed before the first is visited
				foreach (var child in GetChildren(node).ToList())
					Visit(child);
			}
			OnNodeLeave?.Invoke();
		}
	}
}
