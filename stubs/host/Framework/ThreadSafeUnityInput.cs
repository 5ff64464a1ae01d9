// Stand-in for the framework core's thread-safe engine input (ThreadSafeUnityInput): the mouse
// position the engine reports, y up: the cursor of the user32 stand-in (stubs/native/rawinput.c, the sum of
// the device file's mouse moves up to the current frame) with y turned; it needs no watching, so Monitor
// does nothing.
using System.Runtime.InteropServices;

namespace Rewired {
    public static class ThreadSafeUnityInput {
        public sealed class Mouse {
            [StructLayout(LayoutKind.Sequential)]
            struct CursorPoint { public int x, y; }

            [DllImport("standin")] static extern int GetCursorPos(out CursorPoint point);

            public void Monitor(bool enable) { }

            public UnityEngine.Vector2 mousePosition {
                get {
                    CursorPoint p;
                    GetCursorPos(out p);
                    return new UnityEngine.Vector2(p.x, -p.y);
                }
            }
        }

        public static readonly Mouse mouse = new Mouse();
    }
}
