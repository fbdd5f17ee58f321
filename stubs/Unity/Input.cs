// Stand-in for UnityEngine's legacy Input, the Input System (Keyboard, InputActionAsset, InputAction) and
// pointer delivery: the host sets a key or the pointer for one frame; Pointer delivers a click, hover or
// leave to an object as Unity's EventSystem and OnMouse* messages would.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum KeyCode { None, Escape, Return, Space, Tab, Backspace, Mouse0, Mouse1, Mouse2, UpArrow, DownArrow, LeftArrow, RightArrow, E, F, R, Q }

    public static class Input
    {
        private static readonly HashSet<string> _keysDown = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<int> _mouseDown = new HashSet<int>();
        public static Vector3 mousePosition { get; set; } = new Vector3(Screen.width / 2f, Screen.height / 2f);
        public static bool anyKeyDown => _keysDown.Count > 0 || _mouseDown.Count > 0;

        /// <summary>Stand-in hook: a key pressed for the next frame.</summary>
        public static void PressKey(string key)
        {
            _keysDown.Add(key);
            InputSystem.InputAction.Press(key);
        }
        /// <summary>Stand-in hook: a mouse button pressed for the next frame.</summary>
        public static void PressMouse(int button) => _mouseDown.Add(button);
        internal static bool IsDown(string key) => _keysDown.Contains(key);
        internal static void EndFrame() { _keysDown.Clear(); _mouseDown.Clear(); }

        public static bool GetKeyDown(KeyCode key) => _keysDown.Contains(key.ToString());
        /// <summary>
        /// GetKey is true only on the frame a key is pressed in this stub, unlike Unity, where it
        /// stays true while the key is held.
        /// </summary>
        public static bool GetKey(KeyCode key) => GetKeyDown(key);
        /// <summary>
        /// Key and mouse releases are never reported here, because GetKeyUp and GetMouseButtonUp
        /// are always false, unlike Unity.
        /// </summary>
        public static bool GetKeyUp(KeyCode key) => false;
        public static bool GetMouseButtonDown(int button) => _mouseDown.Contains(button);
        public static bool GetMouseButton(int button) => _mouseDown.Contains(button);
        public static bool GetMouseButtonUp(int button) => false;
    }

    /// <summary>Stand-in for pointer raycasting and delivery (not a Unity API).</summary>
    public static class Pointer
    {
        public static GameObject Hovered { get; private set; }

        public static void Click(GameObject go)
        {
            if (go == null || !go.activeInHierarchy) return;
            Input.PressMouse(0);
            var data = new PointerEventData(EventSystem.current) { pointerCurrentRaycast = new RaycastResult { gameObject = go }, pointerPress = go, button = PointerEventData.InputButton.Left, clickCount = 1 };
            if (HasCollider(go))
                foreach (var mb in Scripts(go)) { Player.Send(mb, "OnMouseDown", null); }
            Deliver<IPointerDownHandler>(go, h => h.OnPointerDown(data));
            Deliver<IPointerUpHandler>(go, h => h.OnPointerUp(data));
            Deliver<IPointerClickHandler>(go, h => h.OnPointerClick(data));
            if (HasCollider(go))
                foreach (var mb in Scripts(go)) { Player.Send(mb, "OnMouseUp", null); Player.Send(mb, "OnMouseUpAsButton", null); }
        }

        public static void Hover(GameObject go)
        {
            if (Hovered != null && Hovered != go) Leave(Hovered);
            if (go == null || !go.activeInHierarchy) return;
            Hovered = go;
            var data = new PointerEventData(EventSystem.current) { pointerEnter = go, pointerCurrentRaycast = new RaycastResult { gameObject = go } };
            for (var t = go.transform; t != null; t = t.parent)
                foreach (var h in t.gameObject.GetComponents<IPointerEnterHandler>().Where(Alive)) h.OnPointerEnter(data);
            if (HasCollider(go))
                foreach (var mb in Scripts(go)) { Player.Send(mb, "OnMouseEnter", null); Player.Send(mb, "OnMouseOver", null); }
        }

        public static void Leave(GameObject go)
        {
            if (go == null) return;
            if (Hovered == go) Hovered = null;
            var data = new PointerEventData(EventSystem.current) { pointerEnter = go };
            for (var t = go.transform; t != null; t = t.parent)
                foreach (var h in t.gameObject.GetComponents<IPointerExitHandler>().Where(Alive)) h.OnPointerExit(data);
            if (HasCollider(go) && go.activeInHierarchy)
                foreach (var mb in Scripts(go)) Player.Send(mb, "OnMouseExit", null);
        }

        private static bool Alive<T>(T h) => h is Behaviour b ? b.isActiveAndEnabled : h != null;
        private static bool HasCollider(GameObject go) => go.GetComponents<Collider>().Any(c => c.enabled) || go.GetComponents<Collider2D>().Any(c => c.enabled);
        private static IEnumerable<MonoBehaviour> Scripts(GameObject go) => go.GetComponents<MonoBehaviour>().Where(m => m.isActiveAndEnabled).ToList();

        private static void Deliver<T>(GameObject go, Action<T> send) where T : class
        {
            for (var t = go.transform; t != null; t = t.parent)
            {
                var handlers = t.gameObject.GetComponents<T>().Where(Alive).ToList();
                if (handlers.Count == 0) continue;
                foreach (var h in handlers) send(h);
                return;
            }
        }
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { None, Escape, Enter, Space, Tab, Backspace }

    public sealed class KeyControl
    {
        private readonly string _name;
        internal KeyControl(string name) { _name = name; }
        public bool wasPressedThisFrame => Input.IsDown(_name);
        /// <summary>
        /// isPressed is the same as wasPressedThisFrame here and wasReleasedThisFrame is always
        /// false, whereas the Input System tracks held and released keys separately.
        /// </summary>
        public bool isPressed => Input.IsDown(_name);
        public bool wasReleasedThisFrame => false;
    }

    public sealed class Keyboard
    {
        /// <summary>
        /// Keyboard.current is never null in this stub; in the Input System it is null when no
        /// keyboard is present.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl escapeKey { get; } = new KeyControl("Escape");
        public KeyControl enterKey { get; } = new KeyControl("Return");
        public KeyControl spaceKey { get; } = new KeyControl("Space");
        public KeyControl this[Key key] => new KeyControl(key == Key.Enter ? "Return" : key.ToString());
    }

    public sealed class InputAction
    {
        private static readonly List<InputAction> _enabled = new List<InputAction>();
        public struct CallbackContext
        {
            public InputAction action { get; internal set; }
            public bool performed => true;
            /// <summary>
            /// ReadValue always returns default and performed is always true here, unlike a real
            /// context, which reports the control's value and phase.
            /// </summary>
            public T ReadValue<T>() where T : struct => default;
        }

        public string name { get; }
        public string bindingKey { get; }
        public bool enabled { get; private set; }
        public event Action<CallbackContext> performed;
        public event Action<CallbackContext> started;
        public event Action<CallbackContext> canceled;

        /// <summary>An action bound to one key (e.g. "Escape").</summary>
        public InputAction(string name, string bindingKey) { this.name = name; this.bindingKey = bindingKey; }

        public void Enable() { if (!enabled) { enabled = true; _enabled.Add(this); } }
        public void Disable() { enabled = false; _enabled.Remove(this); }
        public bool WasPressedThisFrame() => enabled && Input.IsDown(bindingKey);

        internal static void Press(string key)
        {
            foreach (var a in _enabled.Where(a => string.Equals(a.bindingKey, key, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                var ctx = new CallbackContext { action = a };
                // All three callbacks fire together on the press frame here; for a button action
                // the Input System raises canceled only on release.
                a.started?.Invoke(ctx);
                a.performed?.Invoke(ctx);
                a.canceled?.Invoke(ctx);
            }
        }
    }

    public sealed class InputActionMap
    {
        public string name { get; }
        public List<InputAction> actions { get; } = new List<InputAction>();
        public InputActionMap(string name) { this.name = name; }
        /// <summary>
        /// throwIfNotFound is ignored here and in the asset's FindAction and FindActionMap, so a
        /// missing name gives null; the Input System throws when the flag is true.
        /// </summary>
        public InputAction FindAction(string actionName, bool throwIfNotFound = false) => actions.FirstOrDefault(a => a.name == actionName);
        public void Enable() { foreach (var a in actions) a.Enable(); }
        public void Disable() { foreach (var a in actions) a.Disable(); }
    }

    public class InputActionAsset : ScriptableObject
    {
        public List<InputActionMap> actionMaps { get; } = new List<InputActionMap>();

        /// <summary>Finds "Map/Action" or an action name in any map.</summary>
        public InputAction FindAction(string nameOrPath, bool throwIfNotFound = false)
        {
            int slash = nameOrPath.IndexOf('/');
            if (slash >= 0)
                return FindActionMap(nameOrPath.Substring(0, slash))?.FindAction(nameOrPath.Substring(slash + 1));
            return actionMaps.Select(m => m.FindAction(nameOrPath)).FirstOrDefault(a => a != null);
        }
        public InputActionMap FindActionMap(string mapName, bool throwIfNotFound = false) => actionMaps.FirstOrDefault(m => m.name == mapName);
        public void Enable() { foreach (var m in actionMaps) m.Enable(); }
        public void Disable() { foreach (var m in actionMaps) m.Disable(); }
    }
}
