/*
 * Generates a location map from the configured map settings and event pool, wraps it in a
 * MapStateManager and hands both to the renderer. Node requests from the state manager become
 * NodeContentRequests for LocationFlowController. Battle and event results from MapEvents then
 * advance the state manager and refresh the visible area, while LocationEvents show and hide the
 * map. Result handlers leave map state untouched until GenerateMap has run.
 */
using UnityEngine;

/// <summary>
/// Контроллер карты локации.
/// Отвечает за: генерацию карты, передачу выбранного узла в Location Flow,
/// показ и скрытие карты, обработку результатов боёв и событий.
/// </summary>
public class MapController : MonoBehaviour
{
    [Header("Configuration")]
    [Tooltip("Конфигурация карты (ScriptableObject).")]
    [SerializeField] private MapConfigSO _config;
    [Tooltip("Пул событий для генерации карты.")]
    [SerializeField] private EventPoolSO _eventPool;
    [Tooltip("Событие-заглушка для узлов без конкретного события.")]
    [SerializeField] private MapEventDef _placeholderEvent;

    [Header("Renderer")]
    [Tooltip("Компонент рендеринга карты.")]
    [SerializeField] private MapRenderer _renderer;

    [Header("Location Flow Reference")]
    [Tooltip("Контроллер Location Flow.")]
    [SerializeField] private LocationFlowController _flowController;

    [Header("Dev Tools (MVP)")]
    [Tooltip("Переопределённый сид для дев-инструментов.")]
    [SerializeField] private int _overrideSeed;


    private LocationMapGenerator _generator;
    private LocationMapData _currentMap;
    private MapStateManager _stateManager;
    /// <summary>
    /// Kept from the last GenerateMap call so DevGenerate regenerates with the same first-run flag.
    /// </summary>
    private bool _isFirstRun;
    private int _currentSeed;


    /// <summary>
    /// Текущие данные карты.
    /// </summary>
    public LocationMapData CurrentMap => _currentMap;

    /// <summary>
    /// Менеджер состояния карты.
    /// </summary>
    public MapStateManager StateManager => _stateManager;

    // ========================
    // UNITY LIFECYCLE
    // ========================

    private void OnEnable()
    {
        LocationEvents.OnMapShowRequested += ShowMap;
        LocationEvents.OnMapHideRequested += HideMap;
        MapEvents.OnBattleWon += OnBattleResult;
        MapEvents.OnBattleLost += OnBattleLost;
        // Conceded battles share OnBattleResult with wins, so the map advances the same way for
        // both.
        MapEvents.OnBattleConceded += OnBattleResult;
        MapEvents.OnEventCompleted += OnEventResult;
        MapEvents.OnLocationComplete += OnLocationComplete;
    }

    private void OnDisable()
    {
        LocationEvents.OnMapShowRequested -= ShowMap;
        LocationEvents.OnMapHideRequested -= HideMap;
        MapEvents.OnBattleWon -= OnBattleResult;
        MapEvents.OnBattleLost -= OnBattleLost;
        MapEvents.OnBattleConceded -= OnBattleResult;
        MapEvents.OnEventCompleted -= OnEventResult;
        MapEvents.OnLocationComplete -= OnLocationComplete;
    }


    // ========================
    // MAP GENERATION
    // ========================

    /// <summary>
    /// Генерирует карту через LocationMapGenerator, создаёт менеджер состояния
    /// и отрисовывает карту.
    /// </summary>
    public void GenerateMap(int seed, bool isFirstRun)
    {
        // The seed and flag are stored before the config check. They update even when generation
        // is aborted, and in that case the previous map stays.
        _currentSeed = seed;
        _isFirstRun = isFirstRun;

        if (_config == null)
        {
            Debug.LogError("[MapController] MapConfigSO не назначен в Inspector!");
            return;
        }

        if (_eventPool == null)
        {
            Debug.LogWarning("[MapController] EventPoolSO не назначен — все события будут 'placeholder'.");
        }

        // A missing event pool only warns. Each call builds a fresh generator and state manager.
        _generator = new LocationMapGenerator(_config, _eventPool);
        _generator.PlaceholderEvent = _placeholderEvent;
        _currentMap = _generator.Generate(seed, isFirstRun);

        _stateManager = new MapStateManager(_currentMap);
        // The new state manager's node requests are routed before rendering and before the
        // MapGenerated event.
        _stateManager.OnNodeContentRequested += HandleNodeContentRequested;

        _renderer.Render(_currentMap, _stateManager);

        MapEvents.InvokeMapGenerated(_currentMap);

        Debug.Log($"[MapController] Карта: seed={seed}, isFirstRun={isFirstRun}, " +
                  $"events={_currentMap.EventCount}, height={_currentMap.TotalHeight}");
    }


    /// <summary>
    /// Полный сброс прогресса (для рестарта локации).
    /// </summary>
    public void ResetProgress()
    {
        // Both calls are skipped when nothing has been generated or no renderer is set.
        _stateManager?.ResetProgress();
        _renderer?.ShowCurrentArea();
    }

    // ========================
    // MAP VISIBILITY
    // ========================

    /// <summary>
    /// Показать карту.
    /// </summary>
    public void ShowMap()
    {
        _renderer?.RevealMap();
    }

    /// <summary>
    /// Скрыть карту.
    /// </summary>
    public void HideMap()
    {
        _renderer?.HideMap();
    }

    // ========================
    // DEV TOOLS
    // ========================

    /// <summary>
    /// Быстрая генерация карты с текущим сидом (для дев-инструментов).
    /// </summary>
    public void DevGenerate()
    {
        // The random upper bound is exclusive, and the first-run flag from the last generation is
        // reused.
        int seed = _overrideSeed > 0 ? _overrideSeed : UnityEngine.Random.Range(0, 999999);
        GenerateMap(seed, _isFirstRun);
    }

    // ========================
    // CONTENT ROUTING
    // ========================

    private void HandleNodeContentRequested(string nodeId, NodeType nodeType, string eventType)
    {
        // While no flow controller is cached, the scene is searched on each request. Without one
        // the selection is dropped.
        if (_flowController == null)
            _flowController = Object.FindAnyObjectByType<LocationFlowController>();

        if (_flowController == null)
        {
            Debug.LogError("[MapController] LocationFlowController не найден!");
            return;
        }

        // Every field except the content type is derived from nodeId.
        var request = new NodeContentRequest
        {
            NodeId = nodeId,
            ContentType = DetermineContentType(nodeType),
            BattleIndex = GetBattleIndex(nodeId),
            SectionIndex = GetSectionIndex(nodeId),
            EventType = ParseEventType(eventType),
            EventId = GetEventId(nodeId)
        };

        _flowController.HandleNodeSelected(request);
    }

    private int GetSectionIndex(string nodeId)
    {
        var node = _currentMap?.FindNode(nodeId);
        if (node == null)
            return -1;
        return node.SectionIndex;
    }

    // ========================
    // HELPERS
    // ========================

    private NodeContentType DetermineContentType(NodeType nodeType)
    {
        switch (nodeType)
        {
            case NodeType.BATTLE: return NodeContentType.Battle;
            case NodeType.BOSS: return NodeContentType.Boss;
            default: return NodeContentType.Event;
        }
    }

    private int GetBattleIndex(string nodeId)
    {
        // The parsed battle number is shifted down by one, so battle number 3 gives index 2.
        return MapStateManager.ParseBattleNumber(nodeId) - 1; // 0-based
    }

    private EventType? ParseEventType(string eventTypeStr)
    {
        if (string.IsNullOrEmpty(eventTypeStr))
            return null;

        // Enum.TryParse here is case-sensitive. A blank or unknown name gives null, and
        // LocationFlowController then raises no event start for the node.
        if (System.Enum.TryParse<EventType>(eventTypeStr, out var result))
            return result;

        return null;
    }

    private string GetEventId(string nodeId)
    {
        if (_currentMap == null)
            return nodeId;

        // Only ids of the form s, one digit, underscore, one word character are looked up. For
        // example, "s2_b" reads section 2 and key "b" in its AssignedEventIds.
        var m = System.Text.RegularExpressions.Regex.Match(nodeId, @"^s(\d)_(\w)$");
        if (m.Success)
        {
            int sectionIndex = int.Parse(m.Groups[1].Value);
            string letter = m.Groups[2].Value;
            if (sectionIndex < _currentMap.Sections.Count)
            {
                var section = _currentMap.Sections[sectionIndex];
                if (section.AssignedEventIds != null &&
                    section.AssignedEventIds.TryGetValue(letter, out var id))
                {
                    return id;
                }
            }
        }

        // Any other id, an out-of-range section or a missing key gives "placeholder". With no map,
        // the node id itself was returned earlier.
        return "placeholder";
    }

    // ========================
    // RESULT HANDLERS
    // ========================

    private void OnBattleResult()
    {
        _stateManager?.OnBattleWon();
        _renderer?.ShowCurrentArea();
    }

    private void OnBattleLost()
    {
        _stateManager?.OnBattleLost();
        _renderer?.ShowCurrentArea();
    }

    private void OnEventResult(string nodeId)
    {
        // A completion for any node other than the current one, compared ordinally, is logged and
        // ignored, so a stale event cannot advance the map.
        if (_stateManager == null ||
            !string.Equals(_stateManager.CurrentNodeId, nodeId, System.StringComparison.Ordinal))
        {
            Debug.LogWarning($"[MapController] Завершение события '{nodeId}' не соответствует текущему узлу '{_stateManager?.CurrentNodeId}'.");
            return;
        }

        _stateManager.OnEventCompleted();
        _renderer?.ShowCurrentArea();
    }

    private void OnLocationComplete()
    {
        // Only logs, and map state is left as it is.
        Debug.Log("[MapController] Локация завершена.");
    }
}
