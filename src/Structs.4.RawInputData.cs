using System.Runtime.InteropServices;
using Rewired.Libraries.SharpDX.RawInput;


internal struct RawInputData
{
    public ObjectHandle Header;
    public int Size;
    public int Data;
}
