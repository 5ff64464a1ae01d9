
internal class DeviceState {
    internal int ButtonCount;
    public mIOEzUQvhXfGfahknuHNgZITXDVHA Category;
    internal int AxisCount;
    public int PovCount;
    public int SliderCount;
    public int ForceFeedbackCount;
    public int ProductCode;
    public int Revision;
    public int Generation;
    public int Priority;
    public int Timestamp;

    /// <summary>
    /// Fields match DeviceState one-to-one in the same order; a field added to one should be added
    /// to the other.
    /// </summary>
    internal struct DeviceStateData {
        public int ButtonCount;
        public mIOEzUQvhXfGfahknuHNgZITXDVHA Category;
        public int AxisCount;
        public int PovCount;
        public int SliderCount;
        public int ForceFeedbackCount;
        public int ProductCode;
        public int Revision;
        public int Generation;
        public int Priority;
        public int Timestamp;
    }
}
