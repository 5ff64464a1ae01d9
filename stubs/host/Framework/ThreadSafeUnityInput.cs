// Stand-in for the framework core's thread-safe engine input (ThreadSafeUnityInput): the mouse
// position the engine reports (the sum of the device file's mouse moves up to the current frame, y up);
// it needs no watching, so Monitor does nothing.
namespace Rewired {
    public static class ThreadSafeUnityInput {
        public sealed class Mouse {
            public void Monitor(bool enable) { }

            public UnityEngine.Vector2 mousePosition {
                get {
                    float x = 0f, y = 0f;
                    foreach (StandIn.DeviceLine l in StandIn.DeviceFile.Lines) {
                        if (l.Frame > StandIn.DeviceFile.Frame || l.Verb != "move" || l.Args.Count < 2) continue;
                        x += StandIn.DeviceFile.ParseInt(l.Args[0]);
                        y -= StandIn.DeviceFile.ParseInt(l.Args[1]);
                    }
                    return new UnityEngine.Vector2(x, y);
                }
            }
        }

        public static readonly Mouse mouse = new Mouse();
    }
}
