/*
 * Tracks per-frame input changes and a list of device map entries for a bridged platform input
 * manager. DeltaFrame.ComputeDifference subtracts the previous snapshot from the current one field
 * by field. It then asks HasAnyDifference whether any result is non-zero, and only then advances
 * the previous snapshot, so the baseline stays put across frames with no change.
 * ControllerMapRegistry keeps a list of entries matched by device instance. AddOrUpdate rewrites
 * the first matching entry or appends a new one, and either way then calls RemoveRecords with that
 * entry's index; ContainsMatch is a read-only linear search over the same list.
 */
using System.Collections.Generic;
using Rewired;

internal partial class DeltaPlatformInputManager : Rewired.PlatformInputManager, IPlatformInput
{
private partial class DeltaFrame
{
    #region Methods

    /// <summary>
    /// Call this after current has been filled for the frame. Every loop is bounded by current's
    /// array lengths, so the difference and previous arrays need at least that many elements or
    /// indexing throws. Example: a previous BrakeAxis of 0.25 and a current one of 0.75 give a
    /// difference of 0.5.
    /// </summary>
    public void ComputeDifference(float deltaTime) {
		
		// deltaTime is stored on every call, even when nothing changed, while appliedTime below is
		// only updated on a change.
		this.deltaTime = deltaTime;
   
		this.difference.FirstAxisX = this.current.FirstAxisX - this.previous.FirstAxisX;
		this.difference.BrakeAxis 			 = this.current.BrakeAxis 			 - this.previous.BrakeAxis;
		this.difference.ClutchAxis		 = this.current.ClutchAxis		 - this.previous.ClutchAxis;
		this.difference.LeftTriggerAxis = this.current.LeftTriggerAxis - this.previous.LeftTriggerAxis;
		this.difference.RightTriggerAxis = this.current.RightTriggerAxis - this.previous.RightTriggerAxis;
		this.difference.SecondAxisZ = this.current.SecondAxisZ - this.previous.SecondAxisZ;

		for( int i = 0; i < this.current.DpadAxes.Length; i++ ) {
			this.difference.DpadAxes[i] = this.current.DpadAxes[i] - this.previous.DpadAxes[i];
		}
		for( int i = 0; i < this.current.HatSwitches.Length; i++ ) {
			this.difference.HatSwitches[i] = this.current.HatSwitches[i] - this.previous.HatSwitches[i];
		}
		for( int i = 0; i < this.current.ButtonStates.Length; i++ ) {
			// Buttons are booleans, so the difference is a changed flag rather than a subtraction:
			// true when the button was pressed or released since the baseline.
			this.difference.ButtonStates[i] = this.current.ButtonStates[i] != this.previous.ButtonStates[i];
		}

		this.difference.ThirdAxisX = this.current.ThirdAxisX - this.previous.ThirdAxisX;
		this.difference.PitchAxis = this.current.PitchAxis - this.previous.PitchAxis;
		this.difference.ThirdAxisZ = this.current.ThirdAxisZ - this.previous.ThirdAxisZ;
		this.difference.FourthAxisX = this.current.FourthAxisX - this.previous.FourthAxisX;
		this.difference.FourthAxisY = this.current.FourthAxisY - this.previous.FourthAxisY;
		this.difference.FourthAxisZ = this.current.FourthAxisZ - this.previous.FourthAxisZ;

		for( int i = 0; i < this.current.TouchpadAxes.Length; i++ ) {
			this.difference.TouchpadAxes[i] = this.current.TouchpadAxes[i] - this.previous.TouchpadAxes[i];
		}

		this.difference.RightStickX = this.current.RightStickX - this.previous.RightStickX;
		this.difference.RightStickY = this.current.RightStickY - this.previous.RightStickY;
		this.difference.PointerX = this.current.PointerX - this.previous.PointerX;
		this.difference.LeftPaddleAxis = this.current.LeftPaddleAxis - this.previous.LeftPaddleAxis;
		this.difference.PointerZ = this.current.PointerZ - this.previous.PointerZ;
		this.difference.PointerW = this.current.PointerW - this.previous.PointerW;

		for( int i = 0; i < this.current.SliderAxes.Length; i++ ) {
			this.difference.SliderAxes[i] = this.current.SliderAxes[i] - this.previous.SliderAxes[i];
		}

		this.difference.GyroX = this.current.GyroX - this.previous.GyroX;
		this.difference.GyroY = this.current.GyroY - this.previous.GyroY;
		this.difference.GyroZ = this.current.GyroZ - this.previous.GyroZ;
		this.difference.AccelX = this.current.AccelX - this.previous.AccelX;
		this.difference.AccelY = this.current.AccelY - this.previous.AccelY;
		this.difference.AccelZ = this.current.AccelZ - this.previous.AccelZ;

		for( int i = 0; i < this.current.ButtonValues.Length; i++ ) {
			this.difference.ButtonValues[i] = this.current.ButtonValues[i] - this.previous.ButtonValues[i];
		}

		// When nothing changed, the difference is all zero and appliedTime keeps the delta of the
		// last frame that had a change.
		this.hasChanges = this.HasAnyDifference();
		if( this.hasChanges ) {
            this.appliedTime = deltaTime;
            // Copying the snapshot here makes the next call measure against this frame's values
            // rather than an older baseline.
            this.previous.CopyFrom(this.current);
        }
	}

    /// <summary>
    /// Copies only deltaTime, previous and difference; this frame's current, hasChanges and
    /// appliedTime are left as they are.
    /// </summary>
    public void CopyFrom(DeltaPlatformInputManager.DeltaFrame other){
        this.deltaTime = other.deltaTime;
        this.previous.CopyFrom( other.previous );
        this.difference.CopyFrom( other.difference );
    }

    /// <summary>
    /// Scans in the same order as ComputeDifference and returns at the first non-zero entry. Float
    /// comparisons are exact, so even a tiny drift such as 0.0001 counts as a change.
    /// </summary>
    private bool HasAnyDifference(){

		if( this.difference.FirstAxisX != 0 ) return true;
		if( this.difference.BrakeAxis != 0 ) return true;
		if( this.difference.ClutchAxis != 0 ) return true;
		if( this.difference.LeftTriggerAxis != 0 ) return true;
		if( this.difference.RightTriggerAxis != 0 ) return true;
		if( this.difference.SecondAxisZ != 0 ) return true;

		for( int i = 0; i < this.current.DpadAxes.Length; i++ ) {
			if( this.difference.DpadAxes[i] != 0 ) return true;
		}
		for( int i = 0; i < this.current.HatSwitches.Length; i++ ) {
			if( this.difference.HatSwitches[i] != 0 ) return true;
		}
		for( int i = 0; i < this.current.ButtonStates.Length; i++ ) {
			// The button difference is already a changed flag, so it is tested directly instead of
			// against zero.
			if( this.difference.ButtonStates[i] ) return true;
		}

		if( this.difference.ThirdAxisX != 0 ) return true;
		if( this.difference.PitchAxis != 0 ) return true;
		if( this.difference.ThirdAxisZ != 0 ) return true;
		if( this.difference.FourthAxisX != 0 ) return true;
		if( this.difference.FourthAxisY != 0 ) return true;
		if( this.difference.FourthAxisZ != 0 ) return true;

		for( int i = 0; i < this.current.TouchpadAxes.Length; i++ ) {
			if( this.difference.TouchpadAxes[i] != 0 ) return true;
		}

		if( this.difference.RightStickX != 0 ) return true;
		if( this.difference.RightStickY != 0 ) return true;
		if( this.difference.PointerX != 0 ) return true;
		if( this.difference.LeftPaddleAxis != 0 ) return true;
		if( this.difference.PointerZ != 0 ) return true;
		if( this.difference.PointerW != 0 ) return true;

		for( int i = 0; i < this.current.SliderAxes.Length; i++ ) {
			if( this.difference.SliderAxes[i] != 0 ) return true;
		}

		if( this.difference.GyroX != 0 ) return true;
		if( this.difference.GyroY != 0 ) return true;
		if( this.difference.GyroZ != 0 ) return true;
		if( this.difference.AccelX != 0 ) return true;
		if( this.difference.AccelY != 0 ) return true;
		if( this.difference.AccelZ != 0 ) return true;

		for( int i = 0; i < this.current.ButtonValues.Length; i++ ) {
			if( this.difference.ButtonValues[i] != 0 ) return true;
		}

		// Reached only when every axis and every array element of the difference is zero or false.
		return false;
	}
    #endregion
}
private partial class ControllerMapRegistry
{
    #region Fields

    /// <summary>
    /// Holds one entry per device added through AddOrUpdate. No code here removes entries directly;
    /// that is left to RemoveRecords.
    /// </summary>
    List<DeltaPlatformInputManager.ControllerMapRegistry.ControllerMapEntry> entries;
    #endregion

    #region Constructors
    public ControllerMapRegistry() {
		this.entries = new List<DeltaPlatformInputManager.ControllerMapRegistry.ControllerMapEntry>();
	}

    #endregion

    #region Methods

    /// <summary>
    /// A null device is ignored. Matching uses Instance mode only, and only the first matching
    /// entry is rewritten before the method returns.
    /// </summary>
    public void AddOrUpdate(DeltaPlatformInputManager.BridgedJoystick deviceInfo) {
		if( deviceInfo == null ) return;
		// Look for a matching deviceInfo
		for( int i = 0; i <this.entries.Count; i++ ) {
			if( this.entries[i].Matches( deviceInfo, 
                DeltaPlatformInputManager.ControllerMapRegistry.AssignmentMode.Instance ) ) {
				this.entries[i].RewiredId = deviceInfo.rewiredId;
				this.entries[i].InstanceGuid = deviceInfo.instanceGuid;
				this.entries[i].TypeIdentifierGuid = deviceInfo.NameHashGuid;
				this.entries[i].InputManagerId = deviceInfo.inputManagerId;
				this.entries[i].HardwareAxisCount = deviceInfo.BaseAxisCount;
				this.entries[i].HardwareButtonCount = deviceInfo.AxisCount;
				this.entries[i].HardwareHatCount = deviceInfo.HatCount;
				// Passes the index of the entry just rewritten, along with the device's id and
				// instance guid.
				this.RemoveRecords( deviceInfo.rewiredId, deviceInfo.instanceGuid, i );
				return;
			}
		}
		// No matching deviceInfo found. Add it.
		List<DeltaPlatformInputManager.ControllerMapRegistry.ControllerMapEntry> entryList = this.entries;
		DeltaPlatformInputManager.ControllerMapRegistry.ControllerMapEntry entry = new DeltaPlatformInputManager.ControllerMapRegistry.ControllerMapEntry();
		entry.RewiredId = deviceInfo.rewiredId;
		entry.InstanceGuid = deviceInfo.instanceGuid;
		entry.TypeIdentifierGuid = deviceInfo.NameHashGuid;
        entry.InputManagerId = deviceInfo.inputManagerId ;
        entry.HardwareAxisCount = deviceInfo.BaseAxisCount ;
		entry.HardwareButtonCount = deviceInfo.AxisCount;
		entry.HardwareHatCount = deviceInfo.HatCount;
        entryList.Add( entry );
		// Count - 1 is the index of the entry just appended: with 3 entries before the add, the
		// new entry sits at index 3.
		this.RemoveRecords( deviceInfo.rewiredId, deviceInfo.instanceGuid, this.entries.Count - 1 );
	}

	/// <summary>
	/// Returns true at the first entry that matches under the given mode; an empty list gives
	/// false. Unlike AddOrUpdate, deviceInfo is not null-checked here, so a null device is handed
	/// straight to Matches.
	/// </summary>
	public bool ContainsMatch( DeltaPlatformInputManager.BridgedJoystick deviceInfo, DeltaPlatformInputManager.ControllerMapRegistry.AssignmentMode type ) {
		// Try to find the deviceInfo
		for( int i = 0; i < this.entries.Count; i++ ) {
			if( this.entries[i].Matches( deviceInfo, type ) ) {
				return true;
            }
        }
        return false;
	}
    #endregion
}
}
