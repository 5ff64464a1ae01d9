// Stand-in for the engine's transform (UnityEngine.Transform): the position only.
namespace UnityEngine {
    public class Transform : Component {
        public Vector3 position;
    }
}
