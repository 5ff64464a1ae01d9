// Stand-in for the framework core's description of a hat of an unknown controller (UnknownControllerHat):
// a data holder naming the button slots of each hat direction.
namespace Rewired {
    public struct UnknownControllerHat {
        public readonly HatButtons buttons;

        public UnknownControllerHat(HatButtons buttons) { this.buttons = buttons; }

        public class HatButtons {
            public readonly int[] buttonIds;
            public HatButtons(int[] buttonIds) { this.buttonIds = buttonIds; }
        }
    }
}
