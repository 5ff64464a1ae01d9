/*
 * Keeps the manager's joystick list in step with the DirectInput game controllers attached to the
 * system. RefreshIfNeeded takes a device list from deviceListLatch, and UpdateFromDevices compares
 * its instance GUIDs with the current entries. Only when they differ does RebuildJoysticks
 * initialize the linked devices and assign their ids. Ids come in stages: reuse from matching
 * previous devices, then from joystickMapper records, then fresh ones. joystickEntries and
 * joystickCount are read and replaced under syncLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rewired;
using Rewired.Interfaces;
using Rewired.Utils;

internal partial class JoystickInputManager : Rewired.PlatformInputManager
  , IDirectInputSource
{
  /// <summary>
  /// Builds a new list from the linked entries of a. A device whose Initialize2 throws is left out,
  /// so one faulty device does not stop the rebuild. addedCount ends as the number of kept devices
  /// reporting IsBluetooth.
  /// </summary>
  private void RebuildJoysticks(List<JoystickInputManager.DeviceInfo> a)
  {
    int o;
    int r;
    int v;
    int w;
    List<JoystickInputManager.JoystickDevice> b;
    b = new List<JoystickInputManager.JoystickDevice>();
    this.addedCount = 0;
    for (o = (a != null) ? a.Count : 0, r = 0; r < o; r++)
    {
      if (a[r] == null || !a[r].IsLinked)
        continue;
      try
      {
        JoystickInputManager.JoystickDevice s = a[r].Joystick;
        s.Initialize2();
        if (s.IsBluetooth)
        {
          ++this.addedCount;
        }
        b.Add(s);
        continue;
      }
      catch (Exception _)
      {
      }
    }
    // changeFlag is reset only when no Bluetooth device was kept, but deviceChangeDetector
    // receives the count either way.
    if (this.addedCount == 0)
      this.changeFlag.ResetState();
    this.deviceChangeDetector.SetLastValue(this.addedCount);
    List<JoystickInputManager.JoystickDevice> t;
    int u;
    // Ids are assigned before the swap so the previous entries are still available for matching.
    // Old entries absent from the new list raise the device event with false, and new ones absent
    // from the old list raise it with true.
    lock (this.syncLock)
    {
      t = this.joystickEntries;
      u = this.joystickCount;
      v = b.Count;
      this.AssignJoystickIds(u, v, t, b);
      for (w = 0; w < v; ++w)
      {
        if (this._UpdateControllerInfoEvent != null)
          this._UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs((IInputManagerJoystickPublic) b[w]));
      }
      this.MarkUnmatchedEntries(t, b, false);
      this.MarkUnmatchedEntries(b, t, true);
      this.DisposeRemovedJoysticks(b, t);
      this.joystickEntries = b;
      this.joystickCount = b.Count;
    }
  }

  /// <summary>
  /// o stays empty when an argument is null, the normalized name is empty, no spec matches its
  /// invariant lower-case form, or anything throws. Otherwise the spec's Bluetooth data is copied
  /// onto the device before the name is built.
  /// </summary>
  private void FillJoystickInfo(
    JoystickInputManager.JoystickDevice a,
    ControllerDescriptor b,
    out string o)
  {
    o = string.Empty;
    if (a == null || b == null)
      return;
    string r = NameNormalizer.Normalize(b.DeviceName);
    if (string.IsNullOrEmpty(r))
      return;
    try
    {
      ControllerSpec s = ControllerSpecLookup.Find(r.ToLower(CultureInfo.InvariantCulture));
      if (s == null)
        return;
      a.IsBluetooth = s.IsBluetooth;
      a.BluetoothName = s.BluetoothName;
      o = ControllerNameBuilder.Build(s, a.HardwarePidVid, a.ProductName, a.BluetoothName);
      s.Dispose();
    }
    catch (Exception _)
    {
    }
  }

  private void UpdateJoysticks()
  {
    lock (this.syncLock)
    {
      for (int a = 0; a < this.joystickCount; ++a)
      {
        try
        {
          // Each device is polled inside its own try, so an exception from one does not skip the
          // rest. While suspendUpdates is set, devices flagged IsXInputDevice are not updated.
          JoystickInputManager.JoystickDevice b = this.joystickEntries[a];
          if (b != null && b.TryStartHandle() && (!this.suspendUpdates || !b.IsXInputDevice))
            b.Update();
        }
        catch
        {
        }
      }
    }
  }

  private IList<IDeviceInstance> EnumerateDevices()
  {
    try
    {
      IList<IDeviceInstance> a = this.directInput.GetDevices(DeviceClass.GameControl, ConnectionMode.AttachedOnly);
      this.deviceCount2 = (a != null) ? a.Count : 0;
      return a;
    }
    catch
    {
      // On failure this logs the error, sets deviceCount2 to 0 and returns the shared empty list
      // rather than null.
      Rewired.Logger.LogError((object) "Error getting devices from Direct Input!");
      this.deviceCount2 = 0;
      return Rewired.Utils.EmptyObjects<IDeviceInstance>.EmptyReadOnlyIListT;
    }
  }

  private void RefreshDevices()
  {
    this.directInput.GetDevices();
  }

  /// <summary>
  /// a and o are the previous count and list, and b and r are the new ones. Matching against
  /// previous devices runs only when both lists are nonempty; joystickMapper records come next. Any
  /// device still below 0 then gets the smallest free inputManagerId and a fresh rewiredId. Sorting
  /// by priority first lets earlier devices claim matches first, and the final sort restores
  /// display order.
  /// </summary>
  private void AssignJoystickIds(
    int a,
    int b,
    List<JoystickInputManager.JoystickDevice> o,
    List<JoystickInputManager.JoystickDevice> r)
  {
    bool s = a > 0 && b > 0;
    int t;
    if (b > 0)
    {
      r.Sort(new Comparison<JoystickInputManager.JoystickDevice>(JoystickInputManager.JoystickDevice.CompareBySortPriority));
    }
    if (s)
    {
      this.AssignNewJoysticks(b, r, a, o, JoystickInputManager.ChangeLog.MappingMode.Any);
      this.AssignNewJoysticks(b, r, a, o, JoystickInputManager.ChangeLog.MappingMode.Exact);
    }
    this.AssignJoystickSlots(b, r, JoystickInputManager.ChangeLog.MappingMode.Any);
    this.AssignJoystickSlots(b, r, JoystickInputManager.ChangeLog.MappingMode.Exact);
    for (t = 0; t < b; ++t)
    {
      JoystickInputManager.JoystickDevice u = r[t];
      if (u != null && u.inputManagerId < 0)
      {
        u.inputManagerId = this.NextInputManagerId(r);
        u.rewiredId = this.getNewJoystickId();
        this.joystickMapper.AddOrUpdate(u);
      }
    }
    r.Sort(new Comparison<JoystickInputManager.JoystickDevice>(JoystickInputManager.JoystickDevice.CompareBySortOrder));
  }

  /// <summary>
  /// Sets inputManagerId to -1 on every entry holding id o except the one at index b.
  /// </summary>
  private void ClearInputManagerId(
    List<JoystickInputManager.JoystickDevice> a,
    int b,
    int o)
  {
    int r = a.Count;
    for (int s = 0; s < r; ++s)
    {
      if (a[s] != null && a[s].inputManagerId == o && s != b)
        a[s].inputManagerId = -1;
    }
  }

  private bool IsInputManagerIdUnused(
    List<JoystickInputManager.JoystickDevice> a,
    int b)
  {
    int o = a.Count;
    for (int r = 0; r < o; ++r)
    {
      if (a[r] != null && a[r].inputManagerId == b)
        return false;
    }
    return true;
  }

  /// <summary>
  /// Returns the smallest non-negative id no entry holds, rescanning after each hit. Example: with
  /// ids 0, 1 and 3 held, 0 and 1 are rejected and 2 is returned.
  /// </summary>
  private int NextInputManagerId(
    List<JoystickInputManager.JoystickDevice> a)
  {
    int b = 0;
    while (true)
    {
      bool o = false;
      int r = a.Count;
      int s = 0;
      while (s < r)
      {
        if (a[s] != null && a[s].inputManagerId == b)
        {
          o = true;
          break;
        }
        ++s;
      }
      if (o)
        ++b;
      else
        break;
    }
    return b;
  }

  private bool ContainsRewiredId(
    List<JoystickInputManager.JoystickDevice> a,
    int b)
  {
    if (a != null)
    {
      int o = 0;
      while (o < a.Count)
      {
        if (a[o].rewiredId == b)
          return true;
        ++o;
      }
    }
    return false;
  }

  private void AssignNewJoysticks(
    int a,
    List<JoystickInputManager.JoystickDevice> b,
    int o,
    List<JoystickInputManager.JoystickDevice> r,
    JoystickInputManager.ChangeLog.MappingMode s)
  {
    // With the enum's default mode a match level of at least 2 is required; any other mode accepts
    // level 1.
    int t = 2;
    if (s != default(JoystickInputManager.ChangeLog.MappingMode))
      t = 1;
    int u;
    JoystickInputManager.JoystickDevice v;
    int w;
    JoystickInputManager.JoystickDevice x;
    for (u = 0; u < a; ++u)
    {
      v = b[u];
      if (v != null && v.inputManagerId < 0)
      {
        w = 0;
        while (w < o)
        {
          x = r[w];
          // A previous device is reused only if its id is not already held in the new list. This
          // keeps two new devices from sharing one id, and the first qualifying match wins.
          if (x != null && !this.ContainsRewiredId(b, x.rewiredId) && v.MatchLevel(x) >= t)
          {
            v.CopyFrom(x);
            this.joystickMapper.AddOrUpdate(v);
            break;
          }
          ++w;
        }
      }
    }
  }

  /// <summary>
  /// For each device without an id, this uses the joystickMapper record for mode o. The record is
  /// skipped if its RewiredId is already held in b or its LastInputManagerId is negative. If that
  /// id is taken, the next free id is used and written back to the record. Example: with 0 and 1
  /// held and a record saying 1, the device gets 2.
  /// </summary>
  private void AssignJoystickSlots(
    int a,
    List<JoystickInputManager.JoystickDevice> b,
    JoystickInputManager.ChangeLog.MappingMode o)
  {
    JoystickInputManager.JoystickDevice s;
    JoystickInputManager.ChangeLog.ChangeRecord t;
    int u;
    for (int r = 0; r < a; ++r)
    {
      s = b[r];
      if (s == null || s.inputManagerId >= 0)
        continue;
      t = this.joystickMapper.FindRecord(s, o);
      if (t == null || this.ContainsRewiredId(b, t.RewiredId))
        continue;
      u = t.LastInputManagerId;
      if (u < 0)
        continue;
      if (!this.IsInputManagerIdUnused(b, u))
      {
        u = this.NextInputManagerId(b);
        t.LastInputManagerId = u;
      }
      s.inputManagerId = u;
      s.rewiredId = t.RewiredId;
      this.joystickMapper.AddOrUpdate(s);
    }
  }

  private void RefreshIfNeeded()
  {
    // A pending change clears the flag and asks a not-ready latch to refresh. Devices are
    // processed only if the latch is ready and can be acquired.
    if (this.deviceChangePending)
      this.ClearRefreshRequest();
    if (!this.deviceListLatch.IsReady || !this.deviceListLatch.TryAcquire())
      return;
    this.UpdateFromDevices(this.deviceListLatch.IsActive);
  }

  private void ClearRefreshRequest()
  {
    this.deviceChangePending = false;
    if (this.deviceListLatch.IsReady)
      return;
    this.deviceListLatch.Refresh();
  }

  private void UpdateFromDevices(
    List<JoystickInputManager.DeviceInfo> a)
  {
    // An unchanged GUID set skips the rebuild, so existing devices keep their ids and objects.
    if (!this.HasDeviceChanges(JoystickInputManager.DeviceInfo.ExtractDevices(a)))
      return;
    this.RebuildJoysticks(a);
  }

  /// <summary>
  /// Checks both directions: a GUID new to the entries, or an entry whose GUID is gone. Only
  /// membership is compared, so duplicate GUIDs do not count as a change. The nested lock taken in
  /// ContainsInstanceGuid is allowed because C# locks are reentrant on one thread.
  /// </summary>
  private bool HasDeviceChanges(IList<IDeviceInstance> a)
  {
    int o;
    int r;
    int s;
    int t;
    lock (this.syncLock)
    {
      for (o = a.Count, r = 0; r < o; ++r)
      {
        if (a[r] != null && !this.ContainsInstanceGuid(a[r].InstanceGuid))
        {
          return true;
        }
      }
      for (s = this.joystickEntries.Count, t = 0; t < s; ++t)
      {
        if (this.joystickEntries[t] != null && !this.HasDeviceWithGuid(a, this.joystickEntries[t].instanceGuid))
        {
          return true;
        }
      }
    }
    return false;
  }

  private bool ContainsInstanceGuid(Guid a)
  {
    int b;
    int o;
    bool r;
    lock (this.syncLock)
    {
      b = this.joystickEntries.Count;
      o = 0;
      while (o < b)
      {
        if (this.joystickEntries[o] != null && this.joystickEntries[o].instanceGuid == a)
        {
          r = true;
          return r;
        }
        ++o;
      }
    }
    return false;
  }

  private bool HasDeviceWithGuid(
    IList<IDeviceInstance> a,
    Guid b)
  {
    int o = a.Count;
    for (int r = 0; r < o; ++r)
    {
      if (a[r] != null && a[r].InstanceGuid == b)
        return true;
    }
    return false;
  }

  /// <summary>
  /// Raises the event with flag o for each non-null entry of a whose instanceGuid has no match in
  /// b. A null b leaves every entry unmatched, and a null a does nothing.
  /// </summary>
  private void MarkUnmatchedEntries(
    List<JoystickInputManager.JoystickDevice> a,
    List<JoystickInputManager.JoystickDevice> b,
    bool o)
  {
    if (a == null)
      return;
    int r = (a != null) ? a.Count : 0;
    int s = (b != null) ? b.Count : 0;
    for (int t = 0; t < r; ++t)
    {
      JoystickInputManager.JoystickDevice u = a[t];
      if (u != null)
      {
        bool v = false;
        if (b != null)
        {
          for (int w = 0; w < s; ++w)
          {
            JoystickInputManager.JoystickDevice x = b[w];
            if (x != null && u.instanceGuid == x.instanceGuid)
            {
              v = true;
              break;
            }
          }
        }
        if (!v)
          this.RaiseDeviceEvent(a[t], o);
      }
    }
  }
}
