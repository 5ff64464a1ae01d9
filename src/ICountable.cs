/*
 * An enumerable sequence that also exposes its element count as a property.
 */
using System.Collections;
using System.Collections.Generic;

internal interface ICountable<T> : IEnumerable<T>, IEnumerable
{
    int Count { get; }
}
