// Stand-in for the framework core's constants: the id lists the plug-in reads (Sony pads, handled elsewhere).
using System.Collections.Generic;

namespace Rewired {
    public static class Consts {
        public static readonly IList<PidVid> pidVids_sony_dualShock4 = new List<PidVid> {
            new PidVid(0x05C4, 0x054C), new PidVid(0x09CC, 0x054C)
        }.AsReadOnly();
        public static readonly IList<PidVid> pidVids_sony_dualSense = new List<PidVid> {
            new PidVid(0x0CE6, 0x054C), new PidVid(0x0DF2, 0x054C)
        }.AsReadOnly();
    }
}
