/*
 * Stand-ins for Unity modules that cannot run here: UnityEngine.Rendering (the render-pipeline
 * camera events, raised by Frames for each camera it "renders"), its HDRP additional data,
 * UnityEngine.EventSystems, UnityEngine.UI graphics (mesh building runs, nothing is drawn) and
 * UnityEngine.InputSystem (keys and mouse scroll that the example and the tests press).
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;
        internal static void Begin(Camera camera) => beginCameraRendering?.Invoke(default, camera);
        internal static void End(Camera camera) => endCameraRendering?.Invoke(default, camera);
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum LightUnit { Lumen, Candela, Lux, Nits, Ev100 }
    public sealed class HDAdditionalCameraData : MonoBehaviour
    {
        public bool clearDepth = true;
        /// <summary>
        /// Only clearDepth is copied here, while HDRP's HDAdditionalCameraData.CopyTo copies all of
        /// the camera data's settings onto the target.
        /// </summary>
        public void CopyTo(HDAdditionalCameraData data) => data.clearDepth = clearDepth;
    }
    public sealed class HDAdditionalLightData : MonoBehaviour
    {
        public float shapeRadius { get; set; }
        public bool affectSpecular { get; set; } = true;
        public float intensity { get; private set; }
        public LightUnit unit { get; private set; }
        public void SetIntensity(float value, LightUnit lightUnit) { intensity = value; unit = lightUnit; }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
    }
}

namespace UnityEngine.UI
{
    /// <summary>Collects the vertices and triangles a graphic's OnPopulateMesh builds.</summary>
    public sealed class VertexHelper
    {
        readonly List<Vector3> positions = new(); readonly List<int> indices = new();
        public int currentVertCount => positions.Count;
        public int currentIndexCount => indices.Count;
        public void Clear() { positions.Clear(); indices.Clear(); }
        /// <summary>
        /// The colour and uv are dropped and only the position is kept, whereas Unity's
        /// VertexHelper stores all three for each vertex.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector2 uv) => positions.Add(position);
        public void AddTriangle(int a, int b, int c) { indices.Add(a); indices.Add(b); indices.Add(c); }
    }

    public abstract class Graphic : EventSystems.UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public CanvasRenderer canvasRenderer => GetComponent<CanvasRenderer>() ?? gameObject.AddComponent<CanvasRenderer>();
        /// <summary>The stand-in rebuilds the mesh at once, so OnPopulateMesh runs as Unity's canvas update would.</summary>
        public void SetVerticesDirty() { Mesh.Clear(); OnPopulateMesh(Mesh); }
        public VertexHelper Mesh { get; } = new();
        protected virtual void OnPopulateMesh(VertexHelper vh) { vh.Clear(); }
    }
    public abstract class MaskableGraphic : Graphic { }
    public class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new(0, 0, 1, 1);
    }
    public class Image : MaskableGraphic { }
    public sealed class CanvasScaler : EventSystems.UIBehaviour
    {
        public Vector2 referenceResolution { get; set; } = new(800, 600);
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None, Space, Enter, Tab, Backquote, Quote, Semicolon, Comma, Period, Slash, Backslash, LeftBracket, RightBracket, Minus, Equals,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Digit1, Digit2, Digit3, Digit4, Digit5, Digit6, Digit7, Digit8, Digit9, Digit0,
        LeftShift, RightShift, LeftAlt, RightAlt, LeftCtrl, RightCtrl, LeftMeta, RightMeta, ContextMenu,
        Escape, LeftArrow, RightArrow, UpArrow, DownArrow, Backspace, PageDown, PageUp, Home, End, Insert, Delete, CapsLock, NumLock, PrintScreen, ScrollLock, Pause,
        NumpadEnter, NumpadDivide, NumpadMultiply, NumpadPlus, NumpadMinus, NumpadPeriod, NumpadEquals,
        Numpad0, Numpad1, Numpad2, Numpad3, Numpad4, Numpad5, Numpad6, Numpad7, Numpad8, Numpad9,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    }

    /// <summary>A key pressed with Press counts as pressed during the next frame that runs.</summary>
    public sealed class KeyControl
    {
        int frame = -1;
        public void Press() => frame = Time.frameCount + 1;
        public bool wasPressedThisFrame => frame == Time.frameCount;
    }
    public sealed class Keyboard
    {
        readonly Dictionary<Key, KeyControl> keys = new();
        /// <summary>
        /// The setter is public here so tests can swap in a keyboard; in the Input System,
        /// Keyboard.current has a private setter and follows the device made current.
        /// </summary>
        public static Keyboard current { get; set; } = new();
        public KeyControl this[Key key] {
            get {
                if (key == Key.None || !Enum.IsDefined(key)) throw new ArgumentOutOfRangeException(nameof(key));
                return keys.TryGetValue(key, out var k) ? k : keys[key] = new KeyControl();
            }
        }
    }
    /// <summary>Scroll set with Set is read during the next frame that runs, then reads zero.</summary>
    public sealed class Vector2Control
    {
        Vector2 value; int frame = -1;
        public void Set(Vector2 v) { value = v; frame = Time.frameCount + 1; }
        public Vector2 ReadValue() => frame == Time.frameCount ? value : Vector2.zero;
    }
    public sealed class Mouse
    {
        public static Mouse current { get; set; } = new();
        public Vector2Control scroll { get; } = new();
    }
    public sealed class InputAction
    {
        /// <summary>
        /// performed is always true in this stub, whereas the Input System's context reports it
        /// only while the action's phase is Performed.
        /// </summary>
        public struct CallbackContext { public bool performed => true; }
    }
}
