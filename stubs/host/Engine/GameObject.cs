// Stand-in for the engine's scene object (UnityEngine.GameObject): named objects holding components.
using System.Collections.Generic;

namespace UnityEngine {
    public class GameObject {
        static readonly List<GameObject> scene = new List<GameObject>();
        readonly List<Component> components = new List<Component>();
        public readonly string name;
        public readonly Transform transform = new Transform();

        public GameObject(string name) { this.name = name; transform.gameObject = this; scene.Add(this); }

        public static GameObject Find(string name) { return scene.Find(o => o.name == name); }

        public T GetComponent<T>() where T : Component {
            foreach (Component c in components) if (c is T) return (T)c;
            return null;
        }

        public T AddComponent<T>() where T : Component, new() {
            T c = new T();
            c.gameObject = this;
            components.Add(c);
            return c;
        }
    }
}
