/*
 * Switches one scene between map, location intro, node dialogue, node interaction and battle
 * presentations in response to LocationEvents, and drives the camera through a CameraManager. Each
 * of these five mode entries sets the mode flags, toggles the battle objects collected once in
 * Awake, pauses or resumes the enemy brains through IBattleBrain, shows or hides the map content's
 * children and tells DialogueEvents whether presentation is available. The view captured on
 * entering the map is the one ShowBattle returns to, and after that return a coroutine applies
 * battle transitions once the flow blend time has passed. During the intro any camera change away
 * from the intro view is forced back, while dialogue focus requests lock view switching and
 * restore the earlier view and permission on release.
 */
using UnityEngine;

/// <summary>
/// Скрипт-дирижёр: переключает сцену между «Картой» и «Боем».
/// Вешается на один объект (например, на MapCanvas или пустой GameObject).
///
/// В режиме КАРТЫ:  MapSystem + MapContent видны, объекты боя скрыты, камера → стол.
/// В режиме БОЯ:    Объекты боя видны, MapContent скрыт, камера → предыдущая сохранённая позиция.
/// </summary>
public class SceneTransitionController : MonoBehaviour
{
    // ==================== СЕКЦИЯ 1: КАМЕРА ====================
    [Header("Camera Manager")]
    [Tooltip("Ссылка на CameraManager (висит на Main Camera). Если пусто — найдёт автоматически.")]
    [SerializeField] private CameraManager _cameraManager;

    // ==================== СЕКЦИЯ 2: КАРТА ====================
    [Header("Map System")]
    [Tooltip("Корневой объект MapSystem (Canvas + всё содержимое).")]
    [SerializeField] private GameObject _mapSystem;

    /// <summary>
    /// The container itself is kept active; visibility is switched on each of its direct children
    /// in SetMapContentVisible.
    /// </summary>
    [Tooltip("Контейнер MapContent внутри MapSystem (узлы + рёбра + скролл).")]
    [SerializeField] private GameObject _mapContent;

    [Tooltip("Ссылка на контроллер карты.")]
    [SerializeField] private MapController _mapController;

    // ==================== СЕКЦИЯ 3: ОБЪЕКТЫ БОЯ ====================
    [Header("Battle Objects — Characters")]
    [Tooltip("Только объект руки игрока. Корневой Player должен оставаться активным, поскольку содержит камеры и runtime-системы.")]
    [SerializeField] private GameObject _playerHand;
    /// <summary>
    /// Not part of the battle objects list, so no mode hides it; EnsureEnemyVisible only ever turns
    /// it on.
    /// </summary>
    [Tooltip("Объект врага.")]
    [SerializeField] private GameObject _enemyCharacter;
    /// <summary>
    /// Every non-null entry must implement IBattleBrain; entries that do not are reported with an
    /// error and skipped, so they keep running in every mode.
    /// </summary>
    [Tooltip("Компоненты логики врага. Вне боя они сбрасываются и приостанавливаются без скрытия EnemyCharacter.")]
    [SerializeField] private MonoBehaviour[] _enemyBrains;

    [Header("Battle Objects — Decks")]
    [Tooltip("Колода дополнительных карт.")]
    [SerializeField] private GameObject _extensionDeck;
    [Tooltip("Колода душ.")]
    [SerializeField] private GameObject _soulsDeck;
    [Tooltip("Кладбище выбывших карт.")]
    [SerializeField] private GameObject _deadCardsDeck;
    [Tooltip("Позиция ожидания карт.")]
    [SerializeField] private GameObject _cardWaitPosition;

    [Header("Battle Objects — UI")]
    [Tooltip("Кнопка начала хода.")]
    [SerializeField] private GameObject _startTurnButton;
    /// <summary>
    /// Looked up again in ShowMap if still missing, and PrepareForMap is called on it each time the
    /// map is entered.
    /// </summary>
    [Tooltip("Контроллер рычага автобоя. Если не задан, находится автоматически, включая неактивные объекты.")]
    [SerializeField] private LeverController _leverController;
    [Tooltip("Кнопка муллигана.")]
    [SerializeField] private GameObject _mulliganButton;
    [Tooltip("Холдер слотов.")]
    [SerializeField] private GameObject _slotsHolder;
    [Tooltip("Статистика стола.")]
    [SerializeField] private GameObject _tableStatsHolder;
    [Tooltip("Глобальная статистика.")]
    [SerializeField] private GameObject _statsHolder;

    [Header("Battle Objects — Environment")]
    [Tooltip("Объект окружения (3D-декорации).")]
    [SerializeField] private GameObject _environment;
    [Tooltip("Глобальный Volume (постпроцессинг).")]
    [SerializeField] private GameObject _globalVolume;
    [Tooltip("Направленный свет.")]
    [SerializeField] private Light _directionalLight;

    /// <summary>
    /// Merged into the battle objects list only in BuildBattleObjectsList, which runs in Awake, so
    /// changes made later are not hidden or shown.
    /// </summary>
    [Header("Battle Objects — Extra")]
    [Tooltip("Дополнительные объекты боя, которые нужно скрывать.")]
    [SerializeField] private System.Collections.Generic.List<GameObject> _additionalBattleObjects = new System.Collections.Generic.List<GameObject>();

    /// <summary>
    /// Turned on after the battle objects are hidden, so an object listed both here and among the
    /// battle objects ends up visible in intro and node dialogue.
    /// </summary>
    [Header("Location Intro")]
    [Tooltip("Objects visible during the location intro, for example EnemyCharacter.")]
    [SerializeField] private System.Collections.Generic.List<GameObject> _introVisibleObjects = new System.Collections.Generic.List<GameObject>();

    /// <summary>
    /// Shared by the intro, node dialogue and the intro camera guard in OnCameraChanged.
    /// </summary>
    [Tooltip("Camera view used while the location intro dialogue is active.")]
    [SerializeField] private CameraManager.CameraView _introCameraView = CameraManager.CameraView.Return;


    // ==================== ВНУТРЕННИЕ ПЕРЕМЕННЫЕ ====================
    private bool _isMapMode;
    /// <summary>
    /// Set true only by ShowIntro; every other mode entry clears it, which lifts the camera guard.
    /// </summary>
    private bool _isIntroMode;
    /// <summary>
    /// Captured in ShowMap before the camera moves to the table, so ShowBattle can return to the
    /// view the player had in battle.
    /// </summary>
    private CameraManager.CameraView _savedView;
    /// <summary>
    /// Handle to the pending switch to battle transitions, kept so that any mode that takes over
    /// the camera can stop it before it fires.
    /// </summary>
    private Coroutine _battleTransitionProfileRoutine;
    /// <summary>
    /// These three fields snapshot the camera only on the first focus request; later requests
    /// before a release leave the snapshot alone, so the release returns to the state before any
    /// dialogue focus.
    /// </summary>
    private bool _dialogueFocusActive;
    private bool _dialogueFocusPreviousCanSwitch;
    private CameraManager.CameraView _dialogueFocusReturnView;
    private DialogueManager _dialogueManager;

    // ==================== ПОЛЯ ====================
    private readonly System.Collections.Generic.List<GameObject> _battleObjects = new System.Collections.Generic.List<GameObject>();
    /// <summary>
    /// True only after ShowMap until another mode is entered; HideMapContent does not change it.
    /// </summary>
    public bool IsMapMode => _isMapMode;

    // ==================== ЖИЗНЕННЫЙ ЦИКЛ ====================

    private void Awake()
    {
        // The battle list is built first so the mode calls made through later events work on a
        // complete list.
        BuildBattleObjectsList();
        ResolveCameraManager();
        ResolveDialogueManager();
        ResolveLeverController();
        EnsureEnemyVisible();
    }

    private void OnEnable()
    {
        LocationEvents.OnIntroShowRequested += OnIntroShowRequested;
        LocationEvents.OnMapShowRequestedWithOptions += OnMapShowRequested;
        LocationEvents.OnMapHideRequested += OnMapHideRequested;
        LocationEvents.OnBattleShowRequested += OnBattleShowRequested;
        LocationEvents.OnNodeDialogueShowRequested += OnNodeDialogueShowRequested;
        LocationEvents.OnNodeInteractionShowRequested += OnNodeInteractionShowRequested;
        LocationEvents.OnBattleLossPresentationRequested += OnBattleLossPresentationRequested;
        GameEvents.OnCameraChanged += OnCameraChanged;
        DialogueEvents.OnPresentationFocusRequested += OnDialogueFocusRequested;
        DialogueEvents.OnPresentationFocusReleased += OnDialogueFocusReleased;
    }

    private void OnDisable()
    {
        LocationEvents.OnIntroShowRequested -= OnIntroShowRequested;
        LocationEvents.OnMapShowRequestedWithOptions -= OnMapShowRequested;
        LocationEvents.OnMapHideRequested -= OnMapHideRequested;
        LocationEvents.OnBattleShowRequested -= OnBattleShowRequested;
        LocationEvents.OnNodeDialogueShowRequested -= OnNodeDialogueShowRequested;
        LocationEvents.OnNodeInteractionShowRequested -= OnNodeInteractionShowRequested;
        LocationEvents.OnBattleLossPresentationRequested -= OnBattleLossPresentationRequested;
        GameEvents.OnCameraChanged -= OnCameraChanged;
        DialogueEvents.OnPresentationFocusRequested -= OnDialogueFocusRequested;
        DialogueEvents.OnPresentationFocusReleased -= OnDialogueFocusReleased;
        // The focus snapshot is dropped without restoring the camera, so a release arriving after
        // re-enable is ignored.
        _dialogueFocusActive = false;
        // Stops a pending battle-transition switch so it cannot fire while this component is not
        // listening.
        CancelBattleTransitionProfileRoutine();
    }

    // ==================== ПУБЛИЧНЫЕ МЕТОДЫ ====================

    /// <summary>
    /// Показать карту: камера → стол, выключаем объекты боя, показываем содержимое карты.
    /// </summary>
    public void ShowMap(bool preserveCurrentCamera = false)
    {
        _isIntroMode = false;
        _isMapMode = true;
        // Looked up here as well as in Awake, since the search includes inactive objects and it
        // may have been absent earlier.
        ResolveLeverController();
        _leverController?.PrepareForMap();

        // Сохраняем текущий вид камеры перед переключением
        if (_cameraManager != null)
        {
            // Saved before ForceMoveToTable below; for example, a battle view saved here is where
            // ShowBattle moves the camera back to.
            _savedView = _cameraManager.CurrentView;
        }

        // 1. Выключаем основные объекты боя
        SetBattleObjectsActive(false);
        SetEnemyBrainsActive(false);
        // The map is the only mode that disables dialogue presentation; every other mode entry
        // enables it.
        DialogueEvents.SetPresentationAvailable(false);

        // 2. Камера на стол
        if (_cameraManager != null)
        {
            // A battle-transition switch still pending from a recent ShowBattle is cancelled so
            // the map keeps flow transitions.
            CancelBattleTransitionProfileRoutine();
            _cameraManager.UseFlowTransitions();
            _cameraManager.SwitchToNormalMode();
            _cameraManager.CanSwitchView = true;
            // With preserveCurrentCamera the camera stays where it is and only the mode and
            // switching rules change.
            if (!preserveCurrentCamera)
            {
                _cameraManager.ForceMoveToTable();
            }
        }

        // 3. MapSystem показываем
        if (_mapSystem != null) _mapSystem.SetActive(true);

        // 4. MapContent показываем
        SetMapContentVisible(true);

        // 5. MapController ShowMap
        if (_mapController != null) _mapController.ShowMap();

        Debug.Log("[SceneTransition] → Карта");
    }

    /// <summary>
    /// Show location intro: map shell, intro camera and configured non-combat objects.
    /// </summary>
    public void ShowIntro()
    {
        _isIntroMode = true;
        _isMapMode = false;

        // The map shell is reactivated if it was turned off, but only its content children are
        // hidden, so its background stays visible.
        if (_mapSystem != null && !_mapSystem.activeSelf)
        {
            _mapSystem.SetActive(true);
        }

        SetMapContentVisible(false);
        SetBattleObjectsActive(false);
        SetEnemyBrainsActive(false);

        // Runs after the battle objects are hidden; see the note on the intro object list for
        // overlapping entries.
        foreach (GameObject obj in _introVisibleObjects)
        {
            if (obj != null)
            {
                obj.SetActive(true);
            }
        }

        DialogueEvents.SetPresentationAvailable(true);

        if (_cameraManager != null)
        {
            CancelBattleTransitionProfileRoutine();
            _cameraManager.UseFlowTransitions();
            // Once the intro mode flag is set, OnCameraChanged holds the camera on this view.
            _cameraManager.ForceMoveTo(_introCameraView);
        }

        Debug.Log("[SceneTransition] -> Location Intro");
    }

    private void OnMapShowRequested(bool preserveCurrentCamera)
    {
        ShowMap(preserveCurrentCamera);
    }

    private void OnIntroShowRequested()
    {
        ShowIntro();
    }

    private void OnCameraChanged(CameraManager.CameraView view)
    {
        // A change to the intro view itself passes, so a forced move back ends the guard; for
        // example, a switch to the table during the intro is sent straight back to the intro view.
        if (_isIntroMode && view != _introCameraView)
        {
            _cameraManager?.ForceMoveTo(_introCameraView);
        }
    }

    private void OnMapHideRequested()
    {
        HideMapContent();
    }

    private void OnBattleShowRequested()
    {
        ShowBattle();
    }

    /// <summary>
    /// Same layout as the intro but with intro mode off, so the camera is not held and view
    /// switching is allowed.
    /// </summary>
    private void OnNodeDialogueShowRequested()
    {
        _isIntroMode = false;
        _isMapMode = false;

        if (_mapSystem != null && !_mapSystem.activeSelf)
        {
            _mapSystem.SetActive(true);
        }

        SetMapContentVisible(false);
        SetBattleObjectsActive(false);
        SetEnemyBrainsActive(false);

        foreach (GameObject obj in _introVisibleObjects)
        {
            if (obj != null)
            {
                obj.SetActive(true);
            }
        }

        DialogueEvents.SetPresentationAvailable(true);

        if (_cameraManager != null)
        {
            CancelBattleTransitionProfileRoutine();
            _cameraManager.UseFlowTransitions();
            _cameraManager.SwitchToNormalMode();
            _cameraManager.CanSwitchView = true;
            // Resolved lazily here because the manager is searched for only when first needed,
            // including inactive objects.
            ResolveDialogueManager();
            // With no DialogueManager found the camera moves to the intro view; it stays put only
            // when the manager asks to keep the current camera.
            if (_dialogueManager == null
                || !_dialogueManager.KeepCurrentCameraForEventDialogue)
            {
                _cameraManager.ForceMoveTo(_introCameraView);
            }
        }
    }

    /// <summary>
    /// Like node dialogue but without the intro objects and without moving the camera, so the
    /// current view is kept.
    /// </summary>
    private void OnNodeInteractionShowRequested()
    {
        _isIntroMode = false;
        _isMapMode = false;

        if (_mapSystem != null && !_mapSystem.activeSelf)
        {
            _mapSystem.SetActive(true);
        }

        SetMapContentVisible(false);
        SetBattleObjectsActive(false);
        SetEnemyBrainsActive(false);
        DialogueEvents.SetPresentationAvailable(true);

        if (_cameraManager != null)
        {
            CancelBattleTransitionProfileRoutine();
            _cameraManager.UseFlowTransitions();
            _cameraManager.CanSwitchView = true;
        }
    }

    private void OnDialogueFocusRequested(DialogueFocusRequest request)
    {
        // Requests that are null or already handled are ignored, and nothing is recorded without a
        // camera manager.
        if (request == null || request.Handled || _cameraManager == null)
        {
            return;
        }

        if (!_dialogueFocusActive)
        {
            _dialogueFocusReturnView = _cameraManager.CurrentView;
            _dialogueFocusPreviousCanSwitch = _cameraManager.CanSwitchView;
            _dialogueFocusActive = true;
        }

        // Marked handled, switching locked, and the camera sent to the return view.
        request.Handled = true;
        _cameraManager.CanSwitchView = false;
        _cameraManager.ForceMoveToReturn();
    }

    private void OnDialogueFocusReleased()
    {
        if (!_dialogueFocusActive)
        {
            return;
        }

        // Cleared before the camera check so the focus state does not stick when there is no
        // camera manager.
        _dialogueFocusActive = false;

        if (_cameraManager == null)
        {
            return;
        }

        _cameraManager.ForceMoveTo(_dialogueFocusReturnView);
        // Restores the permission captured by the first focus request, not the value that was in
        // force just before this release.
        _cameraManager.CanSwitchView = _dialogueFocusPreviousCanSwitch;
    }

    private void OnBattleLossPresentationRequested()
    {
        // Reuses the node dialogue layout and then locks view switching, overriding the permission
        // that call granted.
        OnNodeDialogueShowRequested();
        if (_cameraManager != null)
        {
            _cameraManager.CanSwitchView = false;
        }
    }

    private void ScheduleBattleTransitionProfile()
    {
        // Cancelling first keeps at most one pending switch, so repeated ShowBattle calls restart
        // the wait.
        CancelBattleTransitionProfileRoutine();
        _battleTransitionProfileRoutine = StartCoroutine(RestoreBattleTransitionProfile());
    }

    private System.Collections.IEnumerator RestoreBattleTransitionProfile()
    {
        // Waits the flow blend duration in real time, so a paused time scale does not stall it;
        // with no delay or no camera manager it completes at once inside StartCoroutine.
        float delay = _cameraManager != null ? _cameraManager.FlowBlendDuration : 0f;
        if (delay > 0f)
        {
            yield return new WaitForSecondsRealtime(delay);
        }

        _cameraManager?.UseBattleTransitions();
        // Clearing the handle lets the cancel method skip a finished coroutine.
        _battleTransitionProfileRoutine = null;
    }

    private void CancelBattleTransitionProfileRoutine()
    {
        if (_battleTransitionProfileRoutine == null)
        {
            return;
        }

        StopCoroutine(_battleTransitionProfileRoutine);
        _battleTransitionProfileRoutine = null;
    }

    /// <summary>
    /// Показать бой: камера → предыдущая позиция, включаем объекты боя, скрываем содержимое карты.
    /// </summary>
    public void ShowBattle()
    {
        _isIntroMode = false;
        _isMapMode = false;

        // Если MapSystem был деактивирован — включаем обратно
        if (_mapSystem != null && !_mapSystem.activeSelf)
        {
            _mapSystem.SetActive(true);
        }

        // 1. MapContent скрываем
        SetMapContentVisible(false);

        // 2. Камера возвращается на предыдущую позицию
        if (_cameraManager != null)
        {
            // The return move uses flow transitions; the scheduled coroutine applies battle
            // transitions after the blend.
            _cameraManager.UseFlowTransitions();
            _cameraManager.ForceMoveTo(_savedView);
            ScheduleBattleTransitionProfile();
        }

        // 3. Объекты боя включаем
        SetBattleObjectsActive(true);
        // Brains resume in the same call that reactivates the battle objects.
        SetEnemyBrainsActive(true);
        DialogueEvents.SetPresentationAvailable(true);

        Debug.Log("[SceneTransition] → Бой");
    }

    /// <summary>
    /// Принудительное переключение: true = карта, false = бой.
    /// </summary>
    public void ForceSetMode(bool mapMode)
    {
        // The map branch uses the default, so the camera is always forced to the table.
        if (mapMode) ShowMap(); else ShowBattle();
    }

    /// <summary>
    /// Скрыть MapContent (узлы + рёбра), оставить только фон карты.
    /// Используется когда открывается дорожное событие (EventPanel).
    /// </summary>
    public void HideMapContent()
    {
        // Only the content children are hidden; mode flags, battle objects and camera stay as they
        // are.
        SetMapContentVisible(false);
        Debug.Log("[SceneTransition] MapContent скрыт (EventPanel виден)");
    }

    // ==================== НАХОДКА СКРИПТОВ ====================

    private void ResolveCameraManager()
    {
        // An inspector reference takes priority over the lookup on Camera.main.
        if (_cameraManager != null) return;

        Camera cam = Camera.main;
        if (cam != null)
        {
            _cameraManager = cam.GetComponent<CameraManager>();
        }

        if (_cameraManager == null)
        {
            Debug.LogWarning("[SceneTransition] CameraManager не найден на Main Camera!");
        }
    }

    private void ResolveDialogueManager()
    {
        if (_dialogueManager == null)
        {
            _dialogueManager = FindAnyObjectByType<DialogueManager>(FindObjectsInactive.Include);
        }
    }

    private void ResolveLeverController()
    {
        if (_leverController != null)
        {
            return;
        }

        _leverController = FindAnyObjectByType<LeverController>(FindObjectsInactive.Include);
        if (_leverController == null)
        {
            Debug.LogWarning("[SceneTransition] LeverController не найден; проверка положения рычага пропущена.");
        }
    }

    // ==================== ВНУТРЕННИЕ МЕТОДЫ ====================

    private void BuildBattleObjectsList()
    {
        // Cleared first so a rebuild does not duplicate entries.
        _battleObjects.Clear();

        // The enemy character is left out, so it stays visible in every mode.
        GameObject[] objects = {
            _playerHand, _extensionDeck, _soulsDeck, _deadCardsDeck,
            _cardWaitPosition,
            _startTurnButton, _mulliganButton, _slotsHolder, _tableStatsHolder,
            _statsHolder, _environment, _globalVolume,
        };

        foreach (GameObject obj in objects)
        {
            // Nulls and duplicates are skipped; an object assigned both to a field here and to the
            // additional list is added once.
            if (obj != null && !_battleObjects.Contains(obj))
            {
                _battleObjects.Add(obj);
            }
        }

        // The additional objects go through the same null and duplicate filter as the fixed
        // fields.
        foreach (GameObject obj in _additionalBattleObjects)
        {
            if (obj != null && !_battleObjects.Contains(obj))
            {
                _battleObjects.Add(obj);
            }
        }
    }

    private void SetBattleObjectsActive(bool active)
    {
        foreach (GameObject obj in _battleObjects)
        {
            // Entries can compare equal to null after destruction, even though the list was
            // filtered when built.
            if (obj == null) continue;
            obj.SetActive(active);
        }
    }

    private void EnsureEnemyVisible()
    {
        if (_enemyCharacter != null && !_enemyCharacter.activeSelf)
        {
            _enemyCharacter.SetActive(true);
        }
    }

    private void SetEnemyBrainsActive(bool active)
    {
        // Pausing or resuming brains also makes the enemy body visible, so the enemy shows in
        // every mode and only its logic changes.
        EnsureEnemyVisible();

        if (_enemyBrains == null)
        {
            return;
        }

        foreach (MonoBehaviour component in _enemyBrains)
        {
            if (component == null)
            {
                continue;
            }

            if (component is IBattleBrain battleBrain)
            {
                battleBrain.SetBrainActive(active);
                continue;
            }

            // The component is passed as context so the log entry points at the misconfigured
            // object.
            Debug.LogError(
                $"[SceneTransition] '{component.name}' does not implement IBattleBrain.",
                component);
        }
    }

    private void SetMapContentVisible(bool visible)
    {
        if (_mapContent == null) return;

        // The container is forced active so the children's active flags take effect; for example,
        // hiding leaves the container active and each direct child inactive.
        if (!_mapContent.activeSelf)
        {
            _mapContent.SetActive(true);
        }

        foreach (Transform child in _mapContent.transform)
        {
            child.gameObject.SetActive(visible);
        }
    }
}
