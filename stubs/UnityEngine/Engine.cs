// Stand-in for the Unity engine (UnityEngine.dll), so the mod runs here: objects, components,
// a sphere-only physics query, input, an immediate-mode GUI with no renderer, and the player loop.
// Only the members that Autosail, the example host and the tests call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        // Takes a game object out of the player loop and the physics scene.
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (Component c in go.components)
                {
                    PlayerLoop.behaviours.RemoveAll(b => b.Key == c);
                    Physics.colliders.Remove(c as Collider);
                }
            }
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        // Creates the component and calls its Awake, as the engine does.
        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            components.Add(c);
            if (c is Collider col)
            {
                Physics.colliders.Add(col);
            }
            if (c is MonoBehaviour)
            {
                PlayerLoop.Add(c);
            }
            typeof(T).GetMethod("Awake", PlayerLoop.Any)?.Invoke(c, null);
            return c;
        }

        public T GetComponent<T>() where T : class => components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        // Game objects here have no parents, so the search ends at this one.
        public T GetComponentInParent<T>() where T : class => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;
    }

    public class MonoBehaviour : Component
    {
    }

    public class Rigidbody : Component
    {
        public Vector3 velocity;
        public Vector3 angularVelocity;
    }

    public abstract class Collider : Component
    {
        // Distance a sphere swept from origin along dir first touches this collider; 0 when it starts inside.
        internal abstract float? Sweep(Vector3 origin, float radius, Vector3 dir, float maxDistance);
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;

        internal override float? Sweep(Vector3 origin, float radius, Vector3 dir, float maxDistance)
        {
            Vector3 o = origin - transform.position;
            float r = radius + this.radius;
            float c = o.sqrMagnitude - r * r;
            if (c <= 0f)
            {
                return 0f;
            }
            float b = Vector3.Dot(o, dir);
            float disc = b * b - c;
            if (disc < 0f)
            {
                return null;
            }
            float t = -b - (float)Math.Sqrt(disc);
            return t >= 0f && t <= maxDistance ? t : null;
        }
    }

    public struct RaycastHit
    {
        public Collider collider;
        public float distance;
    }

    // This stand-in has no trigger colliders, so the option changes nothing.
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public static class Physics
    {
        internal static readonly List<Collider> colliders = new List<Collider>();

        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            Vector3 dir = direction.normalized;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider c in colliders)
            {
                float? d = (layerMask & (1 << c.gameObject.layer)) != 0 ? c.Sweep(origin, radius, dir, maxDistance) : null;
                if (d != null)
                {
                    hits.Add(new RaycastHit { collider = c, distance = d.Value });
                }
            }
            return hits.ToArray();
        }
    }

    public static class LayerMask
    {
        // The layer names of this stand-in, by index.
        private static readonly string[] Names = { "Default", "static_solid", "Default_small", "piece", "terrain", "vehicle" };

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int i = Array.IndexOf(Names, n);
                if (i >= 0)
                {
                    mask |= 1 << i;
                }
            }
            return mask;
        }
    }

    public class Sprite : Object
    {
    }

    public static class Time
    {
        public static float time;
        public static int frameCount;
        public static float deltaTime = 0.02f;
    }

    public enum KeyCode
    {
        None, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> down = new HashSet<KeyCode>();
        public static Vector3 mousePosition;

        // The key goes down in the next frame played, and only in that one.
        public static void PressKey(KeyCode key) => down.Add(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        internal static void EndFrame() => down.Clear();
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public class GUIContent
    {
        public string text;

        public GUIContent(string text)
        {
            this.text = text;
        }
    }

    public class GUIStyle
    {
        public int fontSize = 13;

        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
        }

        // No renderer: the size is estimated from the text length and font size.
        public Vector2 CalcSize(GUIContent content) => new Vector2(content.text.Length * fontSize * 0.55f, fontSize * 1.3f);
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();
        public static Color color = new Color(1f, 1f, 1f, 1f);

        // The texts drawn in this frame, in order, for the host to show.
        public static readonly List<string> labels = new List<string>();

        public static void Label(Rect position, string text, GUIStyle style) => labels.Add(text);
    }

    public static class PlayerLoop
    {
        internal const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        private static readonly string[] Phases = { "FixedUpdate", "Update", "OnGUI" };
        internal static readonly List<KeyValuePair<Component, MethodInfo[]>> behaviours = new List<KeyValuePair<Component, MethodInfo[]>>();

        internal static void Add(Component b)
        {
            behaviours.Add(new KeyValuePair<Component, MethodInfo[]>(b, Phases.Select(p => b.GetType().GetMethod(p, Any)).ToArray()));
        }

        // Plays one frame of Time.deltaTime on the live behaviours: one physics step, then Update, then OnGUI.
        public static void Step()
        {
            Time.time += Time.deltaTime;
            Time.frameCount++;
            for (int phase = 0; phase < Phases.Length; phase++)
            {
                if (phase == 2)
                {
                    GUI.labels.Clear();
                }
                foreach (KeyValuePair<Component, MethodInfo[]> b in behaviours.ToArray())
                {
                    b.Value[phase]?.Invoke(b.Key, null);
                }
            }
            Input.EndFrame();
        }
    }
}
