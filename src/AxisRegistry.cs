/*
 * Collects axes in a list until Finish freezes them into an array, and the value getters then read
 * that array by index. Both getters return 0 for an out-of-range index. Finish must run before
 * GetValue or GetRawValue, because the array is null until then.
 */
using System.Collections.Generic;
using Rewired.Utils;

internal class AxisRegistry : AxisBuilder {
    private List<HidAxis> pendingAxes;
    private HidAxis[] axes;
    private bool finished;
    public AxisRegistry () : base ()
    {
      pendingAxes = new List<HidAxis>();
    }
    public override void AddAxis ( HidAxis i )
    {
      pendingAxes.Add ( i );
    }
    public float GetValue ( int i )
    {
      if
      ( i >= 0 && i < axes.Length )
      {
        return Normalize ( axes[i].Value );
      }
      return 0;
    }
    public int GetRawValue ( int i )
    {
      if
      ( i >= 0 && i < axes.Length )
      {
        return ( int ) ( axes[i].RawValue );
      }
      return 0;
    }
    public override void Finish ()
    {
      // Repeated calls return early, so the array is not rebuilt from the list that the first call
      // dropped.
      if
      ( finished == true ) return;
      finished = true;
      axes = pendingAxes.ToArray();
      pendingAxes = null;
    }
    private float Normalize ( int i )
    {
      if
      ( i == 0 ) return 0;
      // Divides the magnitude by 65535 and puts the sign back, so -65535 gives -1 and 32767 gives
      // about 0.5; the clamp caps larger magnitudes at ±1.
      return MathTools.Clamp ( MathTools.Abs ( i ) / 65535f * MathTools.Sign ( i ) , -1f , 1f );
    }
}
