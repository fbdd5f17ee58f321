/*
 * Drives one location through intro, map, node content and result, then back to the map, to
 * location completion or to run failure, and holds the current state and the active node request
 * between calls. BeginLocation builds the context and either plays the intro dialogue or goes
 * straight to map generation. MapController calls HandleNodeSelected to start battle or event
 * content, and the MapEvents handlers then build a NodeContentResult from the stored request and
 * route it through ProcessNodeResult. Battle losses go through a coroutine instead, which waits
 * out the loss presentation, spends Sinfulness and may apply a second-chance contract before it
 * decides. HandleNodeSelected and each MapEvents handler check the state first, so signals that
 * arrive out of phase are dropped.
 */
using UnityEngine;

/// <summary>
/// Тонкий оркестратор цикла Location Flow.
/// Intro → Map → NodeContent → NodeResult → Map/Failed.
/// Не содержит UI — только координация через события.
/// Результаты боя и событий принимаются только через MapEvents,
/// наружу состояние сообщается через LocationEvents и MapEvents.
/// </summary>
public class LocationFlowController : MonoBehaviour
{
    [Header("Locations")]
    [Tooltip("Массив доступных локаций.")]
    [SerializeField] private LocationDefinition[] _availableLocations;
    [Tooltip("Текущая локация (для тестирования).")]
    [SerializeField] private LocationDefinition _currentLocation;

    [Header("Map")]
    [Tooltip("Ссылка на контроллер карты.")]
    [SerializeField] private MapController _mapController;
    /// <summary>
    /// When set, a lost battle never fails the run and a boss win does not complete the location;
    /// both paths return to the map instead.
    /// </summary>
    [Tooltip("После любого исхода боя, включая бой с боссом, вернуться на карту вместо завершения забега. Полезно для sandbox-сцен.")]
    [SerializeField] private bool _returnToMapAfterAnyBattle;

    [Header("System References")]
    [Tooltip("Ссылка на систему диалогов.")]
    [SerializeField] private MonoBehaviour _dialogueSystemRef;
    [Tooltip("Ссылка на менеджер забега (владеет Греховностью).")]
    [SerializeField] private MonoBehaviour _runManagerRef;
    [Tooltip("Контроллер жизненного цикла боя. Location Flow работает только через IBattleSession.")]
    [SerializeField] private MonoBehaviour _battleSessionRef;
    [Tooltip("Сервис эффектов контрактов, получаемых в Event Node.")]
    [SerializeField] private MonoBehaviour _eventContractServiceRef;
    [Tooltip("Событие награды, которое полностью завершается до возврата на карту после победы.")]
    [SerializeField] private MonoBehaviour _winBattleEventRef;

    [Header("DevTools")]
    [Tooltip("Пропустить интро (для разработки).")]
    [SerializeField] private bool _skipIntro;
    [Tooltip("Сид для генерации карты (для разработки).")]
    [SerializeField] private int _devSeed;

    // Resolved interface cache
    private IDialogueSystem _dialogueSystem;
    private IRunManager _runManager;
    private IBattleSession _battleSession;
    private IEventContractService _eventContractService;
    private IWinBattleEvent _winBattleEvent;

    // State
    private LocationContext _context;
    private LocationFlowState _currentState;
    /// <summary>
    /// These hold the request and content type of the node being played. The result handlers
    /// receive no request, so they build their NodeContentResult from these fields.
    /// </summary>
    private NodeContentRequest _activeRequest;
    private NodeContentType _activeContentType;

    public LocationFlowState CurrentState => _currentState;
    public LocationContext Context => _context;

    [Header("Run Settings")]
    [Tooltip("Является ли первая локация.")]
    [SerializeField] private bool _isFirstLocation = true;

    [Header("Battle Loss Presentation")]
    [Tooltip("Delay after focusing the demon before Sinfulness is extinguished.")]
    [SerializeField, Min(0f)] private float _lossCameraSettleDelay = 1.2f;
    [Tooltip("How long the extinguished flame remains visible before continuing flow.")]
    [SerializeField, Min(0f)] private float _sinfulnessLossDisplayDuration = 2f;
    [Tooltip("Dialogue played when the Second Chance contract restores the run.")]
    [SerializeField] private string _secondChanceDialogueId = "limba.contract.second_chance";

    /// <summary>
    /// Handle to the running loss sequence, kept so OnDisable can stop it.
    /// </summary>
    private Coroutine _battleLossRoutine;

    // ========================
    // PUBLIC API
    // ========================

    /// <summary>
    /// Запускает новую локацию.
    /// </summary>
    public void BeginLocation(LocationDefinition def, int seed, bool isFirst)
    {
        // A null definition is rejected before any state changes. The context is created before
        // the first TransitionTo so it receives the state. The music, environment, demon and key
        // contract requests go out while still in LoadingLocation, before the intro or the map
        // appears, and an empty ID skips its request.
        if (def == null)
        {
            Debug.LogError("[LocationFlow] BeginLocation: null!");
            return;
        }

        Debug.Log($"[LocationFlow] Локация: {def.DisplayName} (seed={seed}, isFirst={isFirst})");

        _context = LocationContext.Create(def, seed, isFirst);
        // Clearing the previous node's request keeps its data out of results built in the new
        // location.
        _activeRequest = default;
        _activeContentType = NodeContentType.Event;

        TransitionTo(LocationFlowState.LoadingLocation);

        // Применить локационные данные до показа карты
        if (def.Music != null)
            AudioManager.Instance?.PlayMusic(def.Music, true, false);
        if (!string.IsNullOrEmpty(def.EnvironmentID))
            LocationEvents.InvokeEnvironmentChangeRequested(def.EnvironmentID);
        if (!string.IsNullOrEmpty(def.DemonID))
            LocationEvents.InvokeDemonSetupRequested(def.DemonID);
        if (!string.IsNullOrEmpty(def.KeyContractID))
            LocationEvents.InvokeKeyContractActivated(def.KeyContractID);

        LocationEvents.InvokeLocationStarted(def.LocationID);
        TransitionTo(LocationFlowState.LocationIntro);
        HandleIntro(def);
    }

    /// <summary>
    /// Обрабатывает выбор узла на карте.
    /// Скрывает карту на время контента (бой, события),
    /// чтобы она визуально не мигала.
    /// </summary>
    public void HandleNodeSelected(NodeContentRequest request)
    {
        // While content is running the state is not Map, so a second selection does nothing. The
        // active key contract is stamped on the request before it is stored and broadcast.
        if (_currentState != LocationFlowState.Map)
            return;

        Debug.Log($"[LocationFlow] Узел: {request.NodeId}, тип = {request.ContentType}");

        request.ActiveKeyContractID = _context?.KeyContractID;
        _activeRequest = request;
        _activeContentType = request.ContentType;

        // Спрятать карту ДО показа UI контента, чтобы переход был чистым.
        LocationEvents.InvokeMapHideRequested();
        TransitionTo(LocationFlowState.NodeContent);
        LocationEvents.InvokeNodeContentStarted(request);

        switch (request.ContentType)
        {
            case NodeContentType.Battle:
                LocationEvents.InvokeBattleShowRequested();
                PrepareBattleSession(request.BattleIndex, false);
                MapEvents.InvokeBattleStarted(request.BattleIndex);
                break;

            case NodeContentType.Boss:
                LocationEvents.InvokeBattleShowRequested();
                PrepareBattleSession(request.BattleIndex, true);
                MapEvents.InvokeBossStarted();
                break;

            // An event node without a parsed EventType raises nothing here, and the flow still
            // waits in NodeContent until OnEventCompleted arrives.
            case NodeContentType.Event:
                if (request.EventType.HasValue)
                    MapEvents.InvokeEventStarted(request.NodeId, request.EventId, request.EventType.Value);
                break;

            // Other content types go straight back to the map without producing a result.
            default:
                ReturnToMap();
                break;
        }
    }

    private void PrepareBattleSession(int battleIndex, bool isBossBattle)
    {
        if (_battleSession != null)
        {
            // Every battle in a location gets the map seed, so battles differ only by index and
            // boss flag. Without a session the method only warns, and the caller still raises the
            // battle start events.
            int battleSeed = _context != null ? _context.MapSeed : 0;
            _battleSession.StartNewBattle(battleIndex, isBossBattle, battleSeed);
            return;
        }

        Debug.LogWarning("[LocationFlow] IBattleSession не назначен: бой будет запущен без полного сброса.", this);
    }

    // ========================
    // ORCHESTRATION
    // ========================

    private void HandleIntro(LocationDefinition def)
    {
        // For the demon "limba" (compared case-insensitively) the first location consumes the
        // run's opening dialogue id and later locations use the return dialogue id. Other demons
        // use the definition's intro id, which is also the fallback when the chosen id is blank.
        string introDialogueId = string.Equals(def.DemonID, "limba", System.StringComparison.OrdinalIgnoreCase)
            ? _context != null && _context.IsFirstLocation
                ? DialogueRunStartState.ConsumeOpeningDialogueId()
                : DialogueRunStartState.GetLocationReturnDialogueId()
            : def.IntroDialogueID;
        if (string.IsNullOrWhiteSpace(introDialogueId))
            introDialogueId = def.IntroDialogueID;

        // With no id, with _skipIntro set or with no dialogue system, the map is generated right
        // away.
        if (!string.IsNullOrEmpty(introDialogueId) && !_skipIntro && _dialogueSystem != null)
        {
            LocationEvents.InvokeIntroShowRequested();

            // Отписка от предыдущего диалога (если есть)
            _dialogueSystem.OnDialogueCompleted -= OnDialogueCompleted;
            _dialogueSystem.OnDialogueCompleted += OnDialogueCompleted;
            _dialogueSystem.StartDialogue(introDialogueId);
        }
        else
        {
            // Пропускаем интро
            ProceedToMap();
        }
    }

    private void OnDialogueCompleted(string dialogueId)
    {
        // Completions count only during LocationIntro. The map then opens with
        // preserveCurrentCamera set, unlike ReturnToMap.
        if (_currentState != LocationFlowState.LocationIntro)
            return;

        // Отписка после получения — диалог одноразовый
        if (_dialogueSystem != null)
            _dialogueSystem.OnDialogueCompleted -= OnDialogueCompleted;

        LocationEvents.InvokeIntroCompleted();
        ProceedToMap(preserveCurrentCamera: true);
    }

    private void ProceedToMap(bool preserveCurrentCamera = false)
    {
        // Without a MapController this stops and the flow stays in its previous state.
        if (_mapController == null)
        {
            Debug.LogError("[LocationFlow] MapController не найден!");
            return;
        }

        // The random seed applies only when there is no context, and Random.Range with int bounds
        // excludes 999999.
        int seed = _context != null ? _context.MapSeed : UnityEngine.Random.Range(0, 999999);
        bool isFirst = _context != null ? _context.IsFirstLocation : true;

        // Each call regenerates the map, then requests that it be shown, and only then enters Map.
        _mapController.GenerateMap(seed, isFirst);

        LocationEvents.InvokeMapShowRequested(preserveCurrentCamera);
        TransitionTo(LocationFlowState.Map);
    }

    private void ProcessNodeResult(NodeContentResult result)
    {
        // NodeResult is entered first and the type-specific handler then picks the next state.
        // NodeContentCompleted is raised only after that, so listeners see the final state. For
        // example, a conceded battle goes from NodeResult to Map and then raises the completion
        // event.
        TransitionTo(LocationFlowState.NodeResult);

        switch (result.ContentType)
        {
            case NodeContentType.Battle:
                ProcessBattleResult(result);
                break;

            case NodeContentType.Boss:
                ProcessBossResult(result);
                break;

            default:
                ReturnToMap();
                break;
        }

        LocationEvents.InvokeNodeContentCompleted(result);
    }

    private void ProcessBattleResult(NodeContentResult result)
    {
        if (result.BattleResult == BattleResult.Lost)
        {
            // LoseSin reports whether the run survives. With no run manager the run is assumed to
            // continue.
            bool runContinues = _runManager != null
                ? _runManager.LoseSin()
                : true;

            if (_runManager == null)
                Debug.LogWarning("[LocationFlow] IRunManager не назначен — Греховность не отслеживается, Run продолжается по умолчанию.");

            // The sandbox flag overrides a loss that would end the run.
            if (runContinues || _returnToMapAfterAnyBattle)
                ReturnToMap();
            else
                TriggerRunFailed();
        }
        else
        {
            ReturnToMap();
        }
    }

    private void ProcessBossResult(NodeContentResult result)
    {
        // In sandbox mode even a boss win returns to the map. Otherwise a win completes the
        // location, and any other result empties Sinfulness and fails the run.
        if (_returnToMapAfterAnyBattle)
        {
            ReturnToMap();
            return;
        }

        if (result.BattleResult == BattleResult.Won)
        {
            TransitionTo(LocationFlowState.LocationComplete);
            if (_context != null)
                LocationEvents.InvokeLocationCompleted(_context.LocationID);
        }
        else
        {
            _runManager?.LoseAllSin();
            TriggerRunFailed();
        }
    }

    private void TriggerRunFailed()
    {
        // The dialogue run-start state is marked failed before the state change and the RunFailed
        // event, so listeners that react to either already see it.
        DialogueRunStartState.MarkRunFailed();
        TransitionTo(LocationFlowState.RunFailed);
        LocationEvents.InvokeRunFailed();
    }

    // ========================
    // STATE MANAGEMENT
    // ========================

    private void TransitionTo(LocationFlowState newState)
    {
        // Keeps the controller field and the context copy in step and announces the change. The
        // idle branch in Start sets the state without this method, so no event is raised there.
        _currentState = newState;
        if (_context != null) _context.CurrentState = newState;
        LocationEvents.InvokeStateChanged(newState);
    }

    /// <summary>
    /// Возврат на карту: показывает её и убирает UI контента.
    /// </summary>
    private void ReturnToMap()
    {
        // Unlike ProceedToMap this does not regenerate, so progress on the map is kept, and the
        // camera is not preserved.
        LocationEvents.InvokeMapShowRequested(preserveCurrentCamera: false);
        TransitionTo(LocationFlowState.Map);
    }

    // ========================
    // EVENT HANDLERS
    // Слушаем только MapEvents.
    // ========================

    private void OnBattleWon()
    {
        if (_currentState != LocationFlowState.NodeContent)
            return;

        // The contract service hears about the win first. If a reward event is ready, processing
        // waits for its completion callback and the flow stays in NodeContent meanwhile; otherwise
        // the result is processed at once.
        _eventContractService?.HandleBattleCompleted(BattleResult.Won);
        if (_winBattleEvent != null && _winBattleEvent.IsReady)
        {
            _winBattleEvent.Begin(CompleteWonBattle);
            return;
        }

        Debug.LogWarning("[LocationFlow] WinBattleEvent не назначен или не готов — награда пропущена.", this);
        CompleteWonBattle();
    }

    private void CompleteWonBattle()
    {
        var result = new NodeContentResult
        {
            Request = _activeRequest,
            ContentType = _activeContentType,
            BattleResult = BattleResult.Won
        };

        ProcessNodeResult(result);
    }

    private void OnBattleLost()
    {
        if (_currentState != LocationFlowState.NodeContent)
            return;

        _eventContractService?.HandleBattleCompleted(BattleResult.Lost);
        // The loss runs as a coroutine so the presentation delays can pass before Sinfulness
        // changes and the flow moves on.
        _battleLossRoutine = StartCoroutine(ProcessBattleLossSequence());
    }

    private System.Collections.IEnumerator ProcessBattleLossSequence()
    {
        var result = new NodeContentResult
        {
            Request = _activeRequest,
            ContentType = _activeContentType,
            BattleResult = BattleResult.Lost
        };

        // Entering NodeResult at once makes the state guards drop any further win, loss, concede
        // or event signal during the waits.
        TransitionTo(LocationFlowState.NodeResult);
        LocationEvents.InvokeBattleLossPresentationRequested();

        // Realtime waits still advance when Time.timeScale is zero.
        if (_lossCameraSettleDelay > 0f)
            yield return new WaitForSecondsRealtime(_lossCameraSettleDelay);

        bool runContinues;
        // Outside sandbox mode a boss loss empties Sinfulness and ends the run outright. Any other
        // loss goes through LoseSin, which reports whether the run survives.
        if (_activeContentType == NodeContentType.Boss && !_returnToMapAfterAnyBattle)
        {
            _runManager?.LoseAllSin();
            runContinues = false;
        }
        else
        {
            runContinues = _runManager != null ? _runManager.LoseSin() : true;
            if (_runManager == null)
                Debug.LogWarning("[LocationFlow] IRunManager не назначен — Греховность не отслеживается, Run продолжается по умолчанию.");
        }

        if (_sinfulnessLossDisplayDuration > 0f)
            yield return new WaitForSecondsRealtime(_sinfulnessLossDisplayDuration);

        // A second chance is tried only when the run would otherwise end, and the service is told
        // whether the loss was to a boss. For example, a boss loss sets runContinues to false; if
        // the contract applies, RestoreSin(1) runs, and when CurrentSinfulness is then above zero
        // the flow returns to the map after the dialogue.
        if (!runContinues && _eventContractService != null &&
            _eventContractService.TryUseSecondChance(
                _activeContentType == NodeContentType.Boss))
        {
            _runManager?.RestoreSin(1);
            runContinues = _runManager == null || _runManager.CurrentSinfulness > 0;
            yield return PlayDialogueAndWait(_secondChanceDialogueId);
        }

        if (runContinues || _returnToMapAfterAnyBattle)
            ReturnToMap();
        else
            TriggerRunFailed();

        // The completion notification is sent after the whole loss presentation.
        LocationEvents.InvokeNodeContentCompleted(result);
        _battleLossRoutine = null;
    }

    private System.Collections.IEnumerator PlayDialogueAndWait(string dialogueId)
    {
        // With no dialogue system or a blank id this waits for nothing. The handler is attached
        // before StartDialogue, so a completion raised during that call is still caught. Only an
        // ordinal match on the id ends the wait, and the finally block detaches the handler when
        // the iterator finishes or is disposed.
        if (_dialogueSystem == null || string.IsNullOrWhiteSpace(dialogueId))
            yield break;

        bool completed = false;
        System.Action<string> handler = completedId =>
        {
            if (string.Equals(completedId, dialogueId, System.StringComparison.Ordinal))
                completed = true;
        };
        _dialogueSystem.OnDialogueCompleted += handler;
        try
        {
            _dialogueSystem.StartDialogue(dialogueId);

            while (!completed)
                yield return null;
        }
        finally
        {
            _dialogueSystem.OnDialogueCompleted -= handler;
        }
    }

    private void OnBattleConceded()
    {
        if (_currentState != LocationFlowState.NodeContent)
            return;

        // A boss cannot be conceded, so the signal is ignored and the flow stays in NodeContent. A
        // conceded normal battle reaches the non-loss branch of ProcessBattleResult and returns to
        // the map without touching Sinfulness.
        if (_activeContentType == NodeContentType.Boss)
        {
            Debug.LogWarning("[LocationFlow] Получен BattleConceded для Boss — уступка боссу недоступна, сигнал проигнорирован.");
            return;
        }

        _eventContractService?.HandleBattleCompleted(BattleResult.Conceded);
        var result = new NodeContentResult
        {
            Request = _activeRequest,
            ContentType = _activeContentType,
            BattleResult = BattleResult.Conceded
        };

        ProcessNodeResult(result);
    }

    private void OnEventCompleted(string nodeId)
    {
        if (_currentState != LocationFlowState.NodeContent)
            return;

        // The result has no battle outcome, so the default branch of ProcessNodeResult returns to
        // the map.
        var result = new NodeContentResult
        {
            Request = _activeRequest,
            ContentType = _activeContentType,
            BattleResult = null
        };

        ProcessNodeResult(result);
    }

    // ========================
    // UNITY LIFECYCLE
    // ========================

    private void Awake()
    {
        // Interfaces are resolved here, before Start may call BeginLocation. The battle session is
        // told that this controller owns its lifecycle as soon as it is found.
        if (_dialogueSystemRef != null && _dialogueSystemRef is IDialogueSystem ds)
            _dialogueSystem = ds;
        if (_runManagerRef != null && _runManagerRef is IRunManager rm)
            _runManager = rm;
        if (_battleSessionRef != null && _battleSessionRef is IBattleSession battleSession)
        {
            _battleSession = battleSession;
            _battleSession.TakeLifecycleOwnership();
        }
        if (_eventContractServiceRef != null && _eventContractServiceRef is IEventContractService contractService)
            _eventContractService = contractService;
        if (_winBattleEventRef != null && _winBattleEventRef is IWinBattleEvent winBattleEvent)
            _winBattleEvent = winBattleEvent;
    }

    private void Start()
    {
        // Автозапуск для тестирования
        if (_currentLocation != null)
        {
            // The seed comes from _devSeed when it is positive, else from the location's MapSeed
            // when that is positive, else from a random draw. For example, _devSeed 0 with MapSeed
            // 42 gives 42.
            int seed = _devSeed > 0 ? _devSeed : (_currentLocation.MapSeed > 0 ? _currentLocation.MapSeed : UnityEngine.Random.Range(0, 999999));
            BeginLocation(_currentLocation, seed, _isFirstLocation);
        }
        else
        {
            // Without a location the flow stays idle until BeginLocation is called.
            _currentState = LocationFlowState.LoadingLocation;
        }
    }

    private void OnEnable()
    {
        // MapEvents members are static, so each subscription here is removed in OnDisable, which
        // keeps a disabled component from receiving calls.
        MapEvents.OnBattleWon += OnBattleWon;
        MapEvents.OnBattleLost += OnBattleLost;
        MapEvents.OnBattleConceded += OnBattleConceded;
        MapEvents.OnEventCompleted += OnEventCompleted;
    }

    private void OnDisable()
    {
        MapEvents.OnBattleWon -= OnBattleWon;
        MapEvents.OnBattleLost -= OnBattleLost;
        MapEvents.OnBattleConceded -= OnBattleConceded;
        MapEvents.OnEventCompleted -= OnEventCompleted;

        // OnDisable also drops a pending intro listener and stops the loss sequence. A stopped
        // sequence never returns to the map or fails the run.
        if (_dialogueSystem != null)
            _dialogueSystem.OnDialogueCompleted -= OnDialogueCompleted;

        if (_battleLossRoutine != null)
        {
            StopCoroutine(_battleLossRoutine);
            _battleLossRoutine = null;
        }
    }
}
