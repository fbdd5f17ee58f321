/*
 * Builds a scrollable UI map from LocationMapData by creating edge and node views in two stacked
 * containers, sizing the scroll content to fit the highest node, and keeping those views in step
 * with map events. Render must run first. It leaves the map hidden with the reveal mask fully
 * closed, and RevealMap later opens it, either through a ScrollRevealController on the card object
 * or at once. A node click moves the active node's marker to the target before the state manager
 * is told, and _isNodeTransitioning blocks overlapping clicks. Subscriptions to the MapEvents and
 * GameEvents types follow enable and disable, and are made again after each render.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MapRenderer : MonoBehaviour
{
    [Header("Prefabs")]
    [Tooltip("Префаб узла карты.")]
    [SerializeField] private GameObject _nodePrefab;
    [Tooltip("Префаб соединения между узлами.")]
    [SerializeField] private GameObject _edgePrefab;

    [Header("Containers")]
    [Tooltip("Контейнер для узлов карты.")]
    [SerializeField] private Transform _nodesContainer;
    [Tooltip("Контейнер для соединений карты.")]
    [SerializeField] private Transform _edgesContainer;
    [Tooltip("RectTransform контента скролла.")]
    [SerializeField] private RectTransform _scrollContent;
    /// <summary>
    /// Its viewport doubles as the reveal mask, its GameObject's active state is the map's
    /// visibility, and its enabled flag follows the table-view state.
    /// </summary>
    [SerializeField] private ScrollRect _scrollRect;
    [Tooltip("Вертикальное смещение начального положения всей отрисовки карты. Положительное значение поднимает карту.")]
    [SerializeField] private float _mapRenderYOffset;
    [Header("Layout")]
    [Tooltip("Дополнительное место над самым верхним узлом.")]
    [SerializeField, Min(0f)] private float _contentPadding = 20f;

    [Header("Node Transition")]
    [Tooltip("Длительность движения MC-маркера к выбранной ноде.")]
    [SerializeField, Min(0f)] private float _activeMarkerMoveDuration = 0.35f;
    [Tooltip("Задержка после движения маркера перед открытием ноды.")]
    [SerializeField, Min(0f)] private float _nodeOpenDelay = 0.15f;

    [Header("Reveal Settings")]
    [Tooltip("Направление раскрытия карты.")]
    [SerializeField] private MapRevealDirection _mapRevealDirection;
    [Tooltip("GameObject карты(свитка).")]
    [SerializeField] private GameObject _cardObject;

    private LocationMapData _map;
    private MapStateManager _stateManager;
    /// <summary>
    /// Keyed by node id. A later node with the same id replaces the earlier entry in this lookup.
    /// </summary>
    private Dictionary<string, MapNodeView> _nodeViews = new();
    private Dictionary<string, MapEdgeView> _edgeViews = new();
    /// <summary>
    /// Set while MoveMarkerAndOpenNode runs. OnDisable resets it because StopAllCoroutines ends the
    /// coroutine before it can clear the flag itself.
    /// </summary>
    private bool _isNodeTransitioning;
    /// <summary>
    /// The viewport RectTransform. Its height is the full distance the reveal padding covers.
    /// </summary>
    private RectTransform _revealMask;
    private RectMask2D _revealRectMask;
    private ScrollRevealController _scrollRevealController;
    /// <summary>
    /// Set once by CaptureMaskGeometry and never set back to false here, so the viewport anchors
    /// are forced only once per component.
    /// </summary>
    private bool _maskGeometryCaptured;

    private enum MapRevealDirection //направления раскрытия экрана карты
    {
        /// <summary>
        /// Opens symmetrically, with the closed height split evenly between top and bottom padding.
        /// </summary>
        FromCenter,
        FromTop,
        FromBottom
    }

    /// <summary>
    /// Rebuilds from scratch. Clear destroys the old views and drops the map subscriptions before
    /// the new map and state manager are stored.
    /// </summary>
    public void Render(LocationMapData map, MapStateManager stateManager)
    {
        Clear();
        _map = map;
        _stateManager = stateManager;

        // With either list null, the map is stored but nothing is built, no map events are
        // subscribed again, and visibility and mask are left untouched.
        if (map.Nodes == null || map.Edges == null)
        {
            return;
        }

        PrepareContainers();
        ResizeContent(map);

        // Edges are created before nodes, and their container is the first sibling, so lines draw
        // beneath the nodes. An edge whose endpoint id is not found gets no view.
        foreach (var edge in map.Edges)
        {
            var fromNode = map.FindNode(edge.FromNodeId);
            var toNode = map.FindNode(edge.ToNodeId);

            if (fromNode == null || toNode == null)
            {
                continue;
            }

            var edgeObject = Instantiate(_edgePrefab, _edgesContainer);
            var edgeView = edgeObject.GetComponent<MapEdgeView>();

            // If the prefab lacks the view component, the object still exists but is not tracked.
            if (edgeView != null)
            {
                edgeView.Setup(edge, fromNode, toNode);
                _edgeViews[edge.Id] = edgeView;
            }
        }

        foreach (var node in map.Nodes)
        {
            var nodeObject = Instantiate(_nodePrefab, _nodesContainer);
            var nodeView = nodeObject.GetComponent<MapNodeView>();

            if (nodeView != null)
            {
                nodeView.Setup(node);
                _nodeViews[node.Id] = nodeView;
            }
        }
    
        // Runs only after all views exist, because each edge's look is derived from the State of
        // both endpoint nodes.
        UpdateEdgeStates();
        // Layout is forced before and after resetting the scroll, so the normalized position 0,
        // which is the bottom of the content, is applied against the newly sized content.
        Canvas.ForceUpdateCanvases();
        if (_scrollRect != null)
        {
            _scrollRect.StopMovement();
            _scrollRect.verticalNormalizedPosition = 0f;
        }
        Canvas.ForceUpdateCanvases();
        ApplyMapRenderYOffset();

        // Needed because Clear unsubscribed. SubscribeToMapEvents removes handlers first, so an
        // earlier OnEnable subscription is not doubled.
        SubscribeToMapEvents();
        EnsureViewportClipping();
        CaptureMaskGeometry();
        ResolveScrollRevealController();
        _scrollRevealController?.StopReveal();

        if (_cardObject != null) //при вызове Render карта не активна
        {
            _cardObject.SetActive(false);
        }
        // Render always ends hidden with the mask padding covering the whole viewport height.
        // RevealMap is what opens it.
        SetVisible(false);
        SetMaskReveal(0f);
    }

    /// <summary>
    /// Starts from a closed mask every time. If the card carries a ScrollRevealController, that
    /// controller takes over and this method returns. Otherwise the mask opens at once and the view
    /// jumps to the first available node.
    /// </summary>
    public void RevealMap()
    {
        EnsureViewportClipping();
        CaptureMaskGeometry();
        ResolveScrollRevealController();
        SetVisible(true);
        SetMaskReveal(0f);

        if (_cardObject != null)
        {
            _cardObject.SetActive(true);
        }

        if (_scrollRevealController != null)
        {
            _scrollRevealController.StartReveal();
            return;
        }

        SetMaskReveal(1f);
        ShowCurrentArea();
    }

    /// <summary>
    /// Stops any reveal and hides the scroll rect and card. The mask padding keeps whatever value
    /// it last had.
    /// </summary>
    public void HideMap()
    {
        _scrollRevealController?.StopReveal();
        SetVisible(false);

        if (_cardObject != null)
        {
            _cardObject.SetActive(false);
        }
    }

    /// <summary>
    /// Scrolls to the Y of the first node, in list order, whose state is AVAILABLE. If no node is
    /// available, the scroll position is unchanged.
    /// </summary>
    public void ShowCurrentArea()
    {
        if (_map?.Nodes == null)
        {
            return;
        }

        foreach (var node in _map.Nodes)
        {
            if (node.State == NodeState.AVAILABLE)
            {
                ScrollToY(node.Y);
                return;
            }
        }
    }

    /// <summary>
    /// Does nothing until the mask geometry has been captured. Example: viewport 800 high, reveal
    /// 0.25, gives revealHeight 600. FromCenter pads 300 at the bottom and 300 at the top, leaving
    /// the middle 200 visible. RectMask2D padding is ordered left, bottom, right, top, so FromTop
    /// pads the bottom by 600 and the visible strip grows downward from the top edge.
    /// </summary>
    public void SetMaskReveal(float reveal)
    {
        if (_revealMask == null || _revealRectMask == null || !_maskGeometryCaptured)
        {
            return;
        }

        reveal = Mathf.Clamp01(reveal);
        float revealHeight = _revealMask.rect.height * (1f - reveal);
        Vector4 padding = Vector4.zero;

        switch (_mapRevealDirection)
        {
            case MapRevealDirection.FromTop:
                padding.y = revealHeight;
                break;
            case MapRevealDirection.FromBottom:
                padding.w = revealHeight;
                break;
            default:
                padding.y = revealHeight * 0.5f;
                padding.w = revealHeight * 0.5f;
                break;
        }

        _revealRectMask.padding = padding;
        // Recomputes clipping right away so the new padding takes effect without waiting for the
        // canvas update.
        _revealRectMask.PerformClipping();
    }

    /// <summary>
    /// Hiding only deactivates the GameObject. Showing also stops inertia and re-enables scrolling,
    /// though HandleTableViewChanged can disable it again.
    /// </summary>
    public void SetVisible(bool visible)
    {
        if (_scrollRect == null)
        {
            return;
        }

        _scrollRect.gameObject.SetActive(visible);

        if (visible)
        {
            _scrollRect.StopMovement();
            _scrollRect.enabled = true;
        }
    }

    /// <summary>
    /// The handler is called with the current flag, so the scroll state is correct even if the
    /// table view changed while this component was disabled.
    /// </summary>
    private void OnEnable() //подписка на глобальные события
    {
        EnsureViewportClipping();
        CaptureMaskGeometry();
        SubscribeToMapEvents();
        GameEvents.OnTableViewChanged += HandleTableViewChanged;
        HandleTableViewChanged(GameEvents.IsTableViewActive);
    }

    private void OnDisable() //отписка от глобальных событий
    {
        StopAllCoroutines();
        _isNodeTransitioning = false;
        UnsubscribeFromMapEvents();
        GameEvents.OnTableViewChanged -= HandleTableViewChanged;
    }

    private void OnDestroy()
    {
        Clear();
    }

    /// <summary>
    /// y is measured from the bottom of the content. Example: content 2000 and viewport 800 give
    /// 1200 scrollable, and a node at Y 600 maps to 0.5. If the content is no taller than the
    /// viewport, nothing happens.
    /// </summary>
    private void ScrollToY(float y)
    {
        if (_scrollRect == null || _scrollContent == null || _scrollRect.viewport == null)
        {
            return;
        }

        float scrollableHeight = _scrollContent.rect.height - _scrollRect.viewport.rect.height;

        if (scrollableHeight <= 0f)
        {
            return;
        }

        _scrollRect.verticalNormalizedPosition = Mathf.Clamp01(y / scrollableHeight);
    }

    /// <summary>
    /// Both containers are stretched over the content. The edges container uses a bottom-left pivot
    /// instead of the center. Sibling order puts edges first and nodes last, so nodes render on top
    /// in UGUI.
    /// </summary>
    private void PrepareContainers()
    {
        var nodesRect = _nodesContainer as RectTransform;
        var edgesRect = _edgesContainer as RectTransform;
        StretchToContent(nodesRect);
        StretchToContentFromBottomLeft(edgesRect);
        ApplyMapRenderYOffset();

        if (_edgesContainer != null)
        {
            _edgesContainer.SetAsFirstSibling();
        }

        if (_nodesContainer != null)
        {
            _nodesContainer.SetAsLastSibling();
        }
    }

    /// <summary>
    /// Only y is overwritten, and x is kept. Both containers get the same offset, so edges stay
    /// aligned with nodes.
    /// </summary>
    private void ApplyMapRenderYOffset()
    {
        if (_nodesContainer is RectTransform nodesRect)
        {
            nodesRect.anchoredPosition = new Vector2(
                nodesRect.anchoredPosition.x,
                _mapRenderYOffset);
        }

        if (_edgesContainer is RectTransform edgesRect)
        {
            edgesRect.anchoredPosition = new Vector2(
                edgesRect.anchoredPosition.x,
                _mapRenderYOffset);
        }
    }

    /// <summary>
    /// Example: highest node Y 900 with radius 40 gives 940. Adding offset 50 and padding 20 gives
    /// 1010. With a 1200 viewport, the height becomes 1200, so the content never gets shorter than
    /// the viewport. With no nodes, only the offset and padding count.
    /// </summary>
    private void ResizeContent(LocationMapData map)
    {
        if (_scrollContent == null)
        {
            return;
        }

        // A top-center pivot with anchoredPosition zero pins the content's top edge to its anchor,
        // so changes in height extend downward.
        _scrollContent.anchorMin = new Vector2(0.5f, 1f);
        _scrollContent.anchorMax = new Vector2(0.5f, 1f);
        _scrollContent.pivot = new Vector2(0.5f, 1f);
        _scrollContent.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, map.TotalWidth);

        float topUsedHeight = 0f;

        foreach (var node in map.Nodes)
        {
            topUsedHeight = Mathf.Max(topUsedHeight, node.Y + node.Radius);
        }

        float viewportHeight = GetFullViewportHeight();
        float placementHeight = topUsedHeight
            + Mathf.Max(0f, _mapRenderYOffset)
            + _contentPadding;
        float height = Mathf.Max(viewportHeight, placementHeight);

        _scrollContent.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        _scrollContent.anchoredPosition = Vector2.zero;
    }

    private static void StretchToContent(RectTransform container)
    {
        if (container == null)
        {
            return;
        }

        container.anchorMin = Vector2.zero;
        container.anchorMax = Vector2.one;
        container.pivot = new Vector2(0.5f, 0.5f);
        container.offsetMin = Vector2.zero;
        container.offsetMax = Vector2.zero;
    }

    private static void StretchToContentFromBottomLeft(RectTransform container)
    {
        if (container == null)
        {
            return;
        }

        container.anchorMin = Vector2.zero;
        container.anchorMax = Vector2.one;
        container.pivot = Vector2.zero;
        container.offsetMin = Vector2.zero;
        container.offsetMax = Vector2.zero;
    }

    /// <summary>
    /// Ignored during a transition, without a state manager, when CanSelectNode refuses, or for an
    /// untracked id. Without an active node view that has a marker, the node is selected at once
    /// with no animation.
    /// </summary>
    private void OnNodeClicked(string nodeId)
    {
        if (_isNodeTransitioning || _stateManager == null || !_stateManager.CanSelectNode(nodeId))
        {
            return;
        }

        if (!_nodeViews.TryGetValue(nodeId, out MapNodeView targetView))
        {
            return;
        }

        MapNodeView sourceView = FindActiveNodeView();

        if (sourceView == null || sourceView.ActiveMarkerTransform == null)
        {
            _stateManager.TryClickNode(nodeId);
            return;
        }

        StartCoroutine(MoveMarkerAndOpenNode(nodeId, sourceView, targetView));
    }

    /// <summary>
    /// Uses each node's own View reference, not _nodeViews. It returns the first node in list order
    /// that is marked active.
    /// </summary>
    private MapNodeView FindActiveNodeView()
    {
        if (_map?.Nodes == null)
        {
            return null;
        }

        foreach (var node in _map.Nodes)
        {
            if (node.IsActive && node.View != null)
            {
                return node.View;
            }
        }

        return null;
    }

    /// <summary>
    /// The marker is moved under the nodes container, keeping its world position, and made the last
    /// sibling so it draws above every node during the move. Unscaled time keeps it moving when
    /// timeScale is zero. At half of duration, SmoothStep gives 0.5, so the marker is halfway. The
    /// target position is read once at the start.
    /// </summary>
    private IEnumerator MoveMarkerAndOpenNode(
        string nodeId,
        MapNodeView sourceView,
        MapNodeView targetView)
    {
        _isNodeTransitioning = true;

        RectTransform marker = sourceView.ActiveMarkerTransform;
        Transform originalParent = marker.parent;

        if (_nodesContainer != null)
        {
            marker.SetParent(_nodesContainer, true);
            marker.SetAsLastSibling();
        }

        Vector3 startPosition = marker.position;
        Vector3 targetPosition = targetView.transform.position;
        float duration = Mathf.Max(0f, _activeMarkerMoveDuration);

        if (duration <= 0f)
        {
            marker.position = targetPosition;
        }
        else
        {
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.unscaledDeltaTime;
                float progress = Mathf.Clamp01(elapsed / duration);
                marker.position = Vector3.Lerp(
                    startPosition,
                    targetPosition,
                    Mathf.SmoothStep(0f, 1f, progress));

                yield return null;
            }

            marker.position = targetPosition;
        }

        float openDelay = Mathf.Max(0f, _nodeOpenDelay);

        if (openDelay > 0f)
        {
            yield return new WaitForSecondsRealtime(openDelay);
        }

        // The flag is cleared before TryClickNode, so a click raised during that call is not
        // blocked by it. The card is hidden only after selection.
        marker.SetParent(originalParent, false);
        sourceView.RestoreActiveMarkerTransform();
        _isNodeTransitioning = false;

        _stateManager.TryClickNode(nodeId);

        if (_cardObject != null)
        {
            _cardObject.SetActive(false);
        }
    }

    private void SubscribeToMapEvents()
    {
        UnsubscribeFromMapEvents();
        MapEvents.OnNodeClicked += OnNodeClicked;
        MapEvents.OnNodeStateChanged += HandleNodeStateChanged;
        MapEvents.OnNodeActiveChanged += HandleNodeActiveChanged;
        MapEvents.OnLocationComplete += HandleLocationComplete;
    }

    private void UnsubscribeFromMapEvents()
    {
        MapEvents.OnNodeClicked -= OnNodeClicked;
        MapEvents.OnNodeStateChanged -= HandleNodeStateChanged;
        MapEvents.OnNodeActiveChanged -= HandleNodeActiveChanged;
        MapEvents.OnLocationComplete -= HandleLocationComplete;
    }

    /// <summary>
    /// One node change can alter every edge touching it, so all edge states are recomputed, not
    /// only this node's view.
    /// </summary>
    private void HandleNodeStateChanged(string nodeId, NodeState state)
    {
        if (_nodeViews.TryGetValue(nodeId, out MapNodeView nodeView))
        {
            nodeView.UpdateVisualState(state);
        }

        UpdateEdgeStates();
    }

    private void HandleNodeActiveChanged(string nodeId, bool isActive)
    {
        if (_nodeViews.TryGetValue(nodeId, out MapNodeView nodeView))
        {
            nodeView.UpdateActiveState(isActive);
        }
    }

    private void HandleLocationComplete()
    {
        Debug.Log("[MapRenderer] Location complete!");
    }

    /// <summary>
    /// The reveal works only through RectMask2D padding, so a stencil Mask is disabled and a
    /// RectMask2D is added if missing. The viewport graphic becomes transparent but stays a raycast
    /// target.
    /// </summary>
    private void EnsureViewportClipping()
    {
        if (_scrollRect == null || _scrollRect.viewport == null)
        {
            return;
        }

        GameObject viewport = _scrollRect.viewport.gameObject;
        var stencilMask = viewport.GetComponent<Mask>();

        if (stencilMask != null)
        {
            stencilMask.enabled = false;
        }

        _revealRectMask = viewport.GetComponent<RectMask2D>();

        if (_revealRectMask == null)
        {
            _revealRectMask = viewport.AddComponent<RectMask2D>();
        }

        _revealRectMask.enabled = true;

        var viewportGraphic = viewport.GetComponent<Graphic>();

        if (viewportGraphic != null)
        {
            viewportGraphic.color = Color.clear;
            viewportGraphic.raycastTarget = true;
        }
    }

    /// <summary>
    /// Forces the viewport to fill its parent exactly and clears any padding. Later calls return
    /// immediately.
    /// </summary>
    private void CaptureMaskGeometry()
    {
        if (_maskGeometryCaptured)
        {
            return;
        }

        _revealMask = _scrollRect.viewport;

        if (_revealMask == null)
        {
            return;
        }

        _revealMask.anchorMin = Vector2.zero;
        _revealMask.anchorMax = Vector2.one;
        _revealMask.offsetMin = Vector2.zero;
        _revealMask.offsetMax = Vector2.zero;

        if (_revealRectMask != null)
        {
            _revealRectMask.padding = Vector4.zero;
        }

        _maskGeometryCaptured = true;
    }

    /// <summary>
    /// Returns 0 without a viewport, and ResizeContent then sizes the content purely from node
    /// placement.
    /// </summary>
    private float GetFullViewportHeight()
    {
        if (_scrollRect == null || _scrollRect.viewport == null)
        {
            return 0f;
        }

        return _scrollRect.viewport.rect.height;
    }

    /// <summary>
    /// Scrolling is allowed only while the table view is active. Inertia is stopped first so the
    /// content does not keep drifting once disabled.
    /// </summary>
    private void HandleTableViewChanged(bool isTableViewActive)
    {
        if (_scrollRect == null)
        {
            return;
        }

        if (!isTableViewActive)
        {
            _scrollRect.StopMovement();
        }

        _scrollRect.enabled = isTableViewActive;
    }

    /// <summary>
    /// Looked up from the card only until found, then cached.
    /// </summary>
    private void ResolveScrollRevealController()
    {
        if (_scrollRevealController == null && _cardObject != null)
        {
            _scrollRevealController = _cardObject.GetComponent<ScrollRevealController>();
        }
    }

    private void UpdateEdgeStates()
    {
        if (_map?.Nodes == null || _map.Edges == null)
        {
            return;
        }

        foreach (var edge in _map.Edges)
        {
            var from = _map.FindNode(edge.FromNodeId);
            var to = _map.FindNode(edge.ToNodeId);

            if (from == null || to == null)
            {
                continue;
            }

            var state = ComputeEdgeState(from.State, to.State);

            if (_edgeViews.TryGetValue(edge.Id, out var edgeView))
            {
                edgeView.SetState(state);
            }
        }
    }

    /// <summary>
    /// Example: from COMPLETED to AVAILABLE gives ACTIVE, both COMPLETED gives PATH, from CURRENT
    /// to BLOCKED gives BLOCKED, and any edge starting at an AVAILABLE node gives INACTIVE.
    /// </summary>
    private EdgeVisualState ComputeEdgeState(NodeState from, NodeState to)
    {
        if ((to == NodeState.AVAILABLE || to == NodeState.CURRENT) &&
            (from == NodeState.COMPLETED || from == NodeState.CURRENT))
        {
            return EdgeVisualState.ACTIVE;
        }

        if (to == NodeState.COMPLETED && from == NodeState.COMPLETED)
        {
            return EdgeVisualState.PATH;
        }

        if (to == NodeState.BLOCKED && (from == NodeState.COMPLETED || from == NodeState.CURRENT))
        {
            return EdgeVisualState.BLOCKED;
        }

        return EdgeVisualState.INACTIVE;
    }

    /// <summary>
    /// Destroys all tracked view objects and empties both lookups. Unity's Destroy takes effect at
    /// the end of the frame. _map and _stateManager are kept.
    /// </summary>
    private void Clear()
    {
        UnsubscribeFromMapEvents();

        foreach (var kvp in _nodeViews)
        {
            if (kvp.Value != null && kvp.Value.gameObject != null)
            {
                Destroy(kvp.Value.gameObject);
            }
        }

        _nodeViews.Clear();

        foreach (var kvp in _edgeViews)
        {
            if (kvp.Value != null && kvp.Value.gameObject != null)
            {
                Destroy(kvp.Value.gameObject);
            }
        }

        _edgeViews.Clear();
    }
}
