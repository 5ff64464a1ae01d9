/*
 * Tracks attached game controllers through DirectInput, keeping the manager's controller list, its
 * ids and its connect and disconnect events in step with the hardware. A change flag starts a
 * background loader, and when the loader finishes its device entries are applied only if they
 * differ from the current controllers. AssignIds gives each current device an inputManagerId and a
 * rewiredId, first by matching the previous device list, then through saved registry entries, then
 * by fresh allocation. Reads of the shared controllers list happen under syncLock, which
 * UpdateControllers also holds while polling each controller.
 */
#pragma warning disable 0162,0219,0414
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Diagnostics;
using System.Runtime.InteropServices;

internal partial class JoystickInputManager : Rewired.PlatformInputManager, IInputPlatform
{

   /// <summary>
   /// Fills the bluetooth flag and alternate name of device from the interface path in descriptor,
   /// and returns a display name built from them. deviceName is empty when either argument is null,
   /// the path is empty, the factory returns null or an exception is thrown before BuildName; all
   /// exceptions are swallowed.
   /// </summary>
   private void PopulateDeviceState( JoystickInputManager.DeviceIdentity device , DeviceDescriptor descriptor , out string deviceName )
   {
      deviceName = string.Empty;
      if( device == null || descriptor == null ) return;
      string devicePath = MessageConverter.ToManagedString( descriptor.InterfacePath );
      if( string.IsNullOrEmpty( devicePath) ) return;
      try
      {
         // The path is lowercased with the invariant culture so that the result does not depend on
         // the user's locale.
         DeviceState state = DeviceFactory.Create( devicePath.ToLower( System.Globalization.CultureInfo.InvariantCulture ) );
         if( state == null ) return;
         device.IsBluetoothDevice = state.IsBluetooth;
         device.AlternateName = state.ProductName;
         deviceName = DeviceLabeler.BuildName( state , device.DevicePidVidGuid , device.BaseName , device.AlternateName );
         state.Dispose();
      }
      catch( Exception )
      {
      }
   }

   /// <summary>
   /// Holds syncLock so the list cannot change during the pass, and swallows any exception from one
   /// controller so that the rest are still polled.
   /// </summary>
   private void UpdateControllers()
   {
      lock( syncLock )
      {
         for( int i = 0 ; i < controllerCount ; i++ )
         {
            try
            {
               JoystickInputManager.DeviceIdentity x=controllers[i];
               if( x!=null && x.TryInitializeSource() )
               {
                  // When updateEnabled is false every initialized controller is updated; when it
                  // is true, virtual controllers are skipped.
                  if( !updateEnabled || !x.IsVirtual )
                  {
                     x.Update();
                  }
               }
            }
            catch
            {
            }
         }
      }
   }

   /// <summary>
   /// Returns the attached game controllers and records their count in lastDeviceCount.
   /// DeviceCountChanged compares against that count.
   /// </summary>
   private System.Collections.Generic.IList<DeviceDescriptor2> GetDirectInputDevices()
   {
      try
      {
         System.Collections.Generic.IList<DeviceDescriptor2> devices = directInput.GetDevices
            ( global::DeviceType.GameController , DeviceFlags.AttachedOnly );
         lastDeviceCount = devices != null ? devices.Count : 0;
         return devices;
      }
      catch
      {
         // Resetting the count to zero means the next DeviceCountChanged call reports a change as
         // soon as any device is attached.
         Rewired.Logger.LogError( "Error getting devices from Direct Input!" );
         lastDeviceCount = 0;
         return Rewired.Utils.EmptyObjects<DeviceDescriptor2>.EmptyReadOnlyIListT;
      }
   }

   private void RefreshDeviceList()
   {
      directInput.GetDevices();
   }

   /// <summary>
   /// Sorting by priority first lets higher-priority devices claim earlier ids before the others.
   /// For example, if the previous list held ids 0 and 1 and two of three current devices match
   /// those entries, the third finds no saved entry and gets NextFreeInputManagerId, which is 2.
   /// </summary>
   private void AssignIds( int previousCount ,
                           int currentCount ,
                           System.Collections.Generic.List<JoystickInputManager.DeviceIdentity> previousDevices ,
                           System.Collections.Generic.List<JoystickInputManager.DeviceIdentity> currentDevices )
   {
      if( currentCount > 0 )
      {
         currentDevices.Sort( JoystickInputManager.DeviceIdentity.CompareBySortPriority );
      }
      if( previousCount > 0 && currentCount > 0 )
      {
         // Matching against the previous list is only possible when both lists are non-empty.
         AssignNewControllers( currentCount , currentDevices , previousCount , previousDevices , JoystickInputManager.DeviceRegistry.MatchMode.ByInstanceGuid );
      }
      AssignUnmatchedDevices( currentCount , currentDevices , JoystickInputManager.DeviceRegistry.MatchMode.ByInstanceGuid );
      for( int i = 0 ; i < currentCount ; i++ )
      {
         JoystickInputManager.DeviceIdentity device = currentDevices[i];
         // A negative inputManagerId marks a device that neither the previous list nor the
         // registry could place.
         if( device != null && device.inputManagerId < 0 )
         {
            device.inputManagerId = NextFreeInputManagerId( currentDevices );
            device.rewiredId = idGenerator();
            deviceWatcher.Register( device );
         }
      }
      // The list is returned in its normal sort order, not in the priority order used for
      // assignment.
      currentDevices.Sort( JoystickInputManager.DeviceIdentity.CompareBySortOrder );
   }

   /// <summary>
   /// Sets every device other than the one at skipIndex that shares inputManagerId back to -1, so
   /// that only one device keeps the id and the rest are reassigned.
   /// </summary>
   private void ClearInputManagerIds( System.Collections.Generic.List<JoystickInputManager.DeviceIdentity> devices ,
                                      int skipIndex ,
                                      int inputManagerId )
   {
      int i;
      int count = devices.Count;
      for( i = 0 ; i < count ; i++ )
      {
         if( i == skipIndex ) continue;
         if( devices[i] != null && devices[i].inputManagerId == inputManagerId )
         {
            devices[i].inputManagerId = -1;
         }
      }
   }

   private bool IsInputManagerIdFree( System.Collections.Generic.List<JoystickInputManager.DeviceIdentity> devices ,
                                      int inputManagerId )
   {
      int count = devices.Count;
      for( int i = 0 ; i < count ; i++ )
      {
         if( devices[i] != null && devices[i].inputManagerId == inputManagerId ) return false;
      }
      return true;
   }

   /// <summary>
   /// Returns the smallest non-negative id that no device in the list uses; for ids {0, 2} it
   /// returns 1. The loop always ends, because a list of n devices uses at most n ids, so one of 0
   /// to n is free.
   /// </summary>
   private int NextFreeInputManagerId( System.Collections.Generic.List<JoystickInputManager.DeviceIdentity> devices )
   {
      for( int candidate = 0 ; ; candidate++ )
      {
         bool used = false;
         int count = devices.Count;
         for( int i = 0 ; i < count ; i++ )
         {
            if( devices[i] != null && devices[i].inputManagerId == candidate )
            {
               used = true;
               break;
            }
         }
         if( !used ) return candidate;
      }
   }

   /// <summary>
   /// A null list counts as containing no ids.
   /// </summary>
   private bool ContainsRewiredId( System.Collections.Generic.List<JoystickInputManager.DeviceIdentity> devices ,
                                   int rewiredId )
   {
      if( devices == null ) return false;
      for( int i = 0 ; i < devices.Count ; i++ )
      {
         if( devices[i].rewiredId == rewiredId ) return true;
      }
      return false;
   }

   private void AssignNewControllers( int currentCount , 
                                      System.Collections.Generic.List<JoystickInputManager.DeviceIdentity> currentDevices , 
                                      int previousCount , 
                                      System.Collections.Generic.List<JoystickInputManager.DeviceIdentity> previousDevices , 
                                      JoystickInputManager.DeviceRegistry.MatchMode matchMode )
   {
      // Instance-GUID matching requires a score of at least 2; any other mode accepts a score of
      // 1.
      int minMatchScore = ( matchMode == JoystickInputManager.DeviceRegistry.MatchMode.ByInstanceGuid ) ? 2 : 1;
      for( int i = 0 ; i < currentCount ; i++ )
      {
         JoystickInputManager.DeviceIdentity device = currentDevices[i];
         // Devices that already have an id are skipped, so a second pass cannot overwrite an
         // earlier assignment.
         if( device == null || device.inputManagerId >= 0 ) continue;
         for( int j = 0 ; j < previousCount ; j++ )
         {
            JoystickInputManager.DeviceIdentity previous = previousDevices[j];
            if( previous == null ) continue;
            // A previous identity whose rewiredId already appears in the current list is skipped
            // so that one rewiredId is not given to two devices.
            if( ContainsRewiredId( currentDevices , previous.rewiredId ) ) continue;
            if( device.GetMatchScore( previous ) < minMatchScore ) continue;
            // The device takes over the previous identity and is registered with the watcher so
            // that later sessions can find it again.
            device.CopyFrom( previous );
            deviceWatcher.Register( device );
         }
      }
   }

   /// <summary>
   /// For each device still without an id, takes the first registry match whose rewiredId is unused
   /// and whose saved inputManagerId is non-negative.
   /// </summary>
   private void AssignUnmatchedDevices( int currentCount , System.Collections.Generic.List<JoystickInputManager.DeviceIdentity> devices , JoystickInputManager.DeviceRegistry.MatchMode matchMode )
   {
      int newInputManagerId;
      for( int i = 0 ; i < currentCount ; i++ )
      {
         JoystickInputManager.DeviceIdentity item = devices[i];
         if( item == null || item.inputManagerId >= 0 ) continue;
         JoystickInputManager.DeviceRegistry.DeviceEntry savedEntry = null;
         foreach( var entry in deviceWatcher.EnumerateMatches( item , matchMode ) )
         {
            if( ContainsRewiredId( devices , entry.RewiredId ) ) continue;
            if( entry.LastInputManagerId >= 0 )
            {
               savedEntry = entry;
               break;
            }
         }
         if( savedEntry == null ) continue;
         newInputManagerId = savedEntry.LastInputManagerId;
         // If another device already holds the saved id, a free one is allocated and written back
         // to the entry. For example, a saved id of 1 in a list using {0, 1} becomes 2.
         if( !IsInputManagerIdFree( devices , newInputManagerId ) )
         {
            newInputManagerId = NextFreeInputManagerId( devices );
            savedEntry.LastInputManagerId = newInputManagerId;
         }
         item.inputManagerId = newInputManagerId;
         item.rewiredId = savedEntry.RewiredId;
         deviceWatcher.Register( item );
      }
   }

   /// <summary>
   /// The loader's result is consumed only once it is both running and done, so a partly built list
   /// is never applied.
   /// </summary>
   private void ProcessDeviceChanges()
   {
      if( this.devicesChanged ) this.SyncRefresher();
      if( joystickInfoLoader.IsRunning && joystickInfoLoader.IsDone() )
      {
         this.AddNewDevices( joystickInfoLoader.Result );
      }
   }

   private void SyncRefresher()
   {
      // The flag is cleared before the running check, so a change seen while a load is in progress
      // does not start a second load.
      this.devicesChanged = false;
      if( joystickInfoLoader.IsRunning ) return;
      joystickInfoLoader.Start();
   }

   private void AddNewDevices( System.Collections.Generic.List<JoystickInputManager.JoystickEntry> entries )
   {
      // Entries are applied only when the set of instance GUIDs differs from the current
      // controllers, which avoids rebuilding when nothing changed.
      if( HasDeviceChanges( JoystickInputManager.JoystickEntry.GetDeviceInstances( entries ) ) )
      {
         ApplyJoystickInfos( entries );
      }
   }

   /// <summary>
   /// Reports a change in either direction: a reported device that no controller has, or a
   /// controller missing from the reported devices. Nested locking through ContainsInstanceGuid is
   /// allowed because C# lock is re-entrant on the same thread.
   /// </summary>
   private bool HasDeviceChanges( System.Collections.Generic.IList<DeviceDescriptor2> devices )
   {
      lock( syncLock )
      {
         int deviceCount = devices.Count;
         for( int i = 0 ; i < deviceCount ; i++ )
         {
            if( devices[i] != null && !this.ContainsInstanceGuid( devices[i].InstanceGuid ) ) return true;
         }
         int controllerListCount = controllers.Count;
         for( int j = 0 ; j < controllerListCount ; j++ )
         {
            if( controllers[j] != null && !this.ContainsDeviceGuid( devices , controllers[j].instanceGuid ) ) return true;
         }
      }
      return false;
   }

   private bool ContainsInstanceGuid( System.Guid instanceGuid )
   {
      lock( syncLock )
      {
         int listCount = controllers.Count;
         for( int i = 0; i < listCount; i++ )
         {
            if( controllers[i] == null ) continue;
            if( controllers[i].instanceGuid == instanceGuid ) return true;
         }
      }
      return false;
   }

   private bool ContainsDeviceGuid( System.Collections.Generic.IList<DeviceDescriptor2> devices , System.Guid instanceGuid )
   {
      int count = devices.Count;
      for( int i = 0 ; i < count ; i++ )
      {
         if( devices[i] != null && devices[i].InstanceGuid == instanceGuid ) return true;
      }
      return false;
   }

   /// <summary>
   /// Raises one event, connected or disconnected as the flag says, for each device whose instance
   /// GUID is absent from otherDevices. A null otherDevices counts as empty, so every device in the
   /// list is reported.
   /// </summary>
   private void SyncControllers( System.Collections.Generic.List<JoystickInputManager.DeviceIdentity> devices ,
                                 System.Collections.Generic.List<JoystickInputManager.DeviceIdentity> otherDevices ,
                                 bool connected )
   {
      if( devices == null ) return;
      int otherCount = otherDevices != null ? otherDevices.Count : 0;
      for( int item = 0 ; item < devices.Count ; item++ )
      {
         JoystickInputManager.DeviceIdentity d1 = devices[item];
         if( d1 == null ) continue;
         bool flag = false;
         for( int item1 = 0 ; item1 < otherCount ; item1++ )
         {
            JoystickInputManager.DeviceIdentity d2 = otherDevices[item1];
            if( d2 == null ) continue;
            if( d1.instanceGuid == d2.instanceGuid )
            {
               flag = true;
               break;
            }
         }
         if( !flag )
         {
            this.RaiseConnectionEvent( devices[item] , connected );
         }
      }
   }

   private void RaiseConnectionEvent( JoystickInputManager.DeviceIdentity device , bool connected )
   {
      if( connected ) 
      {
         // Each handler is checked for null so that raising an event with no subscribers does
         // nothing.
         if( _DeviceConnectedEvent != null ) _DeviceConnectedEvent( device.ToBridgedController() );
      } 
      else 
      {
         if( _DeviceDisconnectedEvent != null ) _DeviceDisconnectedEvent( device.ToControllerDisconnectedEventArgs() );
      }
   }

   /// <summary>
   /// Stores the new count as a side effect, so two calls in a row with no hardware change return
   /// true and then false.
   /// </summary>
   private bool DeviceCountChanged()
   {
      int count = directInput.GetDeviceCount( global::DeviceType.GameController , DeviceFlags.AttachedOnly );
      if( lastDeviceCount != count )
      {
         lastDeviceCount = count;
         return true;
      }
      // The joystick counter is consulted only while activeCount is positive, and only when the
      // DirectInput count has not changed.
      if( activeCount > 0 ) 
      {
         if( joystickCounter.HasChanged() ) return true;
      }
      return false;
   }

   /// <summary>
   /// Calls Dispose3 on each old device that is not found in keptDevices by List.Contains. A null
   /// keptDevices means all old devices are disposed.
   /// </summary>
   private void DisposeRemoved( System.Collections.Generic.List<JoystickInputManager.DeviceIdentity> keptDevices , System.Collections.Generic.List<JoystickInputManager.DeviceIdentity> oldDevices )
   {
      if( oldDevices == null ) return;
      for( int x = 0 ; x < oldDevices.Count ; x++ )
      {
         if( oldDevices[x] == null ) continue;
         if( keptDevices != null && keptDevices.Contains( oldDevices[x] ) ) continue;
         oldDevices[x].Dispose3();
      }
   }

   /// <summary>
   /// With the Conditional attribute, calls to this method are dropped at compile time unless
   /// DEBUGTHIS is defined.
   /// </summary>
   [Conditional("DEBUGTHIS")]
   private void DebugLog( string message )
   {
      Rewired.Logger.Log( message );
   }

   private System.Collections.Generic.List<JoystickInputManager.JoystickEntry> GetJoystickInfos()
   {
      return BuildJoystickInfos();
   }
}
