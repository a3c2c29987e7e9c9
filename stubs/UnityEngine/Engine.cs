// Plain stand-in for Unity (objects, components, transform, time, input, audio, rendering data), not Unity:
// written for this project so the game scripts build and run on .NET. Nothing is drawn or heard.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine {
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public class TextAreaAttribute : Attribute { public TextAreaAttribute(int minLines, int maxLines) { } }

    public class Object {
        [NonSerialized] internal bool destroyed;
        private string objectName;
        public virtual string name { get => objectName; set => objectName = value; }

        public static bool operator ==(Object a, Object b) {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this);

        public static void Destroy(Object obj) => GameLoop.ScheduleDestroy(obj, -1);
        public static void Destroy(Object obj, float t) => GameLoop.ScheduleDestroy(obj, Time.timeAsDouble + t);
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation) => GameLoop.Clone(original, position, rotation);

        public static T FindObjectOfType<T>() where T : Object =>
            GameLoop.Objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).FirstOrDefault();
    }

    public enum PrimitiveType { Cube }

    public sealed class GameObject : Object {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        private string objectTag = "Untagged";
        public Transform transform { get; }
        public int layer;

        public GameObject(string name) {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            GameLoop.Register(this);
        }

        /// <summary>
        /// Any string is accepted as a tag here, unlike Unity, which throws when a tag not defined
        /// in the project is assigned.
        /// </summary>
        public string tag { get => objectTag; set => objectTag = value; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) {
            if (active == value) return;
            active = value;
            GameLoop.version++;
            GameLoop.Echo((value ? "+" : "-") + name);
            if (activeInHierarchy) GameLoop.AwakeTree(this);
        }

        internal void SetActiveSilently(bool value) { active = value; GameLoop.version++; }

        public T AddComponent<T>() where T : Component, new() {
            var c = new T();
            Attach(c);
            if (activeInHierarchy) GameLoop.AwakeTree(this);
            return c;
        }

        internal void Attach(Component c) {
            c.gameObject = this;
            components.Add(c);
            GameLoop.version++;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => Hierarchy().SelectMany(o => o.components.OfType<T>()).ToArray();
        public bool CompareTag(string t) => objectTag == t;

        internal IEnumerable<GameObject> Hierarchy() {
            yield return this;
            foreach (var child in transform.children.ToList())
                foreach (var o in child.gameObject.Hierarchy()) yield return o;
        }

        /// <summary>
        /// Matches the whole name only, unlike Unity, where a name with slashes is read as a path
        /// through the hierarchy.
        /// </summary>
        public static GameObject Find(string name) => GameLoop.Objects.FirstOrDefault(o => o.activeInHierarchy && o.name == name);
        /// <summary>
        /// An unknown tag gives an empty array here, while Unity throws for a tag that is not
        /// defined.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) => GameLoop.Objects.Where(o => o.activeInHierarchy && o.tag == tag).ToArray();

        /// <summary>
        /// The cube gets only a collider and a renderer with a fresh material and no mesh, unlike
        /// Unity's, which also carries a mesh filter and the default material.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type) {
            var go = new GameObject(type.ToString());
            go.AddComponent<BoxCollider>();
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            return go;
        }
    }

    public class Component : Object {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();
        public bool CompareTag(string t) => gameObject.CompareTag(t);
    }

    public class Behaviour : Component {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour {
        [NonSerialized] internal bool awoken, started;
        public Coroutine StartCoroutine(IEnumerator routine) => GameLoop.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void Invoke(string methodName, float time) => GameLoop.ScheduleInvoke(this, methodName, time);
    }

    public class Transform : Component, IEnumerable {
        internal readonly List<Transform> children = new List<Transform>();
        private Vector3 localPos, localScl = Vector3.one, worldPos, worldScl;
        private Quaternion localRot = Quaternion.identity, worldRot;
        private bool cached;
        public Transform parent { get; private set; }

        public Vector3 localPosition { get => localPos; set { localPos = value; Changed(); } }
        public Quaternion localRotation { get => localRot; set { localRot = value; Changed(); } }
        public Vector3 localScale { get => localScl; set { localScl = value; Changed(); } }

        // World values are kept until this transform or one above it changes.
        private void Changed() {
            if (!cached) return;
            cached = false;
            foreach (var c in children) c.Changed();
        }
        private void Refresh() {
            if (cached) return;
            if (parent == null) {
                worldPos = localPos; worldRot = localRot; worldScl = localScl;
            } else {
                parent.Refresh();
                worldPos = parent.TransformPoint(localPos);
                worldRot = parent.worldRot * localRot;
                worldScl = Vector3.Scale(parent.worldScl, localScl);
            }
            cached = true;
        }

        /// <summary>
        /// Position and rotation are carried over but localScale is left unchanged, so world scale
        /// follows the new parent, unlike Unity, which keeps world scale too.
        /// </summary>
        public void SetParent(Transform newParent) {
            Vector3 p = position;
            Quaternion r = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
            GameLoop.version++;
            cached = true;
            Changed();
            position = p;
            rotation = r;
        }

        internal void SetParentLocal(Transform newParent) {
            parent = newParent;
            newParent.children.Add(this);
            GameLoop.version++;
            cached = true;
            Changed();
        }

        public Vector3 position {
            get { Refresh(); return worldPos; }
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }
        public Quaternion rotation {
            get { Refresh(); return worldRot; }
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }
        internal Vector3 lossyScale { get { Refresh(); return worldScl; } }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }

        internal Vector3 TransformPoint(Vector3 p) {
            Refresh();
            return worldPos + worldRot * Vector3.Scale(worldScl, p);
        }
        internal Vector3 InverseTransformPoint(Vector3 p) {
            Refresh();
            Vector3 d = Quaternion.Inverse(worldRot) * (p - worldPos);
            return new Vector3(d.x / worldScl.x, d.y / worldScl.y, d.z / worldScl.z);
        }

        public void Rotate(float x, float y, float z) => localRotation = localRotation * Quaternion.Euler(x, y, z);
        public void LookAt(Vector3 target) {
            if (target - position != Vector3.zero) rotation = Quaternion.LookRotation(target - position);
        }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction { internal bool done; }
    public sealed class WaitForSeconds : YieldInstruction {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }
    public sealed class WaitForSecondsRealtime : YieldInstruction {
        internal readonly float seconds;
        public WaitForSecondsRealtime(float seconds) { this.seconds = seconds; }
    }

    public static class Time {
        internal static double timeAsDouble, unscaledTimeAsDouble;
        internal static bool inFixedStep;
        private static float frameDelta;
        public static float timeScale = 1f;
        public static float fixedDeltaTime = 0.02f;
        public static float unscaledDeltaTime { get; internal set; }
        public static float deltaTime { get => inFixedStep ? fixedDeltaTime : frameDelta; internal set => frameDelta = value; }
        public static float time => (float)timeAsDouble;
    }

    public enum KeyCode { Return = 13, Space = 32, P = 112, JoystickButton0 = 330, JoystickButton7 = 337 }
    public enum TouchPhase { Began, Moved }
    public struct Touch {
        public Vector2 position;
        public Vector2 deltaPosition;
        public TouchPhase phase;
    }

    /// <summary>Input as the console or a test sets it: keys and clicks last one frame, axes until set again.</summary>
    public static class Input {
        private static readonly HashSet<KeyCode> keysDown = new HashSet<KeyCode>();
        private static readonly Dictionary<string, float> axes = new Dictionary<string, float>();
        private static readonly List<Touch> touches = new List<Touch>();
        private static bool mouseDown;

        /// <summary>
        /// Gives the last value set, with no smoothing, and 0 for an unknown name, unlike Unity,
        /// which eases keyboard axes and throws for an axis that is not set up.
        /// </summary>
        public static float GetAxis(string axisName) => axes.TryGetValue(axisName, out float v) ? v : 0f;
        public static bool GetKeyDown(KeyCode key) => keysDown.Contains(key);
        /// <summary>
        /// Only button 0 can be pressed here; Unity reports buttons 1 and 2 as well.
        /// </summary>
        public static bool GetMouseButtonDown(int button) => button == 0 && mouseDown;
        public static int touchCount => touches.Count;
        public static Touch GetTouch(int index) => touches[index];

        public static void SetAxis(string axisName, float value) => axes[axisName] = value;
        public static void PressKey(KeyCode key) => keysDown.Add(key);
        public static void PressMouse() => mouseDown = true;
        public static void SetTouches(params Touch[] current) { touches.Clear(); touches.AddRange(current); }

        internal static void EndFrame() { keysDown.Clear(); mouseDown = false; touches.Clear(); }
        internal static void Reset() { EndFrame(); axes.Clear(); }
    }

    public static class Debug {
        public static void Log(object message) => GameLoop.Echo(message?.ToString());
    }

    public static class Screen {
        private static bool full;
        public static bool fullScreen {
            get => full;
            set { if (full != value) GameLoop.Echo(value ? "Window mode: fullscreen" : "Window mode: windowed"); full = value; }
        }
    }

    public static class Application {
        public static string dataPath = System.IO.Path.Combine(AppContext.BaseDirectory, "Data");
    }

    public static class JsonUtility {
        private static readonly System.Text.Json.JsonSerializerOptions Plain = new System.Text.Json.JsonSerializerOptions { IncludeFields = true };
        private static readonly System.Text.Json.JsonSerializerOptions Pretty = new System.Text.Json.JsonSerializerOptions { IncludeFields = true, WriteIndented = true };
        /// <summary>
        /// System.Text.Json with fields included writes public fields and public properties and
        /// skips private fields, unlike Unity's JsonUtility, which writes public and
        /// [SerializeField] fields and no properties.
        /// </summary>
        public static string ToJson(object obj, bool prettyPrint) => System.Text.Json.JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? Pretty : Plain);
        public static T FromJson<T>(string json) => System.Text.Json.JsonSerializer.Deserialize<T>(json, Plain);
    }

    public class Texture : Object { }
    public class Sprite : Object { }

    public class Shader : Object {
        /// <summary>
        /// Any name gives a new shader here, while Unity returns null for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object {
        public Color color = Color.white;
        public Texture mainTexture;
        public Vector2 mainTextureScale = new Vector2(1, 1);
        public Material(Shader shader) { name = shader?.name; }
        public Material(Material source) { name = source.name; color = source.color; mainTexture = source.mainTexture; mainTextureScale = source.mainTextureScale; }
    }

    public class Renderer : Component {
        public Material sharedMaterial;
        private bool ownMaterial;
        public Material material {
            get {
                if (!ownMaterial && sharedMaterial != null) sharedMaterial = new Material(sharedMaterial);
                ownMaterial = true;
                return sharedMaterial;
            }
            set { sharedMaterial = value; ownMaterial = true; }
        }
    }
    public class MeshRenderer : Renderer { }

    public static class RenderSettings {
        public static bool fog;
        public static Material skybox;
    }

    public enum LightShadows { None, Soft }
    public class Light : Behaviour {
        public Color color = Color.white;
        public float intensity = 1f;
        public LightShadows shadows;
    }

    public class Camera : Behaviour {
        public static Camera main => GameLoop.Objects.Where(o => o.activeInHierarchy && o.CompareTag("MainCamera"))
            .SelectMany(o => o.components.OfType<Camera>()).FirstOrDefault(c => c.enabled);
    }

    public class AudioClip : Object {
        public float length { get; private set; }
        /// <summary>
        /// Channels and stream are ignored and no samples are kept; only the name and the length in
        /// seconds survive.
        /// </summary>
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    /// <summary>Plays nothing: it keeps, by the clip's length in real time, whether it would still be playing.</summary>
    public class AudioSource : Behaviour {
        public AudioClip clip;
        public bool loop;
        public float volume = 1f;
        private double clipEnd, oneShotEnd;
        private bool playing;

        public bool isPlaying => (playing && (loop || Time.unscaledTimeAsDouble < clipEnd)) || Time.unscaledTimeAsDouble < oneShotEnd;

        public void Play() {
            if (clip == null) return;
            playing = true;
            clipEnd = Time.unscaledTimeAsDouble + clip.length;
            GameLoop.Echo($"Play {clip.name} volume {volume:0.00}" + (loop ? " loop" : ""));
        }
        public void Stop() { playing = false; oneShotEnd = 0; }
        public void PlayOneShot(AudioClip shot, float volumeScale) {
            if (shot == null) return;
            oneShotEnd = Math.Max(oneShotEnd, Time.unscaledTimeAsDouble + shot.length);
            GameLoop.Echo($"Play {shot.name} volume {volume * volumeScale:0.00}");
        }
    }
}

namespace UnityEngine.SceneManagement {
    public struct Scene {
        public string name;
    }

    public static class SceneManager {
        private static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        internal static string active = "", pending;

        /// <summary>Stand-in only: what the scene file holds is built by this code, registered by the start.</summary>
        public static void Register(string sceneName, Action build) => builders[sceneName] = build;
        public static Scene GetActiveScene() => new Scene { name = active };
        public static void LoadScene(string sceneName) => pending = sceneName;

        internal static void LoadNow(string sceneName) {
            pending = null;
            active = sceneName;
            GameLoop.Echo("Scene loaded: " + sceneName);
            builders[sceneName]();
        }
    }
}
