// Stand-in for the engine's component base (UnityEngine.Component).
namespace UnityEngine {
    public class Component {
        public GameObject gameObject;
    }
}
