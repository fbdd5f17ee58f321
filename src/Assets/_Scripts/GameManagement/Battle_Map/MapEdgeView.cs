/*
 * Draws one connection between two map nodes as a four-point line through MapPolylineGraphic, and
 * fades its colour and width toward the look of its current state. Setup must run first: it finds
 * or adds the graphic, lays out the points, registers this view on the edge data and applies the
 * inactive style at once. SetState changes only the targets. Update then moves the drawn style a
 * fraction of the way toward them every frame.
 */
using UnityEngine;

public class MapEdgeView : MonoBehaviour
{
    [Header("Colors")]
    [Tooltip("Цвет неактивного ребра.")]
    [SerializeField] private Color _inactiveColor = new Color(0.12f, 0.12f, 0.18f, 0.4f);
    [Tooltip("Цвет активного ребра.")]
    [SerializeField] private Color _activeColor = new Color(0.20f, 0.60f, 0.85f, 0.9f);
    [Tooltip("Цвет пройденного ребра.")]
    [SerializeField] private Color _pathColor = new Color(0.29f, 0.29f, 0.37f, 0.7f);
    [Tooltip("Цвет заблокированного ребра.")]
    [SerializeField] private Color _blockedColor = new Color(0.10f, 0.10f, 0.14f, 0.3f);

    [Header("Settings")]
    [Tooltip("Ширина неактивного ребра.")]
    [SerializeField] private float _inactiveWidth = 1.5f;
    [Tooltip("Ширина активного ребра.")]
    [SerializeField] private float _activeWidth = 2.5f;
    [Tooltip("Зазор между концом соединения и иконкой узла.")]
    [SerializeField, Min(0f)] private float _nodeClearance = 8f;

    private float _lerpSpeed = 8f;
    private Color _targetColor;
    private float _targetWidth;
    private MapPolylineGraphic _lineGraphic;

    public void Setup(MapEdgeData data, MapNodeData from, MapNodeData to)
    {
        EnsureGraphic();
        // Gives the edge data a back-reference, so code holding the data can reach this view.
        data.View = this;

        float clearance = Mathf.Max(0f, _nodeClearance);
        // The line starts clearance beyond the from node's radius and ends clearance short of the
        // to node's. Example: from Y 100 and to Y 300, both with radius 20 and clearance 8, give a
        // start of 128, an end of 272 and a gap of 144.
        float fromBottom = from.Y + from.Radius + clearance;
        float toTop = to.Y - to.Radius - clearance;
        float gap = toTop - fromBottom;

        Vector3 startPosition = new Vector3(from.X, fromBottom, 0f);
        // The inner points sit 45% of the gap from each end, at the same x as their endpoint. With
        // a gap of 144 they fall at 192.8 and 207.2, so the line leaves and enters each node
        // vertically.
        Vector3 firstControlPosition = new Vector3(from.X, fromBottom + gap * 0.45f, 0f);
        Vector3 secondControlPosition = new Vector3(to.X, toTop - gap * 0.45f, 0f);
        Vector3 endPosition = new Vector3(to.X, toTop, 0f);

        SetupLine(
            startPosition,
            firstControlPosition,
            secondControlPosition,
            endPosition);

        SetState(EdgeVisualState.INACTIVE);
        // Applies the target style immediately, so the first frame does not fade from the
        // graphic's own defaults.
        _lineGraphic.SetStyle(_targetColor, _targetWidth);
    }

    public void SetState(EdgeVisualState state)
    {
        switch (state)
        {
            case EdgeVisualState.INACTIVE:
                _targetColor = _inactiveColor;
                _targetWidth = _inactiveWidth;
                break;

            case EdgeVisualState.ACTIVE:
                _targetColor = _activeColor;
                _targetWidth = _activeWidth;
                break;

            case EdgeVisualState.PATH:
                _targetColor = _pathColor;
                // PATH and BLOCKED use fixed widths here instead of inspector fields.
                _targetWidth = 2f;
                break;

            case EdgeVisualState.BLOCKED:
                _targetColor = _blockedColor;
                _targetWidth = 1f;
                break;
        }
    }

    private void Update()
    {
        if (_lineGraphic == null)
        {
            return;
        }

        // Each frame closes a share of the remaining gap, with t = 8 × deltaTime, which is about
        // 0.13 at 60 fps. Lerp clamps t to 1, so a frame of 0.125 s or longer snaps straight to
        // the target. A timeScale of 0 freezes the fade.
        Color nextColor = Color.Lerp(
            _lineGraphic.color,
            _targetColor,
            _lerpSpeed * Time.deltaTime);

        float nextWidth = Mathf.Lerp(
            _lineGraphic.Thickness,
            _targetWidth,
            _lerpSpeed * Time.deltaTime);

        _lineGraphic.SetStyle(nextColor, nextWidth);
    }

    private void SetupLine(Vector3 p0, Vector3 p1, Vector3 p2, Vector3 p3)
    {
        _lineGraphic.SetPoints(new Vector2[]
        {
            p0,
            p1,
            p2,
            p3
        });
    }

    private void EnsureGraphic()
    {
        if (_lineGraphic == null)
        {
            _lineGraphic = GetComponent<MapPolylineGraphic>();
        }

        if (_lineGraphic == null)
        {
            _lineGraphic = gameObject.AddComponent<MapPolylineGraphic>();
        }

        // The cast yields null when the object has no RectTransform, and the layout step is then
        // skipped.
        RectTransform rectTransform = transform as RectTransform;

        if (rectTransform == null)
        {
            return;
        }

        // Stretch across the MapView and use bottom-left local space, so
        // node positions serialized by MapGenerator remain valid.
        rectTransform.anchorMin = Vector2.zero;
        rectTransform.anchorMax = Vector2.one;
        rectTransform.pivot = Vector2.zero;
        rectTransform.offsetMin = Vector2.zero;
        rectTransform.offsetMax = Vector2.zero;
    }
}
