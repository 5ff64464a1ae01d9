/*
 * Read-only integer indexer over an enumerable, countable sequence, with the indexer named Item.
 */
using System.Collections;
using System.Collections.Generic;

internal interface IIndexedCollection<T> : IEnumerable<T>, ICountable<T>, IEnumerable {
	[System.Runtime.CompilerServices.IndexerName("Item")]
	T this[int index] {
		get;
	}
}
