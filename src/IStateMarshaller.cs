/*
 * Updates T0 state from a T1 source struct or marshals it from a native pointer; T1 is
 * contravariant.
 */
using System;

internal interface IStateMarshaller<T0, in T1> where T0 : struct where T1 : struct, IStateSource
{
	void Update(T1 p0);

	void MarshalFrom(IntPtr p0);
}
