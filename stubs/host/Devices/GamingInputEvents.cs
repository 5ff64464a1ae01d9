// Stand-in for the Windows Gaming Input runtime's event delivery: at each frame of the host frame clock it
// asks the WGI native stand-in (stubs/native/wgi.c) to call the listeners the plug-in set (gamepad and raw
// controller added/removed, core window keys, accelerator keys) for what the device file holds at the
// frames passed. Subscribed when this library loads, so it runs before any later FrameStarted listener.
#pragma warning disable CA2255 // a module initializer in a stand-in library, on purpose
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace StandIn {
    public static class GamingInputEvents {
        [DllImport("Rewired_WindowsGamingInput")] static extern void StandIn_Wgi_FrameStarted(int frame);

        [ModuleInitializer]
        internal static void Attach() {
            DeviceFile.FrameStarted += StandIn_Wgi_FrameStarted;
        }
    }
}
