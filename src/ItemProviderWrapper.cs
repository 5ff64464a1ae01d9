/*
 * Exposes SourceStore's item lookups through the IItemProvider interface, forwarding each call and
 * converting returned IRawItem sequences into IItem sequences.
 */
using System.Collections.Generic;
using System.Linq;

internal class ItemProviderWrapper : IItemProvider
{
    public bool Contains(string name) => SourceStore.Contains(name);

    public IItem Find(string name) => SourceStore.Find(name);

    /// <summary>
    /// The identity Select converts each IRawItem to IItem. Like all LINQ Select calls, it runs
    /// only when the caller enumerates the result.
    /// </summary>
    public IEnumerable<IItem> GetItems() => SourceStore.GetItems().Select<IRawItem, IItem>(item => item);

    public IEnumerable<IItem> GetItemsByName(string name) => SourceStore.GetItemsByName(name).Select<IRawItem, IItem>(item => item);

    public IEnumerable<IItem> GetItemsByParams(int index, params int[] values) => SourceStore.GetItemsByParams(index, values).Select<IRawItem, IItem>(item => item);

    public IEnumerable<IItem> GetItemsByIndex(int index) => SourceStore.GetItemsByIndex(index).Select<IRawItem, IItem>(item => item);
}
