// Stand-in for the framework core's on-screen debug text component (Internal.GUIText).
namespace Rewired.Internal {
    public class GUIText : UnityEngine.Component {
        public UnityEngine.TextAnchor anchor;
        public UnityEngine.TextAlignment alignment;
        public UnityEngine.Vector2 pixelOffset;
    }
}
