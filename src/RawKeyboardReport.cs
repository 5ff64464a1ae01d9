using System;
using Rewired.Libraries.SharpDX.Windows.Forms;
using Rewired.Libraries.SharpDX.RawInput;

/// <summary>
/// Holds one keyboard event from raw input. Set fills it from a managed RawKeyboardData,
/// SetFromNative from a pointer to native data.
/// </summary>
internal class RawKeyboardReport : RawInputReportBase
{
    public nint Device;
    public int ExtraInformation;
    public Keys Key;
    public int MakeCode;
    public ScanCodeFlags ScanFlags;
    public KeyState State;

    public void Set(ref RawKeyboardData data)
    {
      Device = data.DugOkrSNxNkabEhyJKnQcfphuaRp;
      ExtraInformation = data.NhVXdNrcHPCZdMpnNFYvROIPCMSK;
      Key = data.VHZNmQAXtOjdoYmSlzwoMSSTqJzu;
      MakeCode = data.SVKSAPdCIbtWJwcWzdGAViarbkZP;
      ScanFlags = data.HKhBcrTXPrHLPUbASvzAJkFXgrIf;
      State = data.AJYSmZuFjAfWpemQjfjCmqmHKlvt;
      // Only the managed path stamps the current real time here. SetFromNative leaves the
      // inherited time field as it was.
      rmBnoeWGWIaUpbFFLYYgqDwseiIFA = Rewired.ReInput.realTime;
      FXWggIVXmodlLAsmTJcwvYyHQbvwA();
    }

    public unsafe void SetFromNative(
      NativeRawKeyboardData* data)
    {
      Device = (*data).ktlqtdVnuHzZszjIVmQiFjdwjnkhA.IuxmlTgNCGqnbyLGpBFSKaUBfKFnA;
      ExtraInformation = (*data).lmHyrCbpIgwyxArsWFiUUAxENWLC.SEZSYlPLnWKtOcZnxnwCLQAzEvBr.UvyzFzsryBcHctTckqPeliUjJUFc;
      // The native key value is cast straight to Keys with no range check, so an unknown code
      // keeps its raw number.
      Key = (Keys) (*data).lmHyrCbpIgwyxArsWFiUUAxENWLC.SEZSYlPLnWKtOcZnxnwCLQAzEvBr.fmNMhzYyqfhgpcjRXyIuFUaLChcy;
      MakeCode = (*data).lmHyrCbpIgwyxArsWFiUUAxENWLC.SEZSYlPLnWKtOcZnxnwCLQAzEvBr.kjDdBfMUqxaytkSegKfgWAYwCNND;
      ScanFlags = (*data).lmHyrCbpIgwyxArsWFiUUAxENWLC.SEZSYlPLnWKtOcZnxnwCLQAzEvBr.OSDTGIobJQXNLjdqYFVSQxVaFMOI;
      State = (*data).lmHyrCbpIgwyxArsWFiUUAxENWLC.SEZSYlPLnWKtOcZnxnwCLQAzEvBr.bxcAJRPSiHcGCKzmUvFqscXeJHTM;
      FXWggIVXmodlLAsmTJcwvYyHQbvwA();
    }

    /// <summary>
    /// Lists this report's fields one per line, followed by the base class text.
    /// </summary>
    public override string fecaBscBNQGVvEzYyluocNjhnXyDb()
    {
        return 
            "device: " + Device.ToString() + "\n" + 
            "extraInformation: " + ExtraInformation.ToString() + "\n" + 
            "key: " + Key.ToString() + "\n" + 
            "makeCode: " + MakeCode.ToString() + "\n" + 
            "scanCodeFlags: " + ScanFlags.ToString() + "\n" +
            "state: " + State.ToString() + "\n" + 
            base.fecaBscBNQGVvEzYyluocNjhnXyDb();
    }
}
