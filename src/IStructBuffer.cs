/*
 * Buffer updated from a native rectangle value or marshaled from a raw pointer.
 */
using System;



internal unsafe interface IStructBuffer<TManaged, in TNative> where TManaged : struct where TNative : struct, IRectangle {
	void Update(TNative value);

	void MarshalFrom(IntPtr pointer);
}
