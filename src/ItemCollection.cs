/*
 * Holds items in a private List<T>, filled once by a constructor; the members shown read it by
 * index, by Count or by enumeration.
 */
using System.Collections.Generic;
internal sealed class ItemCollection<T> : HidElementList<T>, IEnumerable<T>, System.Collections.IEnumerable, IIndexedCollection<T> {
	private readonly List<T> _items;
	public ItemCollection() {
		this._items = new List<T>();
	}

	public ItemCollection(int capacity) {
		this._items = new List<T>(capacity);
	}

	/// <summary>
	/// The list copies the given collection's items, so later changes to that collection are not
	/// seen here.
	/// </summary>
	public ItemCollection(System.Collections.Generic.ICollection<T> collection) {
		this._items = new List<T>(collection);
	}

	public T this[int index] {
		get {
			return this._items[index];
		}
	}

	public IEnumerator<T> GetEnumerator() {
		return this._items.GetEnumerator();
	}

	System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() {
		return this._items.GetEnumerator();
	}

	public int Count {
		get {
			return this._items.Count;
		}
	}
}
