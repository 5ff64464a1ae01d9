/*
 * Keeps the list of active DirectInput joysticks in step with the devices the system reports, and
 * gives each joystick a stable pair of ids. Device records pass from RefreshIfChanged to
 * ApplyDevices, which compares their instance GUIDs with the active list and calls
 * RefreshJoysticks only when they differ. RefreshJoysticks initializes complete records and runs
 * ProcessJoystickChanges to carry ids over from previous joysticks or from the device id pool. It
 * then raises update events, syncs old against new and swaps in the new list. The active list and
 * its count are shared with PollJoysticks, and each reads or replaces them under syncLock.
 */
using System;
using System.Collections.Generic;
using Rewired ;


internal partial class DirectInputPlatformManager :
    Rewired.PlatformInputManager ,
    IInputStateSink
{
    void RefreshJoysticks ( List < DeviceRecord > records )
    {
        // The new list is built before syncLock is taken; only the id assignment, events and swap
        // below run inside the lock.
        List < JoystickEntry > joysticks = new List < JoystickEntry > () ;
        {
            // deviceCountCache ends as the number of added joysticks whose useAlternateName is
            // set; a null records list gives zero.
            deviceCountCache = 0 ;
            int recordCount = records == null ? 0 : records . Count ;
            for ( int i = 0 ; i < recordCount ; i ++ )
            {
                if ( records [ i ] == null ) continue ;
                if ( ! records [ i ] . IsComplete ) continue ;

                // A record whose Initialize2 throws is left out of the new list, and the remaining
                // records are still processed.
                try
                {
                    var joystick = records [ i ] . Joystick ;
                    joystick . Initialize2 () ;
                    if ( joystick . useAlternateName )
                        deviceCountCache ++ ;
                    joysticks . Add ( joystick ) ;
                }
                catch ( Exception )
                {
                }
            }
        }
        // When no added joystick uses an alternate name, changeFlag is reset.
        if ( deviceCountCache == 0 )
        {
            changeFlag . ResetState () ;
        }

        deviceTracker . SetLastValue ( deviceCountCache ) ;

        List < JoystickEntry > previous ;
        lock ( syncLock )
        {
            previous = activeJoysticks ;

            // joystickCount is set to activeJoysticks.Count at every swap, so it matches the
            // previous list here.
            int previousCount = joystickCount ;
            int newCount = joysticks . Count ;
            // Ids are assigned before the events fire, so handlers see the final inputManagerId
            // and rewiredId values.
            ProcessJoystickChanges ( previousCount , newCount , previous , joysticks ) ;

            {
                int index = 0 ;
                while ( index < newCount )
                {
                    if ( _UpdateControllerInfoEvent != null ) _UpdateControllerInfoEvent ( new Rewired . UpdateControllerInfoEventArgs ( joysticks [ index ] ) ) ;
                    ++ index ;
                }
            }
            // SyncJoysticks runs in both directions with the flag flipped, then joysticks missing
            // from the new list are released, all before the new list replaces the old one.
            SyncJoysticks ( previous , joysticks , false ) ;
            SyncJoysticks ( joysticks , previous , true ) ;
            ReleaseMissingJoysticks ( joysticks , previous ) ;
            activeJoysticks = joysticks ;
            joystickCount = joysticks . Count ;
        }
    }

    void ResolveControllerMap ( JoystickEntry joystick , DeviceCapabilities capabilities , out string result )
    {
        // result stays empty when either argument is null, the device path yields no file name, no
        // map loads, or loading throws.
        result = string . Empty ;
        if ( joystick == null || capabilities == null ) return ;

        string mapName = DeviceEventHelper . GetFileName ( capabilities . DevicePath ) ;
        if ( string . IsNullOrEmpty ( mapName ) ) return ;
        ControllerMap map = null ;
        try
        {
            // The file name is lowered with the invariant culture, so the lookup key does not
            // depend on the current culture.
            map = ControllerMapLoader . Load ( mapName . ToLower ( System . Globalization . CultureInfo . InvariantCulture ) ) ;
            if ( map == null ) return ;
            joystick . useAlternateName = map . UseAlternateName ;
            joystick . alternateName = map . AlternateName ;
            {
                result = ControllerInfoFormatter . BuildName ( map , joystick . mapGuid , joystick . fallbackName , joystick . alternateName ) ;
            }
            map . Dispose () ;
        }
        catch ( Exception )
        {
        }
    }

    void PollJoysticks ( )
    {
        lock ( syncLock )
        {
            for ( int i = 0 ; i < joystickCount ; i ++ )
            {
                try
                {
                    var joystick = activeJoysticks [ i ] ;
                    if ( joystick == null ) continue ;
                    // Joysticks whose source cannot be refreshed are skipped, and so are remapped
                    // ones while updateEnabled is set; a joystick that throws does not stop the
                    // others from updating.
                    if ( ! joystick . TryRefreshSource () ) continue ;
                    if ( updateEnabled )
                    {
                        if ( joystick . isRemapped ) continue ;
                    }
                    joystick . Update () ;
                }
                catch
                {
                    continue ;
                }
            }
        }
    }

    IList < IDeviceInstance > GetDirectInputDevices ( )
    {
        try
        {
            // deviceCount2 tracks the returned list; when enumeration throws it becomes zero and a
            // shared empty read-only list is returned instead of null.
            var devices = directInput . GetDevices ( DeviceType . uNSgONyyeXzyUJoPYlxHTKCjLIf , EnumerationFlags . EiRCONDKsNeLnQmZnCQOEZUHeMzx ) ;
            deviceCount2 = devices == null ? 0 : devices . Count ;
            return devices;
        }
        catch
        {
            Logger . LogError ( "Error getting devices from Direct Input!" ) ;
            deviceCount2 = 0 ;
            return Rewired . Utils . EmptyObjects < IDeviceInstance > . EmptyReadOnlyIListT;
        }
    }

    void RefreshDevices ( )
    {
        directInput . GetDevices () ;
    }

    void ProcessJoystickChanges ( int previousCount , int newCount , List < JoystickEntry > previous , List < JoystickEntry > current )
    {
        // Rank order decides which new joystick claims a previous id first; the list goes back to
        // index order at the end.
        if ( newCount > 0 ) current . Sort ( JoystickEntry . CompareByRank ) ;
        if ( previousCount > 0 && newCount > 0 )
        {
            // Matching runs from strict to loose: the instance GUID pass needs a match level of at
            // least 2, the type GUID pass at least 1. A previous rewiredId already present in the
            // current list is not reused.
            AssignRewiredIds ( newCount , current , previousCount , previous , IdAllocator . IdentifierMatchKind . InstanceGuid ) ;
            AssignRewiredIds ( newCount , current , previousCount , previous , IdAllocator . IdentifierMatchKind . TypeGuid ) ;
        }

        // Joysticks still without an inputManagerId then try records in deviceIdPool, again
        // instance GUID before type GUID.
        AssignUnmappedIds ( newCount , current , IdAllocator . IdentifierMatchKind . InstanceGuid ) ;
        AssignUnmappedIds ( newCount , current , IdAllocator . IdentifierMatchKind . TypeGuid ) ;

        // Any joystick still holding a negative inputManagerId gets the lowest free one and a
        // fresh rewiredId, and the pool is updated with it.
        for ( int i = 0 ; i < newCount ; i ++ )
        {
            var joystick = current [ i ] ;
            if ( joystick == null ) continue ;
            if ( joystick . inputManagerId >= 0 ) continue ;
            joystick . inputManagerId = FindFreeInputManagerId ( current ) ;
            joystick . rewiredId = newJoystickIdFactory () ;
            deviceIdPool . UpdateRecord ( joystick ) ;
        }

        current . Sort ( JoystickEntry . CompareByIndex ) ;
    }

    void ClearInputManagerIds ( List < JoystickEntry > joysticks , int skipIndex , int inputManagerId )
    {
        // Sets inputManagerId to -1 on every other non-null entry that holds the given id, leaving
        // the entry at skipIndex untouched.
        int count = joysticks . Count ;
        for ( int i = 0 ; i < count ; i ++ )
        {
            if ( i == skipIndex ) continue ;
            if ( joysticks [ i ] == null ) continue ;
            {
                if ( joysticks [ i ] . inputManagerId == inputManagerId ) joysticks [ i ] . inputManagerId = - 1 ;
            }
        }
    }

    bool IsInputManagerIdFree ( List < JoystickEntry > joysticks , int inputManagerId )
    {
        int count = joysticks . Count ;
        for ( int i = 0 ; i < count ; i ++ )
        {
            if ( joysticks [ i ] == null ) continue ;
            if ( joysticks [ i ] . inputManagerId == inputManagerId ) return false ;
        }
        return true ;
    }

    int FindFreeInputManagerId ( List < JoystickEntry > joysticks )
    {
        // Returns the lowest non-negative id that no entry holds; for example, ids 0, 1 and 3 give
        // 2. With n entries at most n+1 candidates are tried, so the loop ends.
        for ( int candidate = 0 ; ; candidate ++ )
        {
            bool used = false ;
            int count = joysticks . Count ;
            for ( int i = 0 ; i < count ; i ++ )
            {
                if ( joysticks [ i ] == null ) continue ;
                if ( joysticks [ i ] . inputManagerId != candidate ) continue ;
                used = true ;
                break ;
            }
            if ( ! used ) return candidate ;
        }
    }

    bool ContainsRewiredId ( List < JoystickEntry > joysticks , int rewiredId )
    {
        if ( joysticks == null ) return false ;
        for ( int i = 0 ; i < joysticks . Count ; i ++ ) if ( joysticks [ i ] . rewiredId == rewiredId ) return true ;
        return false ;
    }

    void AssignRewiredIds ( int newCount , List < JoystickEntry > current , int previousCount , List < JoystickEntry > previous , IdAllocator . IdentifierMatchKind matchKind )
    {
        int minimumMatch = matchKind == IdAllocator . IdentifierMatchKind . InstanceGuid ? 2 : 1 ;
        for ( int i = 0 ; i < newCount ; i ++ )
        {
            var joystick = current [ i ] ;
            if ( joystick == null ) continue ;
            if ( joystick . inputManagerId >= 0 ) continue ;
            for ( int j = 0 ; j < previousCount ; j ++ )
            {
                var former = previous [ j ] ;
                if ( former == null ) continue ;
                if ( ContainsRewiredId ( current , former . rewiredId ) ) continue ;
                // Every previous entry that reaches the match level is copied in, in the order of
                // the previous list.
                if ( joystick . GetMatchLevel ( former ) >= minimumMatch )
                {
                    joystick . CopyFrom ( former ) ;
                    deviceIdPool . UpdateRecord ( joystick ) ;
                }
            }
        }
    }

    void AssignUnmappedIds ( int count , List < JoystickEntry > joysticks , IdAllocator . IdentifierMatchKind matchKind )
    {
        for ( int i = 0 ; i < count ; i ++ )
        {
            var joystick = joysticks [ i ] ;
            if ( joystick == null ) continue ;
            if ( joystick . inputManagerId >= 0 ) continue ;
            var record = deviceIdPool . FindRecord ( joystick , matchKind ) ;
            if ( record == null ) continue ;
            // A pool record is used only if its rewiredId is not already in this list and its last
            // inputManagerId is non-negative. If another joystick holds that id, the lowest free
            // id is used instead and written back to the record.
            if ( ContainsRewiredId ( joysticks , record . RewiredId ) ) continue ;
            int inputManagerId = record . LastInputManagerId ;
            if ( inputManagerId < 0 ) continue ;
            if ( ! IsInputManagerIdFree ( joysticks , inputManagerId ) )
            {
                inputManagerId = FindFreeInputManagerId ( joysticks ) ;
                record . LastInputManagerId = inputManagerId ;
            }
            joystick . inputManagerId = inputManagerId ;
            joystick . rewiredId = record . RewiredId ;
            deviceIdPool . UpdateRecord ( joystick ) ;
        }
    }

    void RefreshIfChanged ( )
    {
        // A change only clears the flag and requests a fresh device list if none is pending; the
        // list is applied once TryConsume succeeds, possibly on a later call.
        if ( devicesChanged )
        {
            ClearPendingRefresh () ;
        }
        if ( ! deviceCache . HasValue ) return ;
        if ( deviceCache . TryConsume () )
        {
            ApplyDevices ( deviceCache . Value ) ;
        }
    }

    void ClearPendingRefresh ( )
    {
        devicesChanged = false ;
        if ( ! deviceCache . HasValue ) deviceCache . Request () ;
    }

    void ApplyDevices ( List < DeviceRecord > records ) // Poll controllers with provided device list
    {
        // The rebuild is skipped when the instance GUIDs in the records match those of the active
        // joysticks.
        if ( HasDeviceChanges( DeviceRecord . ExtractDeviceInstances( records ) ) ) RefreshJoysticks ( records ) ;
    }

    bool HasDeviceChanges ( IList < IDeviceInstance > devices ) // Checks if controllers have been connected or disconnected
    {
        lock ( syncLock )
        {
            // The check runs both ways: with active A, B and devices A, C it returns true at C;
            // with devices B, A it returns false. Order does not matter.
            for ( int count = devices . Count , i = 0 ; i < count ; i ++ )
            {
                if ( devices [ i ] != null && ! ContainsJoystickGuid ( devices [ i ] . InstanceGuid ) ) return true ;
            }
            for ( int count = activeJoysticks . Count , i = 0 ; i < count ; i ++ )
            {
                if ( activeJoysticks [ i ] != null && ! ContainsDeviceGuid ( devices , activeJoysticks [ i ] . instanceGuid ) ) return true ;
            }
        }
        return false ;
    }

    bool ContainsJoystickGuid ( Guid guid )
    {
        // syncLock is already held when this is called from HasDeviceChanges; a C# lock is
        // re-entrant on the same thread, so taking it again does not block.
        lock ( syncLock ) for ( int count = activeJoysticks . Count , i = 0 ; i < count ; i ++ ) if ( activeJoysticks [ i ] != null && activeJoysticks [ i ] . instanceGuid == guid ) return true;
        return false;
    }

    bool ContainsDeviceGuid ( IList < IDeviceInstance > devices , Guid guid )
    {
        for ( int count = devices . Count , i = 0 ; i < count ; i ++ ) if ( devices [ i ] != null && devices [ i ] . InstanceGuid == guid ) return true;
        return false;
    }
}
