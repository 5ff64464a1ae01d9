/// <summary>
/// Carries a large set of integer settings, counters and arrays, and renders all of them as one
/// readable multi-line dump. The public settings are ordinary auto-properties. The array properties
/// can be read anywhere but replaced only from inside the assembly. ToString reads the public
/// properties and the private counters and arrays together, writing each value on its own line
/// between an opening header and a closing brace.
/// </summary>
internal class SampleBuffer : IEntryFactory<hpvjAfTWXZVIXGOjZadPpBfJlQXD, ColorRgba>
{
    /// <summary>
    /// The private counters and buffers from here down are read by ToString, which prints them
    /// after all the public properties.
    /// </summary>
    private int primaryCount;
    private int secondaryCount;
    private int activeCount;
    private int pendingCount;
    private int droppedCount;
    private int totalCount;
    private int[] primaryValues;
    private int[] secondaryValues;
    private bool[] activeFlags;
    private int minimum;
    private int maximum;
    private int average;
    private int lastValue;
    private int peakValue;
    private int baseValue;
    private int[] history;
    private int startIndex;
    private int endIndex;
    private int readPosition;
    private int writePosition;
    private int overflowCount;
    private int underflowCount;
    private int[] markers;
    private int frameCount;
    private int tickCount;
    private int errorCount;
    private int retryCount;
    private int state;
    private int status;
    /// <summary>
    /// keys is the one array that ToString tolerates as null, printing the word null between the
    /// braces instead.
    /// </summary>
    private int[] keys;

    /// <summary>
    /// The scalar settings are plain auto-properties with no range checks, so any int, negative
    /// values included, is stored and printed as is.
    /// </summary>
    public int Threshold
    { get; set; }

    public int Gain
    { get; set; }

    public int Offset
    { get; set; }

    public int Stride
    { get; set; }

    public int Depth
    { get; set; }

    public int Scale
    { get; set; }

    /// <summary>
    /// These arrays can be reassigned only by code in the same assembly, and ToString needs each of
    /// them to be non-null.
    /// </summary>
    public int[] Indices
    { get; internal set; }

    public int[] Weights
    { get; internal set; }

    public bool[] Enabled
    { get; internal set; }

    public int Revision
    { get; set; }

    public int Lifetime
    { get; set; }

    public int Window
    { get; set; }

    public int Phase
    { get; set; }

    public int Bias
    { get; set; }

    public int Reserve
    { get; set; }

    public int[] Routes
    { get; internal set; }

    public int Anchor
    { get; set; }

    public int Origin
    { get; set; }

    public int Tolerance
    { get; set; }

    public int Sequence
    { get; set; }

    public int Alignment
    { get; set; }

    public int Padding
    { get; set; }

    public int[] Channels
    { get; internal set; }

    public int Budget
    { get; set; }

    public int Latency
    { get; set; }

    public int Jitter
    { get; set; }

    public int Quota
    { get; set; }

    public int Cadence
    { get; set; }

    public int Deadline
    { get; set; }

    public int[] Buckets
    { get; internal set; }

    /// <summary>
    /// Builds the dump by concatenating one line per member: public properties first, then private
    /// state starting with pendingCount ahead of the declared field order, then a closing brace.
    /// </summary>
    public override string ToString()
    {
        // Doubled braces in the interpolated strings produce literal braces, so Indices holding 3
        // and 7 prints as "  Indices = { 3, 7 }", and an empty array prints "{  }". string.Join
        // throws ArgumentNullException on a null array, so every array except keys must be set
        // before this runs.
        string text = $"SampleBuffer {{\n" +
            $"  Threshold = {this.Threshold}\n" +
            $"  Gain = {this.Gain}\n" +
            $"  Offset = {this.Offset}\n" +
            $"  Stride = {this.Stride}\n" +
            $"  Depth = {this.Depth}\n" +
            $"  Scale = {this.Scale}\n" +
            $"  Indices = {{ {string.Join<int>(", ", this.Indices)} }}\n" +
            $"  Weights = {{ {string.Join<int>(", ", this.Weights)} }}\n" +
            $"  Enabled = {{ {string.Join<bool>(", ", this.Enabled)} }}\n" +
            $"  Revision = {this.Revision}\n" +
            $"  Lifetime = {this.Lifetime}\n" +
            $"  Window = {this.Window}\n" +
            $"  Phase = {this.Phase}\n" +
            $"  Bias = {this.Bias}\n" +
            $"  Reserve = {this.Reserve}\n" +
            $"  Routes = {{ {string.Join<int>(", ", this.Routes)} }}\n" +
            $"  Anchor = {this.Anchor}\n" +
            $"  Origin = {this.Origin}\n" +
            $"  Tolerance = {this.Tolerance}\n" +
            $"  Sequence = {this.Sequence}\n" +
            $"  Alignment = {this.Alignment}\n" +
            $"  Padding = {this.Padding}\n" +
            $"  Channels = {{ {string.Join<int>(", ", this.Channels)} }}\n" +
            $"  Budget = {this.Budget}\n" +
            $"  Latency = {this.Latency}\n" +
            $"  Jitter = {this.Jitter}\n" +
            $"  Quota = {this.Quota}\n" +
            $"  Cadence = {this.Cadence}\n" +
            $"  Deadline = {this.Deadline}\n" +
            $"  Buckets = {{ {string.Join<int>(", ", this.Buckets)} }}\n" +
            $"  pendingCount = {this.pendingCount}\n" +
            $"  primaryCount = {this.primaryCount}\n" +
            $"  secondaryCount = {this.secondaryCount}\n" +
            $"  activeCount = {this.activeCount}\n" +
            $"  droppedCount = {this.droppedCount}\n" +
            $"  totalCount = {this.totalCount}\n" +
            $"  primaryValues = {{ {string.Join<int>(", ", this.primaryValues)} }}\n" +
            $"  secondaryValues = {{ {string.Join<int>(", ", this.secondaryValues)} }}\n" +
            $"  activeFlags = {{ {string.Join<bool>(", ", this.activeFlags)} }}\n" +
            $"  minimum = {this.minimum}\n" +
            $"  maximum = {this.maximum}\n" +
            $"  average = {this.average}\n" +
            $"  lastValue = {this.lastValue}\n" +
            $"  peakValue = {this.peakValue}\n" +
            $"  baseValue = {this.baseValue}\n" +
            $"  history = {{ {string.Join<int>(", ", this.history)} }}\n" +
            $"  startIndex = {this.startIndex}\n" +
            $"  endIndex = {this.endIndex}\n" +
            $"  readPosition = {this.readPosition}\n" +
            $"  writePosition = {this.writePosition}\n" +
            $"  overflowCount = {this.overflowCount}\n" +
            $"  underflowCount = {this.underflowCount}\n" +
            $"  markers = {{ {string.Join<int>(", ", this.markers)} }}\n" +
            $"  frameCount = {this.frameCount}\n" +
            $"  tickCount = {this.tickCount}\n" +
            $"  errorCount = {this.errorCount}\n" +
            $"  retryCount = {this.retryCount}\n" +
            $"  state = {this.state}\n" +
            $"  status = {this.status}\n" +
            $"  keys = {{ {((this.keys != null) ? string.Join<int>(", ", this.keys) : "null")} }}\n";
        // The closing brace goes on a line of its own with no trailing newline, because every
        // member line already ends in one.
        text += $"}}";
        return text;
    }
}
