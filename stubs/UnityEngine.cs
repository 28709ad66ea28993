/*
 * Stand-in for the Unity engine core (UnityEngine), which cannot run here. Objects, game objects,
 * components and transforms keep a real hierarchy; MonoBehaviours get Awake, OnEnable, Start,
 * Update, LateUpdate, OnDisable and OnDestroy from the frame loop in Frames, which also "renders"
 * every enabled camera by raising the render-pipeline events. Nothing is drawn.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>Base of every engine object; a destroyed object compares equal to null.</summary>
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => (a is null || a.destroyed) ? (b is null || b.destroyed) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && !this;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;
        /// <summary>
        /// Does nothing in this stub, unlike Unity, which keeps the target alive across scene
        /// loads; Frames.Clear destroys it like any other object.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        /// <summary>
        /// Destroys at once in this stub, so the object compares equal to null on the very next
        /// line; Unity defers the destruction to the end of the current frame.
        /// </summary>
        public static void Destroy(Object target) {
            if (!target) return;
            if (target is GameObject go) { go.Kill(); return; }
            if (target is Component c) { c.Kill(); c.gameObject.components.Remove(c); return; }
            target.destroyed = true;
        }
        public static T FindFirstObjectByType<T>() where T : Object => Frames.Live.SelectMany(g => g.components).OfType<T>().FirstOrDefault(c => c && ((c as Component)?.gameObject.activeInHierarchy ?? true));
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        bool active = true;
        public int layer { get; set; }
        public Transform transform { get; }
        public GameObject gameObject => this;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types) {
            this.name = name;
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.Bind(this); components.Add(transform); Frames.Live.Add(this);
            foreach (var t in types) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) {
            if (active == value) return;
            // The list is taken while the old state still holds, so SetActive(true) on an inactive
            // object finds no behaviours and calls no OnEnable, unlike Unity, which calls it on
            // activation.
            var before = Behaviours(); active = value;
            foreach (var b in before) b.Notify(value);
        }
        List<MonoBehaviour> Behaviours() => activeInHierarchy ? transform.Walk().SelectMany(t => t.gameObject.components).OfType<MonoBehaviour>().Where(b => b.enabled).ToList() : new();
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) {
            var c = (Component)Activator.CreateInstance(type, true);
            c.Bind(this); components.Add(c);
            // A behaviour added while its object is inactive gets no Awake here, not even when the
            // object is later activated; Unity calls Awake when the object first becomes active.
            if (c is MonoBehaviour b && activeInHierarchy) { b.Call("Awake"); if (b.enabled) b.Notify(true); }
            return c;
        }
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        internal void Kill() {
            foreach (var t in transform.Walk().Reverse().ToList()) {
                var go = t.gameObject; if (go.destroyed) continue;
                foreach (var c in go.components.ToList()) c.Kill();
                go.destroyed = true; Frames.Live.Remove(go);
            }
            transform.SetParent(null);
        }
    }

    public class Component : Object
    {
        GameObject owner;
        internal void Bind(GameObject go) { owner = go; name = go.name; }
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        internal virtual void Kill() { if (destroyed) return; if (this is MonoBehaviour b) { if (owner.activeInHierarchy && b.enabled) b.Notify(false); b.Call("OnDestroy"); } destroyed = true; }
    }

    public class Behaviour : Component
    {
        bool on = true;
        public bool enabled { get => on; set { if (on == value) return; on = value; if (this is MonoBehaviour b && gameObject.activeInHierarchy) b.Notify(value); } }
        public bool isActiveAndEnabled => on && gameObject && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal void Notify(bool on) => Call(on ? "OnEnable" : "OnDisable");
        internal void Call(string method) {
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType) {
                var m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrderAttribute : Attribute { public DefaultExecutionOrderAttribute(int order) => this.order = order; public int order { get; } }

    /// <summary>Stand-in for Unity's player loop: the example and the tests drive frames through it.</summary>
    public static class Frames
    {
        internal static readonly List<GameObject> Live = new();
        /// <summary>Runs one frame of dt seconds: Start, Update, LateUpdate, then each enabled camera by depth.</summary>
        public static void Step(float dt = 1f / 60f) {
            Time.frameCount++; Time.deltaTime = Time.unscaledDeltaTime = dt; Time.time += dt; Time.unscaledTime += dt;
            var all = Behaviours();
            // Start runs in list order here and ignores DefaultExecutionOrder, which Unity applies
            // to Start as well as to Update.
            foreach (var b in all) if (!b.started && b.isActiveAndEnabled) { b.started = true; b.Call("Start"); }
            foreach (var b in Order(all)) if (b.isActiveAndEnabled) b.Call("Update");
            foreach (var b in Order(all)) if (b.isActiveAndEnabled) b.Call("LateUpdate");
            foreach (var camera in Behaviours<Camera>().Where(c => c.isActiveAndEnabled).OrderBy(c => c.depth).ToList()) {
                RenderPipelineManager.Begin(camera); RenderPipelineManager.End(camera);
            }
        }
        static IEnumerable<MonoBehaviour> Order(List<MonoBehaviour> all) => all.OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrderAttribute>()?.order ?? 0);
        static List<MonoBehaviour> Behaviours() => Behaviours<MonoBehaviour>();
        internal static List<T> Behaviours<T>() => Live.ToList().SelectMany(g => g.components.ToList()).OfType<T>().ToList();
        /// <summary>Destroys every object, as a scene unload does, and resets time and input.</summary>
        public static void Clear() { foreach (var go in Live.ToList()) Object.Destroy(go); Live.Clear(); Time.frameCount = 0; Time.time = Time.unscaledTime = 0; InputSystem.Keyboard.current = new(); InputSystem.Mouse.current = new(); }
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    /// <summary>
    /// Settable here, with a fixed default of true; in Unity it is read-only and follows the focus
    /// of the player window.
    /// </summary>
    public static class Application { public static bool isFocused { get; set; } = true; }
    /// <summary>
    /// Settable here and fixed at 1920 by 1080 by default; in Unity these are read-only and report
    /// the real window size.
    /// </summary>
    public static class Screen { public static int width { get; set; } = 1920; public static int height { get; set; } = 1080; }

    public class Transform : Component
    {
        Transform above;
        internal readonly List<Transform> children = new();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent { get => above; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public void SetParent(Transform p, bool worldPositionStays = true) {
            Vector3 pos = position; Quaternion rot = rotation;
            above?.children.Remove(this); above = p; p?.children.Add(this);
            // Only position and rotation are kept; Unity also tries to keep the world scale, which
            // this stub leaves to follow the new parent's scale.
            if (worldPositionStays) { position = pos; rotation = rot; }
        }
        public void SetAsFirstSibling() { if (above == null) return; above.children.Remove(this); above.children.Insert(0, this); }
        public Vector3 position { get => above ? above.TransformPoint(localPosition) : localPosition; set => localPosition = above ? above.InverseTransformPoint(value) : value; }
        public Quaternion rotation { get => above ? above.rotation * localRotation : localRotation; set => localRotation = above ? Quaternion.Inverse(above.rotation) * value : value; }
        public Vector3 lossyScale => above ? Vector3.Scale(above.lossyScale, localScale) : localScale;
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p) { var s = lossyScale; var l = Quaternion.Inverse(rotation) * (p - position); return new Vector3(l.x / s.x, l.y / s.y, l.z / s.z); }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }
        /// <summary>
        /// Matches only a direct child's name; Unity also accepts a slash-separated path that
        /// reaches deeper children.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
        internal IEnumerable<Transform> Walk() { yield return this; foreach (var c in children.ToList()) foreach (var d in c.Walk()) yield return d; }
        /// <summary>
        /// Also returns components on inactive objects, while Unity's parameterless overload skips
        /// them.
        /// </summary>
        public new T GetComponentInParent<T>() { for (var t = this; t != null; t = t.above) { var c = t.gameObject.GetComponent<T>(); if (c != null && (c as Object)) return c; } return default; }
        public new T[] GetComponentsInChildren<T>(bool includeInactive = false) => Walk().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.components).OfType<T>().ToArray();
    }

    public class Collider : Component
    {
        public bool isTrigger { get; set; }
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Every collider but BoxCollider reports a zero-size box at its position here.
        /// </summary>
        public virtual Bounds bounds => new(transform.position, Vector3.zero);
    }

    /// <summary>An oriented box; the only collider Physics casts against.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        internal Vector3 Half => Vector3.Scale(size, transform.lossyScale) * .5f;
        internal Vector3 World => transform.TransformPoint(center);
        public override Bounds bounds {
            get {
                var b = new Bounds(World, Vector3.zero); var h = Half; var r = transform.rotation;
                for (int i = 0; i < 8; i++) b.Encapsulate(World + r * new Vector3((i & 1) == 0 ? -h.x : h.x, (i & 2) == 0 ? -h.y : h.y, (i & 4) == 0 ? -h.z : h.z));
                return b;
            }
        }
    }

    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public float distance; public Vector3 point, normal; public Collider collider;
    }

    /// <summary>Ray and sphere casts against the enabled BoxColliders; a cast that starts inside a box ignores it, as Unity's do.</summary>
    public static class Physics
    {
        /// <summary>
        /// A mask of -1, the default in this stub, also hits layer 2; Unity's default mask leaves
        /// out the Ignore Raycast layer.
        /// </summary>
        static IEnumerable<BoxCollider> Boxes(int mask, QueryTriggerInteraction q)
            => Frames.Behaviours<BoxCollider>().Where(b => b && b.enabled && b.gameObject.activeInHierarchy && (mask & (1 << b.gameObject.layer)) != 0 && !(b.isTrigger && q == QueryTriggerInteraction.Ignore));
        static bool Cast(BoxCollider box, Vector3 origin, Vector3 dir, float radius, float max, out RaycastHit hit) {
            hit = default; var inv = Quaternion.Inverse(box.transform.rotation);
            Vector3 o = inv * (origin - box.World), d = inv * dir, h = box.Half + Vector3.one * radius;
            float near = float.NegativeInfinity, far = float.PositiveInfinity; int axis = 0;
            for (int i = 0; i < 3; i++) {
                if (Mathf.Abs(d[i]) < 1e-8f) { if (Mathf.Abs(o[i]) > h[i]) return false; continue; }
                float a = (-h[i] - o[i]) / d[i], b = (h[i] - o[i]) / d[i];
                if (a > b) (a, b) = (b, a);
                if (a > near) { near = a; axis = i; }
                far = Mathf.Min(far, b);
            }
            if (near > far || near < 0f || near > max) return false;
            var n = Vector3.zero; n[axis] = d[axis] > 0 ? -1f : 1f;
            hit.normal = box.transform.rotation * n; hit.distance = near; hit.collider = box;
            hit.point = origin + dir * near - hit.normal * radius; return true;
        }
        static RaycastHit[] All(Vector3 origin, float radius, Vector3 dir, float max, int mask, QueryTriggerInteraction q) {
            dir = dir.normalized; var hits = new List<RaycastHit>();
            foreach (var box in Boxes(mask, q)) if (Cast(box, origin, dir, radius, max, out var h)) hits.Add(h);
            return hits.OrderBy(h => h.distance).ToArray();
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => SphereCast(origin, 0f, direction, out hit, maxDistance, layerMask, q);
        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, q);
        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) {
            var all = All(origin, radius, direction, maxDistance, layerMask, q); hit = all.FirstOrDefault(); return all.Length > 0;
        }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => SphereCastNonAlloc(origin, 0f, direction, results, maxDistance, layerMask, q);
        /// <summary>
        /// Results come sorted nearest first and cut to the array's length; Unity returns them in
        /// no set order.
        /// </summary>
        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal) {
            var all = All(origin, radius, direction, maxDistance, layerMask, q); int n = Math.Min(all.Length, results.Length);
            Array.Copy(all, results, n); return n;
        }
        public static bool Linecast(Vector3 start, Vector3 end, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Raycast(start, end - start, out _, (end - start).magnitude, layerMask, q);
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = -1, QueryTriggerInteraction q = QueryTriggerInteraction.UseGlobal)
            => Boxes(layerMask, q).Any(b => {
                var l = Quaternion.Inverse(b.transform.rotation) * (position - b.World); var h = b.Half;
                var c = new Vector3(Mathf.Clamp(l.x, -h.x, h.x), Mathf.Clamp(l.y, -h.y, h.y), Mathf.Clamp(l.z, -h.z, h.z));
                return (l - c).sqrMagnitude <= radius * radius;
            });
    }

    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; }
        public float range { get; set; } = 10f;
        public float intensity { get; set; } = 1f;
        public Color color { get; set; } = Color.white;
        public LightShadows shadows { get; set; }
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    /// <summary>Drives nothing; it records the last trigger so the game's own results screen can tell it was cued.</summary>
    public class Animator : Behaviour
    {
        public string lastTrigger;
        [MethodImpl(MethodImplOptions.NoInlining)] public void SetTrigger(string name) { lastTrigger = name; }
    }

    public sealed class Camera : Behaviour
    {
        Matrix4x4? projection;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public Rect rect { get; set; } = new(0, 0, 1, 1);
        public RenderTexture targetTexture { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public float aspect => targetTexture ? (float)targetTexture.width / targetTexture.height : Screen.width * rect.width / (Screen.height * rect.height);
        public Matrix4x4 projectionMatrix { get => projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); set => projection = value; }
        /// <summary>
        /// Uses only the field of view and aspect, ignoring any matrix given to projectionMatrix,
        /// unlike Unity, which maps through the camera's projection.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 p) {
            var l = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            float h = Mathf.Tan(fieldOfView * Mathf.Deg2Rad * .5f) * l.z;
            return l.z == 0 ? new Vector3(.5f, .5f, 0) : new Vector3(.5f + l.x / (2f * h * aspect), .5f + l.y / (2f * h), l.z);
        }
        /// <summary>
        /// Leaves targetTexture, useOcclusionCulling and any set projectionMatrix as they were;
        /// Unity copies all camera settings.
        /// </summary>
        public void CopyFrom(Camera other) { fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane; cullingMask = other.cullingMask; depth = other.depth; rect = other.rect; transform.SetPositionAndRotation(other.transform.position, other.transform.rotation); }
    }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderTextureFormat { ARGB32, Default }
    public enum TextureFormat { RGBA32 = 4 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }
    public sealed class Texture2D : Texture
    {
        byte[] data;
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false) { this.width = width; this.height = height; data = new byte[width * height * 4]; }
        public void LoadRawTextureData(byte[] raw) => data = (byte[])raw.Clone();
        /// <summary>
        /// Empty here; Unity uploads the pixel data to the GPU.
        /// </summary>
        public void Apply() { }
        /// <summary>
        /// Coordinates outside the texture throw here; Unity clamps or repeats them according to
        /// the wrap mode.
        /// </summary>
        public Color32 GetPixel32(int x, int y) { int i = (y * width + x) * 4; return new Color32(data[i], data[i + 1], data[i + 2], data[i + 3]); }
    }
    public sealed class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format = RenderTextureFormat.Default) { this.width = width; this.height = height; }
        public static RenderTexture active { get; set; }
        public void Release() { }
        /// <summary>
        /// Makes a fresh texture on each call, with no pool, and ReleaseTemporary destroys it;
        /// Unity reuses pooled textures.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height) => new(width, height, 0);
        public static void ReleaseTemporary(RenderTexture texture) => Destroy(texture);
    }
    /// <summary>Blit copies nothing; it only makes the destination the active target, as Unity leaves it.</summary>
    public static class Graphics { public static void Blit(Texture source, RenderTexture dest) => RenderTexture.active = dest; }

    public sealed class Canvas : Behaviour { public RenderMode renderMode { get; set; } public int sortingOrder { get; set; } }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public sealed class CanvasGroup : Behaviour { public float alpha { get; set; } = 1f; public bool blocksRaycasts { get; set; } = true; }
    public sealed class CanvasRenderer : Component { float a = 1f; public void SetAlpha(float alpha) => a = alpha; public float GetAlpha() => a; }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new(.5f, .5f);
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        public Vector2 pivot { get; set; } = new(.5f, .5f);
        public Vector2 anchoredPosition { get => (offsetMin + offsetMax) * .5f; set { var s = sizeDelta; offsetMin = value - Vector2.Scale(s, pivot); offsetMax = offsetMin + s; } }
        public Vector2 sizeDelta { get => offsetMax - offsetMin; set { var c = offsetMin + Vector2.Scale(sizeDelta, pivot); offsetMin = c - Vector2.Scale(value, pivot); offsetMax = offsetMin + value; } }
        /// <summary>Size on a 1920 by 1080 canvas, from the parent's rect, the anchors and the offsets.</summary>
        public Rect rect { get {
            var p = parent is RectTransform r ? r.rect.size : new Vector2(Screen.width, Screen.height);
            var size = Vector2.Scale(anchorMax - anchorMin, p) + sizeDelta; return new Rect(-Vector2.Scale(size, pivot), size);
        } }
    }
}
