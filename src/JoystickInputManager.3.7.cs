internal partial class JoystickInputManager : Rewired.PlatformInputManager, IDirectInputSource {
    
    /// <summary>
    /// Raises one connection event for each non-null entry of sourceList whose instanceGuid appears
    /// nowhere in compareList. The connected flag picks which event fires. For example, with source
    /// {A, B}, compare {B} and connected false, only A is reported as disconnected. Each source
    /// entry scans the whole compare list, so the cost is source count times compare count.
    /// </summary>
    private void DiffJoysticks(System.Collections.Generic.List<JoystickInputManager.ControllerEntry> sourceList,System.Collections.Generic.List<JoystickInputManager.ControllerEntry> compareList,bool connected){
        // A null source list means there is nothing to report.
        if(sourceList==null){
            return;
        }
        var sourceCount=sourceList!=null?sourceList.Count:0;
        var compareCount=compareList!=null?compareList.Count:0;
        for(var i=0;i<sourceCount;i++){
            var entry=sourceList[i];
            if(entry==null){
                continue;
            }
            var found=false;
            // A null compareList leaves found false, so every non-null source entry raises an
            // event.
            if(compareList!=null){
                for(var j=0;j<compareCount;j++){
                    var other=compareList[j];
                    if(other==null){
                        continue;
                    }
                    // Entries are matched only by instanceGuid, not by reference or rewired id.
                    if(entry.instanceGuid==other.instanceGuid){
                        found=true;
                        break;
                    }
                }
            }
            if(found) {
                continue;
            }
            RaiseConnectionEvent(sourceList[i], connected);
        }
    }
    
    /// <summary>
    /// Builds the event payload only when a handler is attached. A connection passes a freshly
    /// built BridgedController. A disconnection passes args that carry only the entry's rewired id.
    /// </summary>
    private void RaiseConnectionEvent(JoystickInputManager.ControllerEntry entry, bool connected) {
        if(connected){
            if(_DeviceConnectedEvent != null) {
                _DeviceConnectedEvent(entry.ToBridgedController());
            }
        } else {
            if(_DeviceDisconnectedEvent != null) {
                _DeviceDisconnectedEvent(entry.ToControllerDisconnectedEventArgs());
            }
        }
    }
    
    /// <summary>
    /// Returns true when the attached joystick count differs from the cached deviceCount2, storing
    /// the new count first so the same change is reported once. For example, cached 1 and now 2
    /// stores 2 and returns true, and the next call with 2 falls through. Only when joysticks are
    /// already known does it also ask hotplugPoller for changes the count cannot show.
    /// </summary>
    private bool CheckDevicesChanged() {
        var count=directInput.GetDeviceCount(DeviceClass.Joystick,DeviceFilter.Attached);
        while(deviceCount2!=count){
            deviceCount2=count;
            return true;
        }
        if(joystickCount>0 && hotplugPoller.HasChanged()) {
            return true;
        }
        return false;
    }
    
    /// <summary>
    /// Calls ReleaseResources on each non-null entry of previousList that currentList does not
    /// contain. With a null currentList, every previous entry is released.
    /// </summary>
    private void DisposeMissingJoysticks(System.Collections.Generic.List<JoystickInputManager.ControllerEntry> currentList,System.Collections.Generic.List<JoystickInputManager.ControllerEntry> previousList){
        if(previousList==null){
            return;
        }
        for(var i=0;i<previousList.Count;i++){
            if(previousList[i]!=null){
                // List.Contains compares entries with the entry's equality, not by instanceGuid as
                // DiffJoysticks does.
                if(currentList!=null && currentList.Contains(previousList[i])) {
                    continue;
                }
                previousList[i].ReleaseResources();
            }
        }
    }
    
    /// <summary>
    /// Because of ConditionalAttribute, calls to this method and the evaluation of their argument
    /// are compiled out unless the DEBUGTHIS symbol is defined.
    /// </summary>
    [System.Diagnostics.ConditionalAttribute("DEBUGTHIS")]
    private void LogDebug(string message) {
        Rewired.Logger.Log(message);
    }
    
    /// <summary>
    /// Delegates straight to DiscoverJoysticks.
    /// </summary>
    private System.Collections.Generic.List<JoystickInputManager.ConnectedJoystick> GetConnectedJoysticks() {
        return DiscoverJoysticks();
    }
    
    private partial class ControllerEntry : Rewired.Interfaces.IInputManagerJoystick,Rewired.Interfaces.IInputManagerJoystickPublic {
        [Rewired.CustomObfuscation(rename=false)]
        public int rewiredId {
            get {
                return rewiredIdValue;
            }
            set {
                rewiredIdValue=value;
            }
        }
        
        [Rewired.CustomObfuscation(rename=false)]
        public int inputManagerId {
            get {
                return inputManagerIdValue;
            }
            set {
                inputManagerIdValue=value;
            }
        }
        
        /// <summary>
        /// Prefers the name from the hardware map unless that name is "Unknown Controller". It then
        /// falls back to a non-empty custom name flagged by hasCustomName, and finally to
        /// fallbackName. Before Initialize2 runs, controllerName is null, which differs from that
        /// string, so null is returned.
        /// </summary>
        [Rewired.CustomObfuscation(rename=false)]
        public string name {
            get {
                if(controllerName!="Unknown Controller"){
                    return controllerName;
                }
                if(hasCustomName && !string.IsNullOrEmpty(customName)) {
                    return customName;
                }
                return fallbackName;
            }
        }
        
        /// <summary>
        /// Negative ids, including the -1 set by the constructor, mean no input manager id has been
        /// assigned, so null is returned.
        /// </summary>
        [Rewired.CustomObfuscation(rename=false)]
        public System.Nullable<long> systemId {
            get {
                if(inputManagerIdValue<0){
                    return null;
                }
                return new System.Nullable<long>(inputManagerIdValue);
            }
        }
        
        [Rewired.CustomObfuscation(rename=false)]
        public int unityId {
            get {
                return 0;
            }
        }
        
        [Rewired.CustomObfuscation(rename=false)]
        public Rewired.Controller.Extension extension {
            get {
                return null;
            }
        }
        
        [Rewired.CustomObfuscation(rename=false)]
        public System.Guid instanceGuid {
            get {
                return instanceGuidValue;
            }
        }
        
        /// <summary>
        /// Returns the same value as instanceGuid, so the persistent and per-instance identities
        /// never differ.
        /// </summary>
        [Rewired.CustomObfuscation(rename=false)]
        public System.Guid persistentGuid {
            get {
                return instanceGuid;
            }
        }
        
        /// <summary>
        /// Vibration calls are accepted and do nothing.
        /// </summary>
        [Rewired.CustomObfuscation(rename=false)]
        public void SetVibration(float amount, int motorIndex){}
        
        [Rewired.CustomObfuscation(rename=false)]
        public void StopVibration(){}
        
        private int rewiredIdValue;
        private int inputManagerIdValue;
        public System.Guid hardwareGuid;
        public string controllerName;
        public readonly JoystickInputManager.HardwareJoystickSource Owner;
        public DeviceInfo connectionStatus;
        public JoystickInputManager.ControllerKind mapData;
        public string platformName;
        public string fallbackName;
        public int rawIndex;
        public System.Guid instanceGuidValue;
        public System.Guid hashSeedGuid;
        public System.Guid hashedGuid;
        public int sequenceNumber;
        public bool hasCustomName;
        public string customName;
        public string productName;
        public int AxisCount;
        public int ButtonCount;
        public int baseAxisIndex;
        public int RawButtonCount;
        public int HatCount;
        public bool isVirtual;
        private float[] axisValues;
        private bool[] buttonValues;
        private Rewired.HardwareJoystickMap_InputManager hardwareMap;
        /// <summary>
        /// Receives the hardware info and returns the map that Initialize2 reads through
        /// hardwareMap.
        /// </summary>
        private System.Func<Rewired.BridgedControllerHWInfo,Rewired.HardwareJoystickMap_InputManager> hardwareMapFactory;
        private bool hasEmptyGuid;
        private bool hasPendingChange;
        private bool isActive;
        /// <summary>
        /// Both ids start at -1 as the unassigned marker that systemId tests for.
        /// </summary>
        public ControllerEntry(JoystickInputManager.HardwareJoystickSource sourceJoystick,System.Func<Rewired.BridgedControllerHWInfo,Rewired.HardwareJoystickMap_InputManager> getHardwareJoystickMap_InputManager){
            Owner=sourceJoystick;
            hardwareMapFactory=getHardwareJoystickMap_InputManager;
            inputManagerIdValue=-1;
            rewiredIdValue=-1;
        }
        
        /// <summary>
        /// Order matters here. The counts are set before the state arrays are sized, and
        /// LoadHardwareMap runs before hardwareMap is read for the guid and name. Owner.Initialize
        /// runs before the first Update so that read has a ready source.
        /// </summary>
        public void Initialize2(){
            // The hash input is fallbackName followed by the guid's string form. Entries with
            // equal name and seed therefore get equal hashedGuid, which GetMatchLevel scores as 1.
            hashedGuid=Rewired.Utils.MiscTools.CreateGuidHashSHA1(fallbackName+hashSeedGuid);
            AxisCount=baseAxisIndex;
            // Each hat takes eight button slots after the raw buttons. For example, 12 raw buttons
            // and 2 hats give 12 + 2*8 = 28 buttons.
            ButtonCount=RawButtonCount+HatCount*8;
            LoadHardwareMap();
            hardwareGuid=hardwareMap.hardwareMapIdentifier.guid;
            controllerName=hardwareMap.controllerName;
            hasEmptyGuid=hardwareGuid==System.Guid.Empty;
            axisValues=new float[AxisCount];
            buttonValues=new bool[ButtonCount];
            Owner.Initialize();
	        // Fills axisValues and buttonValues once so the entry has state before any caller
	        // polls it.
	        Update();
        }
        
        /// <summary>
        /// Carries ids, input values and the pending-change flag over from another entry, then lets
        /// the owners copy their own state. Both entries must have been through Initialize2,
        /// because the arrays are created there.
        /// </summary>
        public void CopyStateFrom(JoystickInputManager.ControllerEntry source){
            if(source==null){
                return;
            }
            inputManagerIdValue=source.inputManagerIdValue;
            rewiredIdValue=source.rewiredIdValue;
            // Copies only the shorter of the two lengths. Extra slots in the larger array keep
            // their values.
            for(var i=0;i < Rewired.Utils.MathTools.Min(buttonValues.Length, source.buttonValues.Length);i++){
                buttonValues[i]=source.buttonValues[i];
            }
            for(var j=0;j < Rewired.Utils.MathTools.Min(axisValues.Length, source.axisValues.Length);j++){
                axisValues[j]=source.axisValues[j];
            }
            hasPendingChange=source.hasPendingChange;
            Owner.CopyStateFrom(source.Owner);
        }
        
        [Rewired.CustomObfuscation(rename=false)]
        public void Update(){
            Owner.BeginUpdate();
            var buttonStates = Owner.EffectiveButtonValues;
            var hatValues = Owner.State.HatValues;
            ReadAxes(buttonStates,hatValues);
            ReadButtons(buttonStates,hatValues);
            Owner.EndUpdate();
        }
        
        [Rewired.CustomObfuscation(rename=false)]
        public void FillData(Rewired.ControllerDataUpdater dataUpdater){
            if(AxisCount!=dataUpdater.axisCount || ButtonCount!=dataUpdater.buttonCount){
                throw new System.Exception("This controller signature does not match the data object!");
            }
            for(var i=0;i<AxisCount;i++){
                dataUpdater.axisValues[i]=axisValues[i];
            }
            for(var j=0;j<ButtonCount;j++){
                dataUpdater.buttonValues[j]=buttonValues[j];
            }
            // Only sets hasReceivedInput. This method never clears it.
            if(hasPendingChange){
                dataUpdater.hasReceivedInput=true;
            }
        }
        
        /// <summary>
        /// Scores how well another entry matches this one. It returns 2 for the same rewired id or
        /// the same instanceGuid, 1 for the same hashedGuid, and 0 otherwise. The id test runs
        /// before the layout checks, so equal ids score 2 even when the layouts differ. Two entries
        /// both still at -1 also score 2.
        /// </summary>
        public int GetMatchLevel(JoystickInputManager.ControllerEntry other){
            while(other.rewiredIdValue==rewiredIdValue) {
                return 2;
            }
            // From here on, any difference in axis, button or hat count rules out a match before
            // the guids are compared.
            if(baseAxisIndex!=other.baseAxisIndex){
                return 0;
            }
            if(RawButtonCount!=other.RawButtonCount){
                return 0;
            }
            if(HatCount!=other.HatCount){
                return 0;
            }
            if(other.instanceGuid==instanceGuid){
                return 2;
            }
            if(other.hashedGuid==hashedGuid){
                return 1;
            }
            return 0;
        }
        
        /// <summary>
        /// Returns a new info object filled by PopulateHardwareInfo.
        /// </summary>
        private Rewired.BridgedControllerHWInfo CreateHardwareInfo(){
            var info=new Rewired.BridgedControllerHWInfo();
            PopulateHardwareInfo(info);
            return info;
        }
        
        [Rewired.CustomObfuscation(rename=false)]
        public Rewired.BridgedController ToBridgedController(){
            var controller=new Rewired.BridgedController();
            PopulateControllerInfo(controller);
            return controller;
        }
        
        [Rewired.CustomObfuscation(rename=false)]
        public Rewired.ControllerDisconnectedEventArgs ToControllerDisconnectedEventArgs(){
            return new Rewired.ControllerDisconnectedEventArgs(rewiredIdValue);
        }
        
        /// <summary>
        /// Reports whether Acquire succeeded. Any exception, including one from a null InputSource,
        /// yields false.
        /// </summary>
        public bool TryStart(){
            try {
                Owner.InputSource.Acquire();
                return true;
            }catch{
                return false;
            }
        }
        
        /// <summary>
        /// Skips a null InputSource and swallows any exception from Start. StopSource below behaves
        /// the same way for Stop.
        /// </summary>
        public void StartSource() {
            try {
                if(Owner.InputSource!=null) {
                    Owner.InputSource.Start();
                }
            }catch{}
        }
        
        public void StopSource() {
            try {
                if(Owner.InputSource!=null) {
                    Owner.InputSource.Stop();
                }
            }catch{}
        }
        
        /// <summary>
        /// Feeds each axis element of the hardware map to UpdateAxis along with its position in the
        /// array. Only RawInput and DirectInput maps are read. For any other platform, or a null
        /// axis array, axisValues keep their previous contents.
        /// </summary>
        private void ReadAxes(bool[] buttonStates,int[] hatValues){
            if(AxisCount<=0){
                return;
            }
            var platform=hardwareMap.map.platform;
            if(platform==Rewired.InputPlatform.RawInput){
                // Both branches do the same loop and differ only in the map type the platform
                // value selects for the cast.
                var rawInputMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;
                var axes_orig=rawInputMap.Axes_orig;
                if(axes_orig==null){
                    return;
                }
                for(var i=0;i<axes_orig.Length;i++){
                    UpdateAxis(axes_orig[i],i,buttonStates,hatValues);
                }
            }else if(platform==Rewired.InputPlatform.DirectInput){
                var directInputMap = (Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map;
                var axes_orig=directInputMap.Axes_orig;
                if(axes_orig==null){
                    return;
                }
                for(var j=0;j<axes_orig.Length;j++){
                    UpdateAxis(axes_orig[j],j,buttonStates,hatValues);
                }
            }
        }
        
        /// <summary>
        /// Mirrors ReadAxes for buttons. Each element of the platform map's button array goes to
        /// UpdateButton with its index, and unsupported platforms or a null array leave
        /// buttonValues unchanged.
        /// </summary>
        private void ReadButtons(bool[] buttonStates,int[] hatValues){
            if(ButtonCount<=0){
                return;
            }
            var platform=hardwareMap.map.platform;
            if(platform==Rewired.InputPlatform.RawInput){
                var rawInputMap=(Rewired.Data.Mapping.HardwareJoystickMap.Platform_RawInput_Base)hardwareMap.map;
                var buttons_orig=rawInputMap.Buttons_orig;
                if(buttons_orig==null){
                    return;
                }
                for(var i=0;i<buttons_orig.Length;i++){
                    UpdateButton(buttons_orig[i],i,buttonStates,hatValues);
                }
            }else if(platform==Rewired.InputPlatform.DirectInput){
                var directInputMap=(Rewired.Data.Mapping.HardwareJoystickMap.Platform_DirectInput_Base)hardwareMap.map;
                var buttons_orig=directInputMap.Buttons_orig;
                if(buttons_orig==null){
                    return;
                }
                for(var j=0;j<buttons_orig.Length;j++){
                    UpdateButton(buttons_orig[j],j,buttonStates,hatValues);
                }
            }
        }
    }
}
