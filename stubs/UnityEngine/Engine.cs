// Stand-in for Unity's engine: only the members that UpdateWorker.cs calls, and Player, the frame loop
// that Unity's player runs (Awake, Start, Update, OnGUI, coroutines, delayed Destroy, input lines).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Object
    {
        internal bool m_destroyed;

        public virtual string name { get; set; }

        internal virtual bool destroyed => m_destroyed;

        public static implicit operator bool(Object obj) => !IsNull(obj);
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => this == other as Object;
        public override int GetHashCode() => base.GetHashCode();

        static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.destroyed;

        /// <summary>
        /// A GameObject is copied with its children, and any other Object is returned as it is,
        /// where Unity's Instantiate makes a copy of it too.
        /// </summary>
        public static Object Instantiate(Object original) => original is GameObject go ? go.Clone(null) : original;

        public static void Destroy(Object obj, float t = 0) => Player.Destroy(obj, t);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        readonly bool m_inScene;

        public GameObject(string name) : this(name, true)
        {
        }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            m_inScene = inScene;
            // Every GameObject gets a RectTransform here, while Unity gives a new GameObject a
            // plain Transform.
            transform = AddComponent<RectTransform>();
            if (inScene)
            {
                Player.s_objects.Add(this);
            }
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            Component component = (Component)Activator.CreateInstance(componentType, true);
            component.gameObject = this;
            m_components.Add(component);
            if (m_inScene && component is MonoBehaviour behaviour)
            {
                Player.Add(behaviour);
            }
            return component;
        }

        internal GameObject Clone(Transform parent)
        {
            GameObject copy = new GameObject(parent == null ? name + "(Clone)" : name) { layer = layer, activeSelf = activeSelf };
            copy.transform.SetParent(parent, false);
            foreach (Component component in m_components)
            {
                if (!(component is Transform))
                {
                    // Only the component's type is copied, as a fresh instance, whereas Unity's
                    // Instantiate also copies the component's serialized field values.
                    copy.AddComponent(component.GetType());
                }
            }
            foreach (Transform child in transform.m_children)
            {
                child.gameObject.Clone(copy.transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal override bool destroyed => m_destroyed || gameObject.m_destroyed;

        public T GetComponent<T>() => (T)(object)gameObject.m_components.Find(component => component is T);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>();
            if (includeInactive || gameObject.activeInHierarchy)
            {
                foreach (Component component in gameObject.m_components)
                {
                    if (component is T t)
                    {
                        found.Add(t);
                    }
                }
                foreach (Transform child in transform.m_children)
                {
                    found.AddRange(child.GetComponentsInChildren<T>(includeInactive));
                }
            }
            return found.ToArray();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 eulerAngles { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored, since this stub keeps no positions.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.m_children.Remove(this);
            parent = newParent;
            newParent?.m_children.Add(this);
        }

        public Transform Find(string path)
        {
            Transform found = this;
            foreach (string part in path.Split('/'))
            {
                found = found.m_children.Find(child => child.name == part && child);
                if (found == null)
                {
                    return null;
                }
            }
            return found;
        }

        public void Rotate(float xAngle, float yAngle, float zAngle)
        {
            // Angles are only added up, with z alone taken modulo 360, whereas Unity composes the
            // rotation as a quaternion.
            eulerAngles = new Vector3(eulerAngles.x + xAngle, eulerAngles.y + yAngle, (eulerAngles.z + zAngle) % 360);
        }
    }

    public class RectTransform : Transform
    {
    }

    public class MonoBehaviour : Component
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Player.StartCoroutine(this, routine);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_until;

        public WaitForSeconds(float seconds)
        {
            m_until = Time.time + seconds;
        }
    }

    /// <summary>The player's frame loop: what Unity's player does each frame, and the input lines that stand in for the screen.</summary>
    public static class Player
    {
        internal static readonly List<GameObject> s_objects = new List<GameObject>();
        internal static readonly HashSet<KeyCode> s_keys = new HashSet<KeyCode>();
        internal static readonly List<string> s_guiLabels = new List<string>();
        internal static int s_touchCount;
        internal static string s_guiClick;
        internal static bool s_quit;
        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly HashSet<MonoBehaviour> s_started = new HashSet<MonoBehaviour>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<KeyValuePair<float, Object>> s_destroys = new List<KeyValuePair<float, Object>>();
        static readonly ConcurrentQueue<string> s_input = new ConcurrentQueue<string>();

        /// <summary>The labels of the GUILayout buttons that the last frame drew.</summary>
        public static string GuiLabels { get; private set; } = "";

        /// <summary>Runs frames until Application.Quit, reading input lines from standard input.</summary>
        public static void Run()
        {
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    s_input.Enqueue(line);
                }
            }) { IsBackground = true }.Start();
            while (!s_quit)
            {
                Step();
                Thread.Sleep(16);
            }
        }

        /// <summary>Runs one frame.</summary>
        public static void Step()
        {
            while (s_input.TryDequeue(out string line))
            {
                Command(line);
            }
            Time.Tick();
            foreach (MonoBehaviour behaviour in s_behaviours.ToArray())
            {
                // Start is marked as done even when Call skips it for an inactive object, so it
                // never runs later, whereas Unity calls Start when the script is first active.
                if (s_started.Add(behaviour))
                {
                    Call(behaviour, "Start");
                }
                Call(behaviour, "Update");
            }
            // Only WWW and WaitForSeconds make a coroutine wait here, so any other yielded value,
            // a nested IEnumerator or Coroutine among them, resumes it next frame, where Unity
            // waits for the nested routine; coroutines of inactive objects also keep running,
            // while Unity stops them when the object is deactivated.
            foreach (Coroutine coroutine in s_coroutines.ToArray())
            {
                object current = coroutine.m_routine.Current;
                bool waiting = current is WWW www ? !www.isDone : current is WaitForSeconds wait && Time.time < wait.m_until;
                if (!waiting)
                {
                    Resume(coroutine);
                }
            }
            s_guiLabels.Clear();
            foreach (MonoBehaviour behaviour in s_behaviours.ToArray())
            {
                Call(behaviour, "OnGUI");
            }
            string labels = string.Join(" | ", s_guiLabels);
            if (labels != GuiLabels)
            {
                GuiLabels = labels;
                Console.WriteLine("[GUI] " + labels);
            }
            foreach (KeyValuePair<float, Object> destroy in s_destroys.ToArray())
            {
                if (destroy.Key <= Time.time)
                {
                    s_destroys.Remove(destroy);
                    DestroyNow(destroy.Value);
                }
            }
        }

        /// <summary>One input line: "click NAME", "key A D G" (a bare "key" lets go), "touch N" or "gui LABEL".</summary>
        public static void Command(string line)
        {
            string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            string argument = words.Length > 1 ? string.Join(" ", words, 1, words.Length - 1) : "";
            switch (words.Length > 0 ? words[0] : "")
            {
                case "click":
                    GameObject target = s_objects.Find(go => go.name == argument && go.activeInHierarchy && go.transform.GetComponent<Button>() != null);
                    target?.transform.GetComponent<Button>().onClick.Invoke();
                    break;
                case "key":
                    s_keys.Clear();
                    foreach (string key in words)
                    {
                        if (Enum.TryParse(key, out KeyCode code))
                        {
                            s_keys.Add(code);
                        }
                    }
                    break;
                case "touch":
                    int.TryParse(argument, out s_touchCount);
                    break;
                case "gui":
                    s_guiClick = argument;
                    break;
                case "":
                    break;
                default:
                    Console.WriteLine("input lines: click NAME | key A D G | key | touch N | gui LABEL");
                    break;
            }
        }

        /// <summary>The live GameObject of that name in the scene, or null.</summary>
        public static GameObject Find(string name) => s_objects.Find(go => go.name == name);

        /// <summary>Destroys every object and clears input, as a new start of the player would.</summary>
        public static void Reset()
        {
            foreach (GameObject go in s_objects.ToArray())
            {
                DestroyNow(go);
            }
            s_destroys.Clear();
            s_keys.Clear();
            s_touchCount = 0;
            s_guiClick = null;
            s_quit = false;
        }

        internal static void Add(MonoBehaviour behaviour)
        {
            s_behaviours.Add(behaviour);
            // Awake is skipped for good when the object is inactive at AddComponent, whereas Unity
            // defers it until the object is first activated.
            Call(behaviour, "Awake");
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { m_owner = owner, m_routine = routine };
            s_coroutines.Add(coroutine);
            Resume(coroutine);
            return coroutine;
        }

        internal static void Destroy(Object obj, float t)
        {
            s_destroys.Add(new KeyValuePair<float, Object>(Time.time + t, obj));
        }

        static void DestroyNow(Object obj)
        {
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children)
                {
                    DestroyNow(child.gameObject);
                }
                s_objects.Remove(go);
            }
            // No OnDisable or OnDestroy message is sent here, unlike Unity.
            obj.m_destroyed = true;
            s_behaviours.RemoveAll(behaviour => !behaviour);
            s_coroutines.RemoveAll(coroutine => !coroutine.m_owner);
        }

        static void Resume(Coroutine coroutine)
        {
            try
            {
                if (coroutine.m_routine.MoveNext())
                {
                    return;
                }
            }
            catch (Exception e)
            {
                Debug.LogError(e);
            }
            s_coroutines.Remove(coroutine);
        }

        static void Call(MonoBehaviour behaviour, string methodName)
        {
            MethodInfo method = behaviour.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (method == null || !behaviour || !behaviour.gameObject.activeInHierarchy)
            {
                return;
            }
            try
            {
                method.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }
    }

    public static class Time
    {
        static readonly Stopwatch s_clock = Stopwatch.StartNew();

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }

        internal static void Tick()
        {
            float now = (float)s_clock.Elapsed.TotalSeconds;
            deltaTime = now - time;
            time = now;
        }
    }

    public static class Application
    {
        /// <summary>
        /// dataPath, persistentDataPath, platform and internetReachability are settable fields
        /// here, whereas in Unity they are read-only properties.
        /// </summary>
        public static string dataPath = Path.Combine(AppContext.BaseDirectory, "base.apk");
        public static string persistentDataPath = Path.Combine(AppContext.BaseDirectory, "files");
        public static RuntimePlatform platform = RuntimePlatform.Android;
        public static NetworkReachability internetReachability = NetworkReachability.ReachableViaLocalAreaNetwork;
        public static bool isWebPlayer => false;

        /// <summary>The last address that OpenURL opened.</summary>
        public static string openedURL { get; private set; }

        public static void Quit() => Player.s_quit = true;

        public static void OpenURL(string url)
        {
            Debug.Log("[OpenURL] " + url);
            openedURL = url;
        }

        /// <summary>
        /// Only logs the scene name, and no scene is loaded.
        /// </summary>
        public static void LoadLevelAdditive(string name) => Debug.Log("[LoadLevelAdditive] " + name);
    }

    public enum RuntimePlatform
    {
        IPhonePlayer = 8,
        Android = 11,
    }

    public enum NetworkReachability
    {
        NotReachable,
        ReachableViaCarrierDataNetwork,
        ReachableViaLocalAreaNetwork,
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Returns the machine name and the OS architecture, where Unity gives a device identifier
        /// and the device's model name.
        /// </summary>
        public static string deviceUniqueIdentifier => Environment.MachineName;
        public static string deviceModel => RuntimeInformation.OSArchitecture.ToString();
        public static string operatingSystem => RuntimeInformation.OSDescription;
    }

    public static class Input
    {
        public static int touchCount => Player.s_touchCount;

        public static bool GetKey(KeyCode key) => Player.s_keys.Contains(key);
    }

    public enum KeyCode
    {
        A = 97,
        D = 100,
        G = 103,
    }

    public static class Screen
    {
        /// <summary>
        /// A fixed 960 by 640 screen, whatever the window.
        /// </summary>
        public static int width => 960;
        public static int height => 640;
        public static int sleepTimeout { get; set; }
    }

    public static class SleepTimeout
    {
        public const int NeverSleep = -1;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
    }

    public static class LayerMask
    {
        /// <summary>
        /// Only UI is known, and every other name, Default among them, gives -1, where Unity
        /// returns 0 for Default.
        /// </summary>
        public static int NameToLayer(string layerName) => layerName == "UI" ? 5 : -1;
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Matrix4x4
    {
        public Vector3 scale;

        public static Matrix4x4 Scale(Vector3 vector) => new Matrix4x4 { scale = vector };
    }

    public struct Color
    {
        public float r, g, b, a;

        public static Color black => new Color { a = 1 };
    }

    public enum CameraClearFlags
    {
        Color = 2,
        Depth = 3,
    }

    public class Camera : Component
    {
        public CameraClearFlags clearFlags { get; set; }
        public bool orthographic { get; set; }
        public Color backgroundColor { get; set; }
        public float nearClipPlane { get; set; }
        public float farClipPlane { get; set; }
        public float depth { get; set; }
        public float orthographicSize { get; set; }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace,
    }

    public class Canvas : Component
    {
        public RenderMode renderMode { get; set; }
        public Camera worldCamera { get; set; }
        public bool pixelPerfect { get; set; }
        public float planeDistance { get; set; }
    }

    public static class GUI
    {
        public static Matrix4x4 matrix { get; set; }
    }

    public sealed class GUILayoutOption
    {
    }

    /// <summary>Draws nothing: a Button records its label for Player.GuiLabels and returns true once after the input line "gui LABEL".</summary>
    public static class GUILayout
    {
        public static bool Button(string text, params GUILayoutOption[] options)
        {
            Player.s_guiLabels.Add(text);
            if (text != Player.s_guiClick)
            {
                return false;
            }
            Player.s_guiClick = null;
            return true;
        }

        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static void Space(float pixels) { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; set; }
    }

    public class Shader : Object
    {
    }

    public class Material : Object
    {
        readonly Dictionary<string, Texture> m_textures = new Dictionary<string, Texture>();

        public Material(Shader shader)
        {
            this.shader = shader;
        }

        public Shader shader { get; set; }

        public void SetTexture(string name, Texture value) => m_textures[name] = value;
    }

    public class TextAsset : Object
    {
        /// <summary>
        /// Always empty, where Unity gives the asset's contents.
        /// </summary>
        public string text => "";
        public byte[] bytes => new byte[0];
    }
}

namespace UnityEngine.EventSystems
{
    public class StandaloneInputModule : Component
    {
    }

    public class TouchInputModule : Component
    {
    }
}
