// Stand-in for the framework core's controller extension of Windows Gaming Input controllers: holds the
// plug-in's controller it was made for.
namespace Rewired.Platforms.Microsoft.WindowsGamingInput {
    public class WindowsGamingInputControllerExtension : Rewired.Controller.Extension {
        public readonly IController controller;

        public WindowsGamingInputControllerExtension(IController controller) : base("WindowsGamingInput") {
            this.controller = controller;
        }
    }
}
