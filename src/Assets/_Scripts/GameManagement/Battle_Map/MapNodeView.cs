/*
 * Shows one map node. Setup links a MapNodeData and this view both ways, places and sizes the
 * RectTransform from the data's X, Y and Radius, records the marker's prefab pose, then shows the
 * node's state and whether it is active. UpdateVisualState tints the icon for each NodeState and
 * swaps in that state's sprite when one is set; UpdateActiveState shows or hides the marker.
 * Clicks before Setup are ignored. RestoreActiveMarkerTransform puts the marker back into the pose
 * captured on the first Setup.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// Вид узла карты (корень префаба узла).
/// Стоит в точке (X, Y) от левого нижнего угла контейнера узлов — там же, где концы рёбер.
/// Клик сообщает MapEvents.OnNodeClicked, выбор проверяет MapRenderer.
/// </summary>
public class MapNodeView : MonoBehaviour, IPointerClickHandler
{
    [Header("References")]
    [Tooltip("Иконка узла: цвет (и спрайт, если задан) показывает состояние.")]
    [SerializeField] private Image _icon;
    [Tooltip("Маркер игрока, виден на активном узле.")]
    [SerializeField] private RectTransform _activeMarker;
    [Tooltip("Подпись с типом узла (необязательно).")]
    [SerializeField] private TMP_Text _label;

    [Header("State Colors")]
    [SerializeField] private Color _lockedColor = new Color(0.35f, 0.35f, 0.40f, 0.6f);
    [SerializeField] private Color _availableColor = new Color(1f, 1f, 1f, 1f);
    [SerializeField] private Color _currentColor = new Color(0.20f, 0.60f, 0.85f, 1f);
    [SerializeField] private Color _completedColor = new Color(0.29f, 0.29f, 0.37f, 1f);
    [SerializeField] private Color _blockedColor = new Color(0.10f, 0.10f, 0.14f, 0.4f);

    [Tooltip("Спрайты состояний в порядке NodeState (LOCKED, AVAILABLE, CURRENT, COMPLETED, BLOCKED). Необязательно.")]
    [SerializeField] private Sprite[] _stateSprites;

    /// <summary>
    /// Null until Setup; OnPointerClick relies on this to ignore early clicks.
    /// </summary>
    private MapNodeData _data;
    /// <summary>
    /// Set by the first CaptureMarker only, so a later Setup keeps the original prefab pose rather
    /// than one left behind by an animation.
    /// </summary>
    private bool _markerCaptured;
    private Vector2 _markerPosition;
    private Vector3 _markerScale;
    private Quaternion _markerRotation;
    private int _markerSiblingIndex;

    /// <summary>Маркер игрока, который MapRenderer переносит к выбранному узлу.</summary>
    public RectTransform ActiveMarkerTransform => _activeMarker;

    public void Setup(MapNodeData data)
    {
        _data = data;
        // Back-link so code holding the data can reach this view.
        data.View = this;
        gameObject.name = data.Id;

        if (transform is RectTransform rectTransform)
        {
            // Both anchors sit at the parent's bottom-left corner and the pivot is centred, so
            // anchoredPosition (X, Y) is the node's centre; e.g. Radius 30 gives a 60 by 60 node
            // centred on (X, Y).
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.zero;
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.sizeDelta = new Vector2(data.Radius * 2f, data.Radius * 2f);
            rectTransform.anchoredPosition = new Vector2(data.X, data.Y);
        }

        // Captured before the state updates so the stored pose is the prefab's own.
        CaptureMarker();

        if (_label != null)
            _label.text = data.Type.ToString();

        UpdateVisualState(data.State);
        UpdateActiveState(data.IsActive);
    }

    /// <summary>Возвращает маркер на место в префабе после анимации (родителя возвращает MapRenderer).</summary>
    public void RestoreActiveMarkerTransform()
    {
        // Does nothing until a pose has been captured, so defaults are never written onto the
        // marker.
        if (_activeMarker == null || !_markerCaptured)
            return;

        _activeMarker.anchoredPosition = _markerPosition;
        _activeMarker.localScale = _markerScale;
        _activeMarker.localRotation = _markerRotation;
        // The sibling index is restored too, because the marker may have been reordered while it
        // was moved.
        _activeMarker.SetSiblingIndex(_markerSiblingIndex);
    }

    public void UpdateVisualState(NodeState state)
    {
        if (_icon == null)
            return;

        _icon.color = GetStateColor(state);

        // The enum value indexes _stateSprites. A short array or a null entry keeps the current
        // sprite while the colour still changes; e.g. a state with value 3 and a three-sprite
        // array keeps the sprite.
        int index = (int)state;
        if (_stateSprites != null && index < _stateSprites.Length && _stateSprites[index] != null)
            _icon.sprite = _stateSprites[index];
    }

    public void UpdateActiveState(bool isActive)
    {
        if (_activeMarker != null)
            _activeMarker.gameObject.SetActive(isActive);
    }

    public void OnPointerClick(PointerEventData eventData)
    {
        // Only the left button counts; other buttons are ignored.
        if (_data == null || eventData.button != PointerEventData.InputButton.Left)
            return;

        MapEvents.InvokeNodeClicked(_data.Id);
    }

    private void CaptureMarker()
    {
        if (_activeMarker == null || _markerCaptured)
            return;

        _markerPosition = _activeMarker.anchoredPosition;
        _markerScale = _activeMarker.localScale;
        _markerRotation = _activeMarker.localRotation;
        _markerSiblingIndex = _activeMarker.GetSiblingIndex();
        _markerCaptured = true;
    }

    private Color GetStateColor(NodeState state)
    {
        switch (state)
        {
            case NodeState.AVAILABLE: return _availableColor;
            case NodeState.CURRENT: return _currentColor;
            case NodeState.COMPLETED: return _completedColor;
            case NodeState.BLOCKED: return _blockedColor;
            // Covers LOCKED and any value without its own case.
            default: return _lockedColor;
        }
    }
}
