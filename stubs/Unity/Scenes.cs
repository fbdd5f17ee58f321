// Stand-in for UnityEngine.SceneManagement and UnityEngine.EventSystems: scenes are built by the builder
// that the host registers (Player.SceneBuilder); the pointer interfaces are delivered by Pointer (Input.cs).
using System;
using UnityEngine.SceneManagement;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public string name { get; internal set; }
        public int buildIndex { get; internal set; }
        public bool isLoaded => name != null;
        public bool IsValid() => name != null;
    }

    public static class SceneManager
    {
        private static Scene _active;
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => _active;
        public static void LoadScene(string sceneName) => Player.RequestScene(sceneName);
        /// <summary>
        /// The mode is ignored, so an Additive load goes through the same request as a Single one;
        /// Unity keeps the current scenes loaded for Additive.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode) => Player.RequestScene(sceneName);
        internal static Scene SetActive(string name) => _active = new Scene { name = name };
        /// <summary>
        /// The mode is always reported as Single; Unity passes the mode the scene was actually
        /// loaded with.
        /// </summary>
        internal static void RaiseLoaded(Scene scene) => sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public bool IsActive() => isActiveAndEnabled;
        public bool IsDestroyed() => this == null;
    }

    public class EventSystem : UIBehaviour
    {
        private static EventSystem _current;
        public static EventSystem current { get => _current != null ? _current : FindAnyObjectByType<EventSystem>(); set => _current = value; }
        public GameObject currentSelectedGameObject { get; private set; }
        /// <summary>
        /// Only the field changes; Unity also sends OnDeselect to the old object and OnSelect to
        /// the new one.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        public bool IsPointerOverGameObject() => Pointer.Hovered != null && Pointer.Hovered.GetComponentInParent<UI.Graphic>() != null;

        /// <summary>Arrow keys move the selected slider by a step, as Unity's navigation does.</summary>
        private void Update()
        {
            var slider = currentSelectedGameObject != null ? currentSelectedGameObject.GetComponent<UI.Slider>() : null;
            if (slider == null || !slider.IsInteractable()) return;
            int direction = Input.IsDown("RightArrow") || Input.IsDown("Right") ? 1 : Input.IsDown("LeftArrow") || Input.IsDown("Left") ? -1 : 0;
            if (direction != 0) slider.value += direction * (slider.wholeNumbers ? 1f : (slider.maxValue - slider.minValue) * 0.1f);
        }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
        public bool used { get; private set; }
        public void Use() => used = true;
        /// <summary>
        /// A plain property here; in Unity it reads and writes the event system's
        /// currentSelectedGameObject.
        /// </summary>
        public GameObject selectedObject { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
        public bool isValid => gameObject != null;
        public Vector3 worldPosition { get; set; }
        public Vector2 screenPosition { get; set; }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public int clickCount { get; set; }
        public GameObject pointerEnter { get; set; }
        public GameObject pointerPress { get; set; }
        public GameObject pointerClick => pointerPress;
        public RaycastResult pointerCurrentRaycast { get; set; }
        /// <summary>
        /// Both cameras are always Camera.main; Unity gives the camera of the raycaster that hit,
        /// which is null for an overlay canvas.
        /// </summary>
        public Camera enterEventCamera => Camera.main;
        public Camera pressEventCamera => Camera.main;
    }

    public enum EventTriggerType { PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick }

    /// <summary>Calls its entries' callbacks on the pointer events they name (scenes wire it to scripts).</summary>
    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerDownHandler, IPointerUpHandler, IPointerClickHandler
    {
        [System.Serializable] public class TriggerEvent : Events.UnityEvent<BaseEventData> { }
        [System.Serializable] public class Entry { public EventTriggerType eventID; public TriggerEvent callback = new TriggerEvent(); }
        public System.Collections.Generic.List<Entry> triggers = new System.Collections.Generic.List<Entry>();

        private void Execute(EventTriggerType id, BaseEventData data)
        {
            foreach (var entry in triggers) if (entry.eventID == id) entry.callback.Invoke(data);
        }
        public void OnPointerEnter(PointerEventData eventData) => Execute(EventTriggerType.PointerEnter, eventData);
        public void OnPointerExit(PointerEventData eventData) => Execute(EventTriggerType.PointerExit, eventData);
        public void OnPointerDown(PointerEventData eventData) => Execute(EventTriggerType.PointerDown, eventData);
        public void OnPointerUp(PointerEventData eventData) => Execute(EventTriggerType.PointerUp, eventData);
        public void OnPointerClick(PointerEventData eventData) => Execute(EventTriggerType.PointerClick, eventData);
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
}
