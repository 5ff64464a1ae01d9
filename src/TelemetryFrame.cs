/// <summary>
/// Captures a frame source's fifteen short fields and one short array in the constructor, then
/// exposes them through properties whose setters are private.
/// </summary>
internal class TelemetryFrame
{
        /// <summary>
        /// A null source throws NullReferenceException at the first read, and the values are stored
        /// as given, with no range or length checks.
        /// </summary>
        internal TelemetryFrame(FrameSource w)
        {
                Alpha = w.Alpha;
                Beta = w.Beta;
                Gamma = w.Gamma;
                Delta = w.Delta;
                Epsilon = w.Epsilon;
                Values = w.Values;
                Zeta = w.Zeta;
                Eta = w.Eta;
                Theta = w.Theta;
                Iota = w.Iota;
                Kappa = w.Kappa;
                Lambda = w.Lambda;
                Mu = w.Mu;
                Nu = w.Nu;
                Xi = w.Xi;
                Omicron = w.Omicron;
        }
        public short Alpha { get; private set; }
        public short Beta { get; private set; }
        public short Gamma { get; private set; }
        public short Delta { get; private set; }
        public short Epsilon { get; private set; }
        /// <summary>
        /// The private setter stops callers from replacing the array, but they can still change its
        /// elements in place.
        /// </summary>
        public short[] Values { get; private set; }
        public short Zeta { get; private set; }
        public short Eta { get; private set; }
        public short Theta { get; private set; }
        public short Iota { get; private set; }
        public short Kappa { get; private set; }
        public short Lambda { get; private set; }
        public short Mu { get; private set; }
        public short Nu { get; private set; }
        public short Xi { get; private set; }
        public short Omicron { get; private set; }
}
