// Stand-in for the engine: objects, components and coroutines, with the members that the plug-in and the
// other stand-ins use. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine {
    public class Object { }

    public record struct Vector3(float x, float y, float z);

    public record struct Quaternion(float x, float y, float z, float w);

    public class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        public string name;
        public bool activeSelf { get; private set; } = true;
        public Transform transform { get; }

        public GameObject(string name = "GameObject") {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public void SetActive(bool value) => activeSelf = value;

        // Like the engine, Awake reaches the new component at once, whatever its visibility.
        public T AddComponent<T>() where T : Component, new() {
            T component = new T { gameObject = this };
            components.Add(component);
            typeof(T).GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>() where T : Component => components.Find(c => c is T) as T;
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : Component {
            var found = new List<T>();
            if (!includeInactive && !gameObject.activeSelf) return found.ToArray();
            foreach (Component component in gameObject.components)
                if (component is T match) found.Add(match);
            foreach (Transform child in transform.children) found.AddRange(child.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }
    }

    public class Transform : Component {
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = new Quaternion(0, 0, 0, 1);

        /// <summary>
        /// Unlike Unity, this only appends to the new parent's list. The child is not removed from
        /// an earlier parent, and its position is a plain value that never follows the parent.
        /// </summary>
        public void SetParent(Transform parent) => parent.children.Add(this);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) {
            this.position = position;
            this.rotation = rotation;
        }
    }

    public class MonoBehaviour : Component {
        // Runs the routine to its end, waiting out each WaitForSecondsRealtime in real time.
        public void StartCoroutine(IEnumerator routine) {
            // Unity instead returns once the routine first yields and resumes it in later frames.
            // Here the caller is blocked until the whole routine has run.
            while (routine.MoveNext())
                if (routine.Current is WaitForSecondsRealtime wait) Thread.Sleep(TimeSpan.FromSeconds(wait.waitTime));
        }
    }

    public class WaitForSecondsRealtime {
        public readonly float waitTime;
        public WaitForSecondsRealtime(float time) => waitTime = time;
    }

    public static class Debug {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }
}
