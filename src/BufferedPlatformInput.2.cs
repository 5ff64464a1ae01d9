internal partial class BufferedPlatformInput : Rewired.PlatformInputManager, IToggleable {

        /// <summary>
        /// Rebuilds the controller list from the given controller records.
        /// Bound records are initialized and collected, IDs are assigned and the new list replaces the existing one.
        /// </summary>
        /// <param name="a">The controller records to build the list from.</param>
        private void RefreshControllers(System.Collections.Generic.List<BufferedPlatformInput.ControllerRecord> a) {
            BufferedPlatformInput.JoystickDevice s;
            int c, r, u, v;
            pendingAddCount = 0;
            // Built outside the lock. Only the swap into devices happens under syncLock, which
            // keeps the time spent holding the lock short.
            System.Collections.Generic.List<BufferedPlatformInput.JoystickDevice> b = new System.Collections.Generic.List<BufferedPlatformInput.JoystickDevice>(); // new list holding the returned controllers
            if (a != null) c = a.Count;
                else c = 0;

            r = 0;
            while (r < c) {
                if (a[r] == null || !a[r].IsBound) {
                    // The record is not bound, so skip it.
                    r++;
                    continue;
                }

                // Any exception while initializing a record drops only that controller. The rest
                // of the list is still built.
                try {
                    s = a[r].Joystick;
                    s.InitializeDevice();
                    if (s.IsBluetooth)
                        pendingAddCount++;
                    // add the new controller to the list
                    b.Add(s);
                } catch (System.Exception) {
                    // skip this controller!
                }
                r++;
            }

            // Runs only when none of the new controllers reported Bluetooth.
            if (pendingAddCount == 0) {
                dirtyFlag.jihifTOWKYtcACSOJOKIefBtuzS();
            }

            deviceTracker.SetLastCount(pendingAddCount);

            System.Collections.Generic.List<BufferedPlatformInput.JoystickDevice> o;
            // lock the controller list so it cannot be accessed
            lock (syncLock) {
                // Gather preexisting controllers
                o = devices;
                // Assign IDs to the new controllers based on the old ones
                AssignControllerIds(deviceCount2, b.Count, o, b);
                // Invoked while syncLock is held, once per new controller and after IDs are
                // assigned, so handlers see final IDs. A handler that blocks stalls every other
                // method that takes syncLock.
                if (_UpdateControllerInfoEvent != null) {
                    for (u = 0, v = b.Count; u < v; u++) {
                        _UpdateControllerInfoEvent.Invoke(new Rewired.UpdateControllerInfoEventArgs(b[u]));
                    }
                }
                // Each list is compared against the other in both directions before cleanup, and
                // only then does the new list replace devices. The flag separates the
                // old-against-new pass from the new-against-old pass.
                CompareControllerLists(o, b, false);
                CompareControllerLists(b, o, true);
                CleanUpRemovedControllers(b, o);
                // Set the new list
                devices = b;
                // Now update connected controller count
                deviceCount2 = b.Count;
            }
        }
        

        /// <summary>
        /// Applies the profile found for the device to the joystick and builds its name.
        /// 
        /// NOTE: Race conditions are not accounted for in this method.
        /// Be sure to call this in a lock.
        /// </summary>
        /// <param name="a">The joystick to update.</param>
        /// <param name="b">The device info to look up.</param>
        /// <param name="o">The resulting name, or an empty string.</param>
        private void ApplyDeviceInfo(BufferedPlatformInput.JoystickDevice a, DeviceInfo b, out string o) {
            o = string.Empty;

            if (a == null || b == null)
                return;

            string r = DeviceNameResolver.GetFileName(b.DevicePath);
            // With no resolved name there is nothing to look up, and o stays empty.
            if (string.IsNullOrEmpty(r))
                return;

            try {
                DeviceProfile c = DeviceProfileLookup.Open(r.ToLower(System.Globalization.CultureInfo.InvariantCulture));
                if (c == null)
                    return;
                a.IsBluetooth = c.IsBluetooth;
                a.BluetoothName = c.BluetoothName;
                // Build the name from the profile
                o = DeviceNameFormatter.BuildName(c, a.PidVidGuid, a.ProductName, a.BluetoothName);
                // Dispose is skipped if the formatter throws. The exception is swallowed, and o
                // keeps whatever value it had when the throw happened.
                c.Dispose();
            } catch (System.Exception) {
            }
        }

        /// <summary>
        /// Calls Update on all connected joysticks.
        /// </summary>
        private void UpdateDevices() {
            lock (syncLock) {
                // The loop goes up to deviceCount2 and not devices.Count. RefreshControllers sets
                // both together under this same lock, so the two stay equal.
                for (int r = 0; r < deviceCount2; r++) {
                    try {
                        BufferedPlatformInput.JoystickDevice joystick = devices[r];
                        if (joystick == null) continue;

                        // skip joysticks that could not be started
                        if (!joystick.TryStartDevice()) continue;

                        // while polling, XInput joysticks are not updated here
                        if (isPolling && joystick.IsXInput) continue;

                        // Update the joystick
                        joystick.Update();
                    } catch {
                        // continue with the next controller
                    }
                }
            }
        }

        /// <summary>
        /// Gets the devices from Direct Input. This is used to cross check with the list of already known devices.
        /// </summary>
        /// <returns>A list of devices.</returns>
        private System.Collections.Generic.IList<IDirectInputDevice> FetchDirectInputDevices() {
            try {
                System.Collections.Generic.IList<IDirectInputDevice> tmp = directInput.GetDevices(ManagerFlags.IdwpwqbeenIpOgldzLuJGMvyIdXg, PollingMode.iOhrEmMoufFNdFcbKUXQgYrAOkLh);
                // On an error the count is reset to 0 and an empty read-only list is returned.
                // Callers never get null from here.
                lastDeviceCount = tmp != null ? tmp.Count : 0;
                return tmp;
            } catch {
                Rewired.Logger.LogError("Error getting devices from Direct Input!");
                lastDeviceCount = 0;
                return Rewired.Utils.EmptyObjects<IDirectInputDevice>.EmptyReadOnlyIListT;
            }
        }

        /// <summary>
        /// Asks DirectInput for its devices without using the result.
        /// </summary>
        private void PollDirectInputDevices() {
            directInput.GetDevices();
        }

        /// <summary>
        /// Assigns input manager IDs and Rewired IDs to the new controllers.
        /// Controllers matching an old controller take over its IDs, the rest get a free input manager ID and a new Rewired ID.
        /// </summary>
        /// <param name="a">The number of old controllers.</param>
        /// <param name="b">The number of new controllers.</param>
        /// <param name="o">The old controllers.</param>
        /// <param name="r">The new controllers.</param>
        private void AssignControllerIds(int a, int b, System.Collections.Generic.List<BufferedPlatformInput.JoystickDevice> o, System.Collections.Generic.List<BufferedPlatformInput.JoystickDevice> r) {
            BufferedPlatformInput.JoystickDevice e;
            bool d = a > 0 && b > 0;
            if (b > 0) {
                r.Sort(BufferedPlatformInput.JoystickDevice.CompareBySecondaryIndex);
            }

            if (d) {
                // Instance Guid matching runs first with a threshold of 2, so an exact reconnect
                // takes its earlier IDs before the looser type-identifier pass (threshold 1) can
                // give them to a similar controller.
                MatchControllers(b, r, a, o, BufferedPlatformInput.DeviceIdAssigner.AssignmentMode.ByInstanceGuid);
                MatchControllers(b, r, a, o, BufferedPlatformInput.DeviceIdAssigner.AssignmentMode.ByTypeIdentifierGuid);
            }

            // Cache lookups run only after live matching, and only for controllers still at -1, so
            // a controller that matched an old one is never overwritten from the cache.
            AssignUnmatchedControllers(b, r, BufferedPlatformInput.DeviceIdAssigner.AssignmentMode.ByInstanceGuid);
            AssignUnmatchedControllers(b, r, BufferedPlatformInput.DeviceIdAssigner.AssignmentMode.ByTypeIdentifierGuid);

            // Anything still below zero here was matched neither live nor from the cache. It gets
            // the lowest free input manager ID, for example 2 when 0 and 1 are taken, and a fresh
            // Rewired ID that is stored in the cache.
            int i = 0;
            while (i < b) {
                // Get a controller in the new list
                e = r[i];

                // Give controllers that are still unassigned new IDs
                if (e != null && e.inputManagerId < 0) {
                    // The search covers the whole new list, including IDs handed out earlier in
                    // this same loop, so two unassigned controllers never get the same ID.
                    e.inputManagerId = FindFreeInputManagerId(r);
                    e.rewiredId = getNewJoystickId();
                    cache.AddOrUpdate(e);
                }

                i++;
            }

            // The first sort only orders the list for matching. This final sort sets the order
            // readers of devices see, so it must come after every ID is given out.
            r.Sort(BufferedPlatformInput.JoystickDevice.CompareByPrimaryIndex);
        }

        /// <summary>
        /// Sets the input manager ID to -1 on all controllers that hold the given ID, except the one at the given index.
        /// </summary>
        private void ClearInputManagerId(System.Collections.Generic.List<BufferedPlatformInput.JoystickDevice> a, int b, int o) {
            int r = a.Count;
            int s = 0;
            while (s < r) {
                if (s != b && a[s] != null && a[s].inputManagerId == o) {
                    a[s].inputManagerId = -1;
                }
                s++;
            }
        }

        /// <summary>
        /// Determines if no controller in the list uses the given input manager ID.
        /// </summary>
        private bool IsInputManagerIdUnused(System.Collections.Generic.List<BufferedPlatformInput.JoystickDevice> a, int b) {
            int o = a.Count;
            for (int r = 0; r < o; r++) {
                if (a[r] != null && a[r].inputManagerId == b)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Finds the lowest input manager ID not used by any controller in the list.
        /// </summary>
        private int FindFreeInputManagerId(System.Collections.Generic.List<BufferedPlatformInput.JoystickDevice> a) {
            // There is no upper bound. The loop always ends, because a list of n entries can hold
            // at most n distinct IDs, so some value from 0 to n is always free.
            int b = 0;
            while (true) {
                bool o = false;
                int r = a.Count;
                for (int s = 0; s < r; s++) {
                    if (a[s] != null && a[s].inputManagerId == b) {
                        o = true;
                        break;
                    }
                }
                if (!o)
                    return b;
                b++;
            }
        }

        /// <summary>
        /// Determines if a controller in the list has the given Rewired ID.
        /// </summary>
        private bool ContainsRewiredId(System.Collections.Generic.List<BufferedPlatformInput.JoystickDevice> a, int b) {
            if (a == null)
                return false;
            for (int o = 0; o < a.Count; o++) {
                // Entries are not checked for null here, unlike the other list scans.
                if (a[o].rewiredId == b)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Copies the IDs of similar old controllers over to new controllers that have no input manager ID yet.
        /// </summary>
        private void MatchControllers(int a, System.Collections.Generic.List<BufferedPlatformInput.JoystickDevice> b, int o, System.Collections.Generic.List<BufferedPlatformInput.JoystickDevice> r, BufferedPlatformInput.DeviceIdAssigner.AssignmentMode s) {
            int t = s == BufferedPlatformInput.DeviceIdAssigner.AssignmentMode.ByInstanceGuid ? 2 : 1; // minimum similarity for a match
            int u = 0; // first new controller index

            while (u < a) {
                BufferedPlatformInput.JoystickDevice v = b[u];

                if (v != null && v.inputManagerId < 0) {
                    int w = 0;
                    while (w < o) {
                        BufferedPlatformInput.JoystickDevice x = r[w];
                        if (x != null) {
                            // Skips an old controller whose Rewired ID already sits in the new
                            // list, so two new controllers never share one Rewired ID. Because the
                            // inner loop keeps going after a copy, a later old controller that
                            // also qualifies overwrites an earlier one.
                            if (!ContainsRewiredId(b, x.rewiredId) && v.GetSimilarity(x) >= t) {
                                // It's a match!
                                v.CopyFrom(x);
                                cache.AddOrUpdate(v);
                            }
                        }
                        w++;
                    }
                }
                u++;
            }
        }

        /// <summary>
        /// Gives unassigned new controllers the IDs stored for them in the cache.
        /// </summary>
        /// <param name="a">The number of new controllers.</param>
        /// <param name="b">The new controllers.</param>
        /// <param name="o">How the cache is searched.</param>
        private void AssignUnmatchedControllers(int a, System.Collections.Generic.List<BufferedPlatformInput.JoystickDevice> b, BufferedPlatformInput.DeviceIdAssigner.AssignmentMode o) {
            int r = 0;
            while (r < a) {
                // Loop through each new entry
                BufferedPlatformInput.JoystickDevice t = b[r];
                if (t == null || t.inputManagerId >= 0) {
                    // this entry belongs to a matched device
                    r++;
                    continue;
                }

                BufferedPlatformInput.DeviceIdAssigner.AssignmentState u = cache.Find(t, o);
                // A cached Rewired ID already in use by another new controller is not reused. The
                // controller then falls through to the fresh ID path.
                if (u == null || ContainsRewiredId(b, u.RewiredId)) {
                    r++;
                    continue;
                }

                int s = u.LastInputManagerId;

                // No input manager ID was stored, so skip it
                if (s < 0) {
                    r++;
                    continue;
                }
                // When the stored input manager ID is taken, the controller gets the lowest free
                // one instead, and the cache entry is updated to point at it.
                if (!IsInputManagerIdUnused(b, s)) {
                    s = FindFreeInputManagerId(b);
                    u.LastInputManagerId = s;
                }

                // Fill in the device info in the controller
                t.inputManagerId = s;
                t.rewiredId = u.RewiredId;

                cache.AddOrUpdate(t);

                r++;
            }
        }

        /// <summary>
        /// Processes the deferred device list if it has changed.
        /// </summary>
        private void UpdateDeviceTracking() {
            // The pending flag is cleared before the list's state is checked, so a later frame
            // does not handle the same request again.
            if (pendingUpdate) {
                ResetPendingUpdate();
            }

            if (!deferredDeviceList.IsBusy) {
                return;
            }

            // Now rebuild the controller list
            if (deferredDeviceList.TryComplete()) {
                ProcessDeviceList(deferredDeviceList.Result);
            }
        }

        /// <summary>
        /// Clears the pending update flag and updates the deferred device list.
        /// </summary>
        private void ResetPendingUpdate() {
            pendingUpdate = false;

            if (deferredDeviceList.IsBusy) {
                return;
            }

            deferredDeviceList.Start();
        }

        /// <summary>
        /// Rebuilds the controllers if the device list has changed.
        /// </summary>
        /// <param name="a">The controller records.</param>
        private void ProcessDeviceList(System.Collections.Generic.List<BufferedPlatformInput.ControllerRecord> a) {
            // A full rebuild happens only when a device was added or removed. If the set of Guids
            // is unchanged, the existing list and its IDs stay as they are.
            if (HasDeviceListChanged(BufferedPlatformInput.ControllerRecord.GetDeviceInstances(a))) {
                RefreshControllers(a);
            }
        }

        /// <summary>
        /// Determines if the controller list needs a rebuild.
        /// </summary>
        private bool HasDeviceListChanged(System.Collections.Generic.IList<IDirectInputDevice> a) {
            lock (syncLock) {
                int i, j, k, l;
                // Returns at the first difference. A new Guid is checked first and a missing one
                // second, so a swap with the same count is still detected.
                for (i = a.Count, j = 0; j < i; j++) {
                    // see if there is any new device
                    if (a[j] != null && !ContainsDeviceGuid(a[j].InstanceGuid))
                        return true;
                }

                // see if there is a disconnected controller
                for (k = devices.Count, l = 0; l < k; l++) {
                    if (devices[l] != null && !ContainsGuid(a, devices[l].instanceGuid))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks if a controller with the given instance Guid is in the current controller list.
        /// </summary>
        /// <param name="a">The Guid to look for.</param>
        /// <returns>Returns false if no controller in the list has the Guid.</returns>
        private bool ContainsDeviceGuid(System.Guid a) {
            int i;
            // syncLock is taken again here while HasDeviceListChanged already holds it. That works
            // because lock in C# is reentrant on the same thread.
            lock (syncLock) {
                for (i = 0; i < devices.Count; i++) {
                    if (devices[i] != null && devices[i].instanceGuid == a)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Checks if a device with the given instance Guid is in the device list.
        /// </summary>
        /// <param name="a"></param>
        /// <param name="b"></param>
        private bool ContainsGuid(System.Collections.Generic.IList<IDirectInputDevice> a, System.Guid b) {
            // loop through native devices reported
            for (int i = a.Count, j = 0; j < i; j++) {
                if (a[j] != null && a[j].InstanceGuid == b)
                    return true;
            }
            return false;
        }
    }
