using System.Runtime.InteropServices;

/// <summary>
/// A COM result code (HRESULT, four bytes) as the COM interfaces (IComUnknown, IComReferenceCounted)
/// return it. Its users read no member, so it holds only the code.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
internal struct HResult {
    public int Code;
}
