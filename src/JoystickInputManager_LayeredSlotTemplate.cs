using System.Collections.Generic;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IDirectInputSource
{
private partial class AxisProcessor
{
/// <summary>
/// Copies both nested states and the axis limits, so the copy remaps values exactly as the source
/// does.
/// </summary>
public void CopyFrom(AxisProcessor other)
{
baseState.StXnvOhGwrwHsgGimAmpIvaHXic(other.baseState);
deltaState.CopyFrom(other.deltaState);
axisMin = other.axisMin;
axisMax = other.axisMax;
axisZero = other.axisZero;
axisTimeout = other.axisTimeout;
}

/// <summary>
/// Linearly maps a value between axisMin and axisMax onto -65535 to 65535. For example, with
/// axisMin 0 and axisMax 255, 0 gives -65535, 255 gives 65535, and the midpoint maps near zero.
/// </summary>
private int RemapToRange(int value)
{
return Rewired.Utils.MathTools.ValueInNewRange(value, axisMin, axisMax, -65535, 65535);
}
}

private class DeltaTracker
{
private float sampleTime;
private InputReport currentState;
private InputReport previousState;
private InputReport deltaState;
private bool hasChanges;
private float elapsedTime;

public InputReport CurrentState
{
get { return currentState; }
}

public InputReport DeltaState
{
get { return deltaState; }
}

public bool HasChanges
{
get { return hasChanges; }
}

public float ElapsedTime
{
get { return elapsedTime; }
}

/// <summary>
/// The tracker keeps the report it is given rather than a copy, so whoever fills that report must
/// do so before each ComputeDelta call. The previous report starts empty, so the first sample is
/// measured against a fresh InputReport.
/// </summary>
public DeltaTracker(InputReport sourceState)
{
currentState = sourceState;
previousState = new InputReport();
deltaState = new InputReport();
}

public void ComputeDelta(float time)
{
int i, j, k, m, n, s;
sampleTime = time;

// Each loop is bounded by the length of the array in currentState, so previousState and deltaState
// must hold arrays at least that long or the indexing throws.
for (j = 0; j < currentState.pqLBZTGnlZVCzICADGVovVFibFUF.Length; j++)
deltaState.pqLBZTGnlZVCzICADGVovVFibFUF[j] = currentState.pqLBZTGnlZVCzICADGVovVFibFUF[j] - previousState.pqLBZTGnlZVCzICADGVovVFibFUF[j];
deltaState.sfvRJrpgrKyTDaUMdEKKgfciqaA = currentState.sfvRJrpgrKyTDaUMdEKKgfciqaA - previousState.sfvRJrpgrKyTDaUMdEKKgfciqaA;
deltaState.RKgwRiwIrEcQwGwOiZDKLAMVuyhc = currentState.RKgwRiwIrEcQwGwOiZDKLAMVuyhc - previousState.RKgwRiwIrEcQwGwOiZDKLAMVuyhc;
deltaState.pAiFBHEugnNFXaAnRlJQsQYlMKK = currentState.pAiFBHEugnNFXaAnRlJQsQYlMKK - previousState.pAiFBHEugnNFXaAnRlJQsQYlMKK;
deltaState.ZEGaSjJqALetrqPkzqsMKYHoJetF = currentState.ZEGaSjJqALetrqPkzqsMKYHoJetF - previousState.ZEGaSjJqALetrqPkzqsMKYHoJetF;
deltaState.gyNHgQVFSidnARGhJuWLXgInzyq = currentState.gyNHgQVFSidnARGhJuWLXgInzyq - previousState.gyNHgQVFSidnARGhJuWLXgInzyq;

for (m = 0; m < currentState.EKQDTDKepQJIFeIqOJIJncnGfTWi.Length; m++)
deltaState.EKQDTDKepQJIFeIqOJIJncnGfTWi[m] = currentState.EKQDTDKepQJIFeIqOJIJncnGfTWi[m] - previousState.EKQDTDKepQJIFeIqOJIJncnGfTWi[m];
for (n = 0; n < currentState.YltNexaLnzCfUZbnbKyBRQiMmGL.Length; n++)
deltaState.YltNexaLnzCfUZbnbKyBRQiMmGL[n] = currentState.YltNexaLnzCfUZbnbKyBRQiMmGL[n] - previousState.YltNexaLnzCfUZbnbKyBRQiMmGL[n];
// This array holds flags, which cannot be subtracted, so its delta is true where the value differs
// from the previous report. HasDeltaChanges tests it for true instead of non-zero.
for (k = 0; k < currentState.XBiIVmBJxdTOfxjronbxaixHEaMA.Length; k++)
deltaState.XBiIVmBJxdTOfxjronbxaixHEaMA[k] = !(currentState.XBiIVmBJxdTOfxjronbxaixHEaMA[k] == previousState.XBiIVmBJxdTOfxjronbxaixHEaMA[k]);
deltaState.wFEOyFSIiBuQLToiSRegEhIXosq = currentState.wFEOyFSIiBuQLToiSRegEhIXosq - previousState.wFEOyFSIiBuQLToiSRegEhIXosq;

for (s = 0; s < currentState.IYyQmJejfxLBVHJanqUNVSVQrvx.Length; s++)
deltaState.IYyQmJejfxLBVHJanqUNVSVQrvx[s] = currentState.IYyQmJejfxLBVHJanqUNVSVQrvx[s] - previousState.IYyQmJejfxLBVHJanqUNVSVQrvx[s];
// Every field of the report gets a delta here, so a field added to InputReport needs its own
// subtraction here and its own zero test in HasDeltaChanges, or changes to it will never be seen.
deltaState.YfbMDzHiOghaUAKBhcSDGmBGBzKG = currentState.YfbMDzHiOghaUAKBhcSDGmBGBzKG - previousState.YfbMDzHiOghaUAKBhcSDGmBGBzKG;
deltaState.WBQNKzOnpnyELHgIxBPmfzKReFJ = currentState.WBQNKzOnpnyELHgIxBPmfzKReFJ - previousState.WBQNKzOnpnyELHgIxBPmfzKReFJ;
deltaState.ZWpsZtfdXkmyHfHyJfsimNwJbxxH = currentState.ZWpsZtfdXkmyHfHyJfsimNwJbxxH - previousState.ZWpsZtfdXkmyHfHyJfsimNwJbxxH;
deltaState.WOQkfTxbJWzjFXlJkpRkWCknjvt = currentState.WOQkfTxbJWzjFXlJkpRkWCknjvt - previousState.WOQkfTxbJWzjFXlJkpRkWCknjvt;
deltaState.AqdTOtHXfLiEdUXhttFuTJNiHEzc = currentState.AqdTOtHXfLiEdUXhttFuTJNiHEzc - previousState.AqdTOtHXfLiEdUXhttFuTJNiHEzc;
deltaState.vjdbguhRqJCqYptbtxPrBDZhqWi = currentState.vjdbguhRqJCqYptbtxPrBDZhqWi - previousState.vjdbguhRqJCqYptbtxPrBDZhqWi;
deltaState.FhUfsjArsyzJKOAwYaJmjeeKXcxE = currentState.FhUfsjArsyzJKOAwYaJmjeeKXcxE - previousState.FhUfsjArsyzJKOAwYaJmjeeKXcxE;
deltaState.MuNBpiAYExXOtVyOBuhuDpFnhJEE = currentState.MuNBpiAYExXOtVyOBuhuDpFnhJEE - previousState.MuNBpiAYExXOtVyOBuhuDpFnhJEE;
deltaState.JjEBBxLNruFbVCFfpsmJDXibMUtz = currentState.JjEBBxLNruFbVCFfpsmJDXibMUtz - previousState.JjEBBxLNruFbVCFfpsmJDXibMUtz;

for (i = 0; i < currentState.zISxsxTMWxTGONdpqBjuYEvYDHw.Length; i++)
deltaState.zISxsxTMWxTGONdpqBjuYEvYDHw[i] = currentState.zISxsxTMWxTGONdpqBjuYEvYDHw[i] - previousState.zISxsxTMWxTGONdpqBjuYEvYDHw[i];
deltaState.WWmedVEcDFAriiMZlvquNTgTDpn = currentState.WWmedVEcDFAriiMZlvquNTgTDpn - previousState.WWmedVEcDFAriiMZlvquNTgTDpn;
deltaState.LrioUkFTkuAoxuFEuVtwVzypEwV = currentState.LrioUkFTkuAoxuFEuVtwVzypEwV - previousState.LrioUkFTkuAoxuFEuVtwVzypEwV;
deltaState.QXZZDtjjuWmrzGLGiifvNjeAXfJ = currentState.QXZZDtjjuWmrzGLGiifvNjeAXfJ - previousState.QXZZDtjjuWmrzGLGiifvNjeAXfJ;
deltaState.SYJPRdnrNSmZJPovDzMDhiRVopj = currentState.SYJPRdnrNSmZJPovDzMDhiRVopj - previousState.SYJPRdnrNSmZJPovDzMDhiRVopj;
deltaState.tkXOCniFAtnowBpdNCNhfnJEfNid = currentState.tkXOCniFAtnowBpdNCNhfnJEfNid - previousState.tkXOCniFAtnowBpdNCNhfnJEfNid;
deltaState.SSEbGCElLlJCHXuSEJRbNViOMEV = currentState.SSEbGCElLlJCHXuSEJRbNViOMEV - previousState.SSEbGCElLlJCHXuSEJRbNViOMEV;
deltaState.JrlqUNnalFIQwcjDBKSbcPyEgQpA = currentState.JrlqUNnalFIQwcjDBKSbcPyEgQpA - previousState.JrlqUNnalFIQwcjDBKSbcPyEgQpA;
deltaState.xDiReadrnSOtpXFZwarOYSbtcfOk = currentState.xDiReadrnSOtpXFZwarOYSbtcfOk - previousState.xDiReadrnSOtpXFZwarOYSbtcfOk;
deltaState.boJgmXxclRjhyJfqHeAWrPGSGcoG = currentState.boJgmXxclRjhyJfqHeAWrPGSGcoG - previousState.boJgmXxclRjhyJfqHeAWrPGSGcoG;

hasChanges = HasDeltaChanges();
if (hasChanges)
{
// elapsedTime holds the time of the last sample that changed, while sampleTime holds the time of
// every call; the two agree only on samples that changed.
elapsedTime = time;
// previousState is only replaced when something changed, so each delta is measured against the
// last changed report rather than the last sample. A drift smaller than one step per sample still
// adds up and is reported once it shows.
previousState.StXnvOhGwrwHsgGimAmpIvaHXic(currentState);
}
}

/// <summary>
/// Only the sample time and the two held reports are copied. currentState keeps pointing at this
/// tracker's own source report, and hasChanges and elapsedTime keep their values until the next
/// ComputeDelta.
/// </summary>
public void CopyFrom(DeltaTracker other)
{
sampleTime = other.sampleTime;
previousState.StXnvOhGwrwHsgGimAmpIvaHXic(other.previousState);
deltaState.StXnvOhGwrwHsgGimAmpIvaHXic(other.deltaState);
}

private bool HasDeltaChanges()
{
int i, j, k, m, n, s;
if (deltaState.QXZZDtjjuWmrzGLGiifvNjeAXfJ != 0)
return true;
if (deltaState.SYJPRdnrNSmZJPovDzMDhiRVopj != 0) return true;
if (deltaState.FhUfsjArsyzJKOAwYaJmjeeKXcxE != 0) return true;
if (deltaState.MuNBpiAYExXOtVyOBuhuDpFnhJEE != 0) return true;
if (deltaState.JjEBBxLNruFbVCFfpsmJDXibMUtz != 0) return true;

// The tests are in a different order from ComputeDelta, which does not matter because any single
// non-zero field is enough and the first one found returns true.
for (i = 0; i < currentState.zISxsxTMWxTGONdpqBjuYEvYDHw.Length; i++)
if (deltaState.zISxsxTMWxTGONdpqBjuYEvYDHw[i] != 0)
return true;

for (j = 0; j < currentState.pqLBZTGnlZVCzICADGVovVFibFUF.Length; j++)
if (deltaState.pqLBZTGnlZVCzICADGVovVFibFUF[j] != 0) return true;
if (deltaState.boJgmXxclRjhyJfqHeAWrPGSGcoG != 0) return true;
if (deltaState.sfvRJrpgrKyTDaUMdEKKgfciqaA != 0) return true;
if (deltaState.RKgwRiwIrEcQwGwOiZDKLAMVuyhc != 0) return true;
if (deltaState.pAiFBHEugnNFXaAnRlJQsQYlMKK != 0) return true;
if (deltaState.ZEGaSjJqALetrqPkzqsMKYHoJetF != 0) return true;
if (deltaState.gyNHgQVFSidnARGhJuWLXgInzyq != 0) return true;

for (k = 0; k < currentState.EKQDTDKepQJIFeIqOJIJncnGfTWi.Length; k++)
if (deltaState.EKQDTDKepQJIFeIqOJIJncnGfTWi[k] != 0)
return true;

for (m = 0; m < currentState.YltNexaLnzCfUZbnbKyBRQiMmGL.Length; m++)
if (deltaState.YltNexaLnzCfUZbnbKyBRQiMmGL[m] != 0)
return true;

for (n = 0; n < currentState.XBiIVmBJxdTOfxjronbxaixHEaMA.Length; n++)
if (deltaState.XBiIVmBJxdTOfxjronbxaixHEaMA[n])
return true;
if (deltaState.wFEOyFSIiBuQLToiSRegEhIXosq != 0) return true;
if (deltaState.tkXOCniFAtnowBpdNCNhfnJEfNid != 0) return true;
if (deltaState.SSEbGCElLlJCHXuSEJRbNViOMEV != 0) return true;
if (deltaState.YfbMDzHiOghaUAKBhcSDGmBGBzKG != 0) return true;
if (deltaState.WBQNKzOnpnyELHgIxBPmfzKReFJ != 0) return true;
if (deltaState.ZWpsZtfdXkmyHfHyJfsimNwJbxxH != 0) return true;
if (deltaState.WOQkfTxbJWzjFXlJkpRkWCknjvt != 0) return true;
if (deltaState.AqdTOtHXfLiEdUXhttFuTJNiHEzc != 0) return true;
if (deltaState.vjdbguhRqJCqYptbtxPrBDZhqWi != 0) return true;
if (deltaState.JrlqUNnalFIQwcjDBKSbcPyEgQpA != 0) return true;
if (deltaState.xDiReadrnSOtpXFZwarOYSbtcfOk != 0) return true;
if (deltaState.WWmedVEcDFAriiMZlvquNTgTDpn != 0) return true;
if (deltaState.LrioUkFTkuAoxuFEuVtwVzypEwV != 0) return true;

for (s = 0; s < currentState.IYyQmJejfxLBVHJanqUNVSVQrvx.Length; s++)
if (deltaState.IYyQmJejfxLBVHJanqUNVSVQrvx[s] != 0)
return true;
// Reached only when every field and array element of the delta is zero; a report identical to the
// previous one leaves hasChanges false and previousState untouched.
return false;
}
}

private partial class RecordBuffer
{
private System.Collections.Generic.List<JoystickInputManager.RecordBuffer.BufferSegment> records;
public RecordBuffer()
{
records = new System.Collections.Generic.List<JoystickInputManager.RecordBuffer.BufferSegment>();
}
}
}
