/*
 * Keeps a list of joystick controllers in step with the devices that are attached, and updates the
 * connected ones. A device poll starts a background device source; when it has finished, the
 * reported device instance GUIDs are compared with the current list, and on any difference the
 * whole list is rebuilt. The rebuild runs under syncLock. It gives each new controller an id by
 * matching it against the previous list, then against the device tracker's history, and last by
 * taking the lowest free id. It then raises info, disconnect and connect events before swapping in
 * the new list. UpdateControllers takes the same lock, so it never walks a list that is being
 * swapped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Rewired;
using Rewired.Interfaces;

internal partial class JoystickInputManager : PlatformInputManager, IJoystickInputSource
    {
      private void ReadDeviceStates(List<DeviceInfo> devices)
      {
        // The new list is filled outside the lock and only published at the end, so
        // UpdateControllers keeps reading the old list until then.
        List<JoystickController> newControllers = new List<JoystickController>();
        this.nextJoystickId = 0;
        int count = devices != null ? devices.Count : 0;
        for (int index = 0; index < count; ++index)
        {
          // Entries that are null or not yet complete are left out, so they count as absent and
          // may raise a disconnect for a controller that was listed before.
          if (devices[index] == null || !devices[index].IsComplete)
            continue;
          // An exception from one device is swallowed so that the remaining devices still get
          // listed; the failing device is simply left out.
          try
          {
            JoystickController controller = devices[index].Joystick;
            controller.Initialize2();
            if (controller.IsBluetoothDevice)
              ++this.nextJoystickId;
            newControllers.Add(controller);
          }
          catch (Exception)
          {
          }
        }
        if (this.nextJoystickId == 0)
          this.pollGate.Reset();
        this.changeMonitor.SetLastValue(this.nextJoystickId);
        // Ids are assigned before any event is raised, so handlers see the final inputManagerId
        // and rewiredId values. The disconnect pass compares old against new, and the connect pass
        // compares new against old.
        lock (this.syncLock)
        {
          List<JoystickController> oldControllers = this.controllers;
          int oldCount = this.controllerCount;
          int newCount = newControllers.Count;
          this.AssignControllerIds(oldCount, newCount, oldControllers, newControllers);
          for (int index = 0; index < newCount; ++index)
          {
            if (this._UpdateControllerInfoEvent != null)
              this._UpdateControllerInfoEvent(new UpdateControllerInfoEventArgs((IInputManagerJoystickPublic) newControllers[index]));
          }
          this.SyncControllerLists(oldControllers, newControllers, false);
          this.SyncControllerLists(newControllers, oldControllers, true);
          this.ResetMissingJoysticks(newControllers, oldControllers);
          // The list and its count are replaced together inside the lock because UpdateControllers
          // uses controllerCount as its loop bound over controllers.
          this.controllers = newControllers;
          this.controllerCount = newControllers.Count;
        }
      }

      private void ApplyDeviceMapping(JoystickController controller, DeviceObjectList deviceObjects, out string identifier)
      {
        // identifier stays empty on every early return and when an exception is caught, so callers
        // can test for empty rather than for failure.
        identifier = string.Empty;
        if (controller == null || deviceObjects == null)
          return;
        string profileKey = DeviceEventMapper.GetProfileKey(deviceObjects.DevicePath);
        if (string.IsNullOrEmpty(profileKey))
          return;
        try
        {
          // The key is lowercased with the invariant culture so that the profile lookup does not
          // depend on the current culture.
          IHidDevice hidDevice = ProfileLoader.Load(profileKey.ToLower(CultureInfo.InvariantCulture));
          if (hidDevice == null)
            return;
          controller.IsBluetoothDevice = hidDevice.IsBluetooth;
          controller.BluetoothDeviceName = hidDevice.BluetoothName;
          identifier = ProfileSerializer.BuildIdentifier(hidDevice, controller.HardwareGuid, controller.ProductName, controller.BluetoothDeviceName);
          hidDevice.Dispose();
        }
        catch (Exception)
        {
        }
      }

      private void UpdateControllers()
      {
        lock (this.syncLock)
        {
          // Disconnected controllers are skipped. When skipInactive is set, XInput devices are
          // skipped too. An exception from one controller does not stop the rest from updating.
          for (int index = 0; index < this.controllerCount; ++index)
          {
            try
            {
              JoystickController controller = this.controllers[index];
              if (controller == null || !controller.CheckConnection())
                continue;
              if (this.skipInactive && controller.IsXInputDevice)
                continue;
              controller.Update();
            }
            catch
            {
            }
          }
        }
      }

      private IList<DirectInputDevice> GetDirectInputDevices()
      {
        try
        {
          // Only attached game-control devices are requested. deviceCount2 mirrors the size of the
          // returned list.
          IList<DirectInputDevice> devices = this.directInput.GetDevices(DeviceClass.GameControl, DeviceFlags.AttachedOnly);
          this.deviceCount2 = devices != null ? devices.Count : 0;
          return devices;
        }
        catch
        {
          Logger.LogError((object) "Error getting devices from Direct Input!");
          this.deviceCount2 = 0;
          // On failure this returns a shared empty read-only list instead of null, so callers can
          // take Count and iterate without a null check.
          return Rewired.Utils.EmptyObjects<DirectInputDevice>.EmptyReadOnlyIListT;
        }
      }

      private void RefreshDirectInputDevices()
      {
        this.directInput.GetDevices();
      }

      private void AssignControllerIds(
        int oldCount,
        int newCount,
        List<JoystickController> oldControllers,
        List<JoystickController> newControllers)
      {
        // Sorting by priority first lets higher-priority controllers claim ids from the old list
        // and from the tracker before lower-priority ones.
        if (newCount > 0)
          newControllers.Sort(new Comparison<JoystickController>(JoystickController.CompareByPriority));
        if (oldCount > 0 && newCount > 0)
          this.MatchControllers(newCount, newControllers, oldCount, oldControllers, ControllerIdAllocator.IdScope.InstanceGuid);
        // A controller still without an id after matching against the old list gets one from the
        // tracker's history. Any that are still unassigned after that get the lowest free
        // inputManagerId and a fresh rewiredId from newJoystickIdProvider.
        this.MapUnmatchedDevices(newCount, newControllers, ControllerIdAllocator.IdScope.InstanceGuid);
        for (int index = 0; index < newCount; ++index)
        {
          JoystickController controller = newControllers[index];
          if (controller != null && controller.inputManagerId < 0)
          {
            controller.inputManagerId = this.GetNextInputManagerId(newControllers);
            controller.rewiredId = this.newJoystickIdProvider();
            this.deviceTracker.RecordMapping(controller);
          }
        }
        // The second sort fixes the final order of the published list, separate from the priority
        // order used to hand out ids.
        newControllers.Sort(new Comparison<JoystickController>(JoystickController.CompareBySortOrder));
      }

      private void ReleaseInputManagerId(List<JoystickController> controllers, int skipIndex, int inputManagerId)
      {
        for (int index = 0; index < controllers.Count; ++index)
        {
          // Clears inputManagerId to -1 on every other controller holding the given id, leaving
          // the one at skipIndex as its only owner.
          if (index != skipIndex && controllers[index] != null && controllers[index].inputManagerId == inputManagerId)
            controllers[index].inputManagerId = -1;
        }
      }

      private bool IsInputManagerIdFree(List<JoystickController> controllers, int inputManagerId)
      {
        int count = controllers.Count;
        for (int index = 0; index < count; ++index)
        {
          if (controllers[index] != null && controllers[index].inputManagerId == inputManagerId)
            return false;
        }
        return true;
      }

      /// <summary>
      /// Returns the smallest non-negative id that no controller in the list uses. For example,
      /// with ids 0, 1 and 3 in use, 0 and 1 are found, 2 is not, and 2 is returned.
      /// </summary>
      private int GetNextInputManagerId(List<JoystickController> controllers)
      {
        int id = 0;
        while (true)
        {
          bool flag = false;
          for (int index = 0; index < controllers.Count; ++index)
          {
            if (controllers[index] != null && controllers[index].inputManagerId == id)
              flag = true;
          }
          if (!flag)
            break;
          ++id;
        }
        return id;
      }

      private bool ContainsRewiredId(List<JoystickController> controllers, int rewiredId)
      {
        if (controllers == null)
          return false;
        for (int index = 0; index < controllers.Count; ++index)
        {
          // Unlike the other helpers, this loop does not test list entries for null.
          if (controllers[index].rewiredId == rewiredId)
            return true;
        }
        return false;
      }

      private void MatchControllers(
        int newCount,
        List<JoystickController> newControllers,
        int oldCount,
        List<JoystickController> oldControllers,
        ControllerIdAllocator.IdScope scope)
      {
        // The required match level is 2 when scope is the zero-valued member of IdScope, and 1 for
        // any other scope.
        int num = scope == 0 ? 2 : 1;
        for (int index1 = 0; index1 < newCount; ++index1)
        {
          JoystickController newController = newControllers[index1];
          if (newController != null && newController.inputManagerId < 0)
          {
            for (int index2 = 0; index2 < oldCount; ++index2)
            {
              JoystickController oldController = oldControllers[index2];
              // An old controller can be taken only if its rewiredId is not already held in the
              // new list, so two new controllers cannot inherit the same identity.
              if (oldController != null && !this.ContainsRewiredId(newControllers, oldController.rewiredId) && newController.GetMatchLevel(oldController) >= num)
              {
                newController.CopyFrom(oldController);
                this.deviceTracker.RecordMapping(newController);
              }
            }
          }
        }
      }

      private void MapUnmatchedDevices(
        int count,
        List<JoystickController> controllers,
        ControllerIdAllocator.IdScope scope)
      {
        for (int index = 0; index < count; ++index)
        {
          JoystickController controller = controllers[index];
          if (controller != null && controller.inputManagerId < 0)
          {
            ControllerIdAllocator.ControllerMatch bestMatch = (ControllerIdAllocator.ControllerMatch) null;
            foreach (ControllerIdAllocator.ControllerMatch match in this.deviceTracker.FindMatches(controller, scope))
            {
              // The first tracker match is taken whose rewiredId is not held in the list and whose
              // recorded inputManagerId is valid (not below zero).
              if (!this.ContainsRewiredId(controllers, match.RewiredId) && match.LastInputManagerId >= 0)
              {
                bestMatch = match;
                break;
              }
            }
            if (bestMatch != null)
            {
              int inputManagerId = bestMatch.LastInputManagerId;
              // If another controller already holds the remembered id, the lowest free id is used
              // instead and written back to the match record. For example, with last id 1 already
              // taken and ids 0 and 1 in use, id 2 is given and stored.
              if (!this.IsInputManagerIdFree(controllers, inputManagerId))
              {
                inputManagerId = this.GetNextInputManagerId(controllers);
                bestMatch.LastInputManagerId = inputManagerId;
              }
              controller.inputManagerId = inputManagerId;
              controller.rewiredId = bestMatch.RewiredId;
              this.deviceTracker.RecordMapping(controller);
            }
          }
        }
      }

      private void PollDevices()
      {
        // A pending change only starts the device source. Its results are used on a later poll,
        // after the source has finished.
        if (this.deviceChangePending)
          this.BeginDeviceRefresh();
        // Continues only when the source is running and reports it is done. Otherwise it waits for
        // a later call.
        if (!this.deviceSource.IsRunning || !this.deviceSource.IsDone())
          return;
        this.DrainDeviceQueue(this.deviceSource.Value);
      }

      private void BeginDeviceRefresh()
      {
        this.deviceChangePending = false;
        // The pending flag is cleared even when the source is already running, so a change that
        // arrives during a scan does not start a second one.
        if (this.deviceSource.IsRunning)
          return;
        this.deviceSource.Start();
      }

      private void DrainDeviceQueue(List<DeviceInfo> devices)
      {
        // The full rebuild is skipped when the set of instance GUIDs is the same as the current
        // controllers', whatever their order.
        if (!this.HasDeviceListChanged(DeviceInfo.GetDeviceInstances(devices)))
          return;
        this.ReadDeviceStates(devices);
      }

      private bool HasDeviceListChanged(IList<DirectInputDevice> devices)
      {
        // ContainsControllerGuid takes syncLock again from inside this lock. C# locks are
        // re-entrant on the same thread, so this does not block.
        lock (this.syncLock)
        {
          int count1 = devices.Count;
          for (int index = 0; index < count1; ++index)
          {
            // A device with no matching controller means something was connected, and a controller
            // with no matching device means something was removed. Either one is enough to report
            // a change.
            if (devices[index] != null && !this.ContainsControllerGuid(devices[index].InstanceGuid))
              return true;
          }
          int count2 = this.controllers.Count;
          for (int index = 0; index < count2; ++index)
          {
            if (this.controllers[index] != null && !this.ContainsDeviceGuid(devices, this.controllers[index].instanceGuid))
              return true;
          }
        }
        return false;
      }

      private bool ContainsControllerGuid(Guid instanceGuid)
      {
        lock (this.syncLock)
        {
          int count = this.controllers.Count;
          for (int index = 0; index < count; ++index)
          {
            if (this.controllers[index] != null && this.controllers[index].instanceGuid == instanceGuid)
              return true;
          }
        }
        return false;
      }

      private bool ContainsDeviceGuid(IList<DirectInputDevice> devices, Guid instanceGuid)
      {
        int count = devices.Count;
        for (int index = 0; index < count; ++index)
        {
          if (devices[index] != null && devices[index].InstanceGuid == instanceGuid)
            return true;
        }
        return false;
      }

      /// <summary>
      /// Raises an event with the given connected flag for each non-null controller in source whose
      /// instanceGuid is absent from other. For example, with old {A,B} and new {B,C}, the
      /// old-against-new pass disconnects A and the new-against-old pass connects C.
      /// </summary>
      private void SyncControllerLists(
        List<JoystickController> source,
        List<JoystickController> other,
        bool connected)
      {
        if (source == null)
          return;
        int num1 = source != null ? source.Count : 0;
        int num2 = other != null ? other.Count : 0;
        for (int index1 = 0; index1 < num1; ++index1)
        {
          JoystickController controller1 = source[index1];
          if (controller1 == null)
            continue;
          bool flag = false;
          if (other != null)
          {
            for (int index2 = 0; index2 < num2; ++index2)
            {
              JoystickController controller2 = other[index2];
              if (controller2 != null && controller1.instanceGuid == controller2.instanceGuid)
              {
                flag = true;
                break;
              }
            }
          }
          if (!flag)
            this.RaiseConnectionEvent(controller1, connected);
        }
      }

      private void RaiseConnectionEvent(JoystickController controller, bool connected)
      {
        // A connect passes the controller's bridged form to handlers, while a disconnect passes
        // disconnected-event arguments built from the controller.
        if (connected)
        {
          if (this._DeviceConnectedEvent != null)
            this._DeviceConnectedEvent(controller.ToBridgedController());
        }
        else
        {
          if (this._DeviceDisconnectedEvent != null)
            this._DeviceDisconnectedEvent(controller.ToControllerDisconnectedEventArgs());
        }
      }
    }
