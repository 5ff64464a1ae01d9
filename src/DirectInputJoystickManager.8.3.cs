/*
 * Tracks per-poll changes in a joystick's axis and button readings, and keeps a list of assignment
 * records for joystick entries. ComputeDelta subtracts the Previous snapshot from Latest into
 * Delta, then uses HasChanges to decide whether Previous is advanced to Latest. AssignmentStrategy
 * finds an existing record by instance GUID, or appends a new one, and then calls RemoveRecords
 * with that record's index. Warning CS0108 (a member hides an inherited member) is suppressed for
 * the whole file.
 */
#pragma warning disable 0108
using System.Collections.Generic;
using UnityEngine;

#region "WindowsPlatformInputManager"

internal partial class DirectInputJoystickManager : Rewired.PlatformInputManager, IPlatformInputSource
{
	#region Platform-specific Classes

	#region System State

	private partial class InputStateDelta
	{
		#region Internal Methods

		/// <summary>
		/// Callers must fill Latest before calling. The Delta arrays must be at least as long as
		/// the matching Latest arrays, because every loop is bounded by Latest's length.
		/// PendingValue records timeDif on every call, while LastValue records it only when a
		/// change is found.
		/// </summary>
		public void ComputeDelta(double timeDif) {
			this.PendingValue = timeDif;
			Delta.MainAxisX = Latest.MainAxisX - Previous.MainAxisX;
			Delta.BrakeAxis = Latest.BrakeAxis - Previous.BrakeAxis;
			Delta.ClutchAxis = Latest.ClutchAxis - Previous.ClutchAxis;
			Delta.MainAxisW = Latest.MainAxisW - Previous.MainAxisW;
			Delta.HandbrakeAxis = Latest.HandbrakeAxis - Previous.HandbrakeAxis;
			Delta.BoostAxis = Latest.BoostAxis - Previous.BoostAxis;
			for(int i = 0; i < Latest.AxisValues.Length; i++) Delta.AxisValues[i] = Latest.AxisValues[i] - Previous.AxisValues[i];
			for(int i = 0; i < Latest.ButtonBits.Length; i++) Delta.ButtonBits[i] = Latest.ButtonBits[i] - Previous.ButtonBits[i];
			// Buttons are compared for inequality rather than subtracted, so a Delta entry is true
			// whenever the button flipped in either direction.
			for(int i = 0; i < Latest.ButtonStates.Length; i++) Delta.ButtonStates[i] = Latest.ButtonStates[i] != Previous.ButtonStates[i];
			Delta.SideAxisX = Latest.SideAxisX - Previous.SideAxisX;
			Delta.SideAxisY = Latest.SideAxisY - Previous.SideAxisY;
			Delta.SideAxisZ = Latest.SideAxisZ - Previous.SideAxisZ;
			Delta.RollAxis = Latest.RollAxis - Previous.RollAxis;
			Delta.SideAxisV = Latest.SideAxisV - Previous.SideAxisV;
			Delta.FocusAxis = Latest.FocusAxis - Previous.FocusAxis;
			for(int i = 0; i < Latest.PedalAxes.Length; i++) Delta.PedalAxes[i] = Latest.PedalAxes[i] - Previous.PedalAxes[i];
			Delta.LeftPedalAxis = Latest.LeftPedalAxis - Previous.LeftPedalAxis;
			Delta.RightPedalAxis = Latest.RightPedalAxis - Previous.RightPedalAxis;
			Delta.SideAxis = Latest.SideAxis - Previous.SideAxis;
			Delta.LookAxis = Latest.LookAxis - Previous.LookAxis;
			Delta.MoveAxis = Latest.MoveAxis - Previous.MoveAxis;
			Delta.FireAxis = Latest.FireAxis - Previous.FireAxis;
			for(int i = 0; i < Latest.StickAxes.Length; i++) Delta.StickAxes[i] = Latest.StickAxes[i] - Previous.StickAxes[i];
			Delta.AimAxisX = Latest.AimAxisX - Previous.AimAxisX;
			Delta.AimAxisY = Latest.AimAxisY - Previous.AimAxisY;
			Delta.CursorAxisX = Latest.CursorAxisX - Previous.CursorAxisX;
			Delta.CursorAxisY = Latest.CursorAxisY - Previous.CursorAxisY;
			Delta.FourthAxisV = Latest.FourthAxisV - Previous.FourthAxisV;
			Delta.FourthAxisU = Latest.FourthAxisU - Previous.FourthAxisU;
			for(int i = 0; i < Latest.QuaternaryAxes.Length; i++) Delta.QuaternaryAxes[i] = Latest.QuaternaryAxes[i] - Previous.QuaternaryAxes[i];
			// Example: Latest.BrakeAxis 0.6 and Previous.BrakeAxis 0.4 give a delta of 0.2, which
			// is nonzero, so ValueChanged becomes true.
			this.ValueChanged = HasChanges();
			// When nothing changed, Previous is left untouched. Later calls therefore keep
			// measuring against the last snapshot in which a change was seen.
			if(!this.ValueChanged) return;
			LastValue = timeDif;
			Previous.CopyFrom(Latest);
		}

		/// <summary>
		/// Copies PendingValue, Previous and Delta from the other instance. Latest, ValueChanged
		/// and LastValue are left as they are.
		/// </summary>
		public void CopyFrom(DirectInputJoystickManager.InputStateDelta value) {
			this.PendingValue = value.PendingValue;
			Previous.CopyFrom(value.Previous);
			Delta.CopyFrom(value.Delta);
		}

		/// <summary>
		/// Returns at the first nonzero axis or button difference, or at the first flipped button
		/// flag. It returns false only when every checked entry is zero or false.
		/// </summary>
		private bool HasChanges() {
			if(Delta.BrakeAxis != 0) return true;
			if(Delta.ClutchAxis != 0) return true;
			if(Delta.MainAxisW != 0) return true;
			if(Delta.HandbrakeAxis != 0) return true;
			if(Delta.BoostAxis != 0) return true;
			for(int i = 0; i < Latest.AxisValues.Length; i++) {
				if(Delta.AxisValues[i] != 0) return true;
			}
			for(int i = 0; i < Latest.ButtonBits.Length; i++) {
				if(Delta.ButtonBits[i] != 0) return true;
			}
			for(int i = 0; i < Latest.ButtonStates.Length; i++) {
				if(Delta.ButtonStates[i]) return true;
			}
			if(Delta.SideAxisX != 0) return true;
			if(Delta.SideAxisY != 0) return true;
			if(Delta.SideAxisZ != 0) return true;
			if(Delta.RollAxis != 0) return true;
			if(Delta.SideAxisV != 0) return true;
			if(Delta.FocusAxis != 0) return true;
			for(int i = 0; i < Latest.PedalAxes.Length; i++) {
				if(Delta.PedalAxes[i] != 0) return true;
			}
			if(Delta.LeftPedalAxis != 0) return true;
			if(Delta.RightPedalAxis != 0) return true;
			if(Delta.SideAxis != 0) return true;
			if(Delta.LookAxis != 0) return true;
			if(Delta.MoveAxis != 0) return true;
			if(Delta.FireAxis != 0) return true;
			for(int i = 0; i < Latest.StickAxes.Length; i++) {
				if(Delta.StickAxes[i] != 0) return true;
			}
			if(Delta.AimAxisX != 0) return true;
			if(Delta.AimAxisY != 0) return true;
			if(Delta.CursorAxisX != 0) return true;
			if(Delta.CursorAxisY != 0) return true;
			if(Delta.FourthAxisV != 0) return true;
			if(Delta.FourthAxisU != 0) return true;
			for(int i = 0; i < Latest.QuaternaryAxes.Length; i++) {
				if(Delta.QuaternaryAxes[i] != 0) return true;
			}
			return false;
		}

		#endregion

	}

	#endregion
	#region GUID Map

	private partial class AssignmentStrategy
	{
		/// <summary>
		/// Holds one record per joystick. Lookups walk this list in order, so the first record that
		/// matches is the one used.
		/// </summary>
		List<AssignmentCandidate> MapEntries;

		public AssignmentStrategy() {
			MapEntries = new List<AssignmentCandidate>();
		}

		/// <summary>
		/// A null source is ignored. Otherwise the first record that matches by instance GUID is
		/// overwritten field by field, and if none matches, a new record is appended.
		/// </summary>
		public void AddOrUpdate(JoystickEntry source) {
			if(source == null) return;
			int count = MapEntries.Count;
			for(int i = 0; i < count; i++) {
				// Only instance-GUID matching is used here, so a device reporting the same
				// instance GUID updates its earlier record instead of adding a second one.
				if(!MapEntries[i].Matches(source, AssignmentPolicy.ByInstanceGuid)) continue;
				// an entry with a matching GUID already exists
				MapEntries[i].RewiredId = source.rewiredId;
				MapEntries[i].InstanceGuid = source.instanceGuid;
				MapEntries[i].TypeIdentifierGuid = source.hashedGuid;
				MapEntries[i].LastInputManagerId = source.inputManagerId;
				MapEntries[i].HardwareAxisCount = source.vendorId;
				MapEntries[i].HardwareButtonCount = source.ButtonCount;
				MapEntries[i].HardwareHatCount = source.HatCount;
				// Update the mappings
				RemoveRecords(source.rewiredId, source.instanceGuid, i);
				return;
			}
			// entry doesn't exist, so add one
			MapEntries.Add(new AssignmentCandidate() {
				RewiredId = source.rewiredId,
				InstanceGuid = source.instanceGuid,
				TypeIdentifierGuid = source.hashedGuid,
				LastInputManagerId = source.inputManagerId,
				HardwareAxisCount = source.vendorId,
				HardwareButtonCount = source.ButtonCount,
				HardwareHatCount = source.HatCount
			});
			// The new record was just appended, so Count - 1 is its index.
			RemoveRecords(source.rewiredId, source.instanceGuid, MapEntries.Count - 1);
		}

		/// <summary>
		/// Scans the records in order using the caller's matching policy and stops at the first
		/// hit. An empty list gives false.
		/// </summary>
		public bool ContainsMatch(JoystickEntry source, AssignmentPolicy matchBy) {
			int count = MapEntries.Count;
			for(int i = 0; i < count; i++) {
				if(MapEntries[i].Matches(source, matchBy)) return true;
			}
			return false;
		}
	}

	#endregion
	#endregion
}

#endregion
