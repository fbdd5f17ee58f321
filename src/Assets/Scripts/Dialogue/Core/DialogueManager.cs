using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class DialogueManager : MonoBehaviour, IDialogueSystem
{
    private const int TypingVoiceCount = 3;

    [Header("Dialogue DB")]
    [Tooltip("Массив баз данных диалогов (каждая привязана к демону).")]
    [SerializeField] private DialogueDatabaseSO[] _databases;

    [Tooltip("Опциональный источник контекста (например, состояние боя).")]
    [SerializeField] private MonoBehaviour _contextProviderSource;

    [Tooltip("ID демона, используемый по умолчанию, если текущий не найден.")]
    [SerializeField] private string _fallbackDemonId = "limba";

    [Header("Presentation")]
    [Tooltip("Скорость печати символов в секунду.")]
    [SerializeField, Min(1f)] private float _charactersPerSecond = 35f;

    [Tooltip("Максимальное количество обычных (не MustPlay) реплик в очереди.")]
    [SerializeField, Min(0)] private int _standardQueueLimit = 1;

    [Tooltip("Минимальная задержка между Low-приоритетными репликами (сек).")]
    [SerializeField, Min(0f)] private float _lowPriorityRateLimitSeconds = 15f;

    [Tooltip("Включить логирование в консоль.")]
    [SerializeField] private bool _debugLogs = true;

    [Tooltip("Вероятность необязательной реплики Small Talk при возврате на карту.")]
    [SerializeField, Range(0f, 1f)] private float _smallTalkChance = 0.1f;
    [Tooltip("Задержка перед принудительным завершением анимации на случай, если она сама не завершается")]
    [SerializeField, Min(0.1f)] private float _animationExitTimeout = 2f;

    [Header("Typewriter Audio")]
    [Tooltip("Короткий звук, проигрываемый при появлении каждой буквы или цифры. Пустое поле отключает звук печати.")]
    [SerializeField] private AudioClip _typingSound;

    [Tooltip("Громкость звука печати относительно общей громкости SFX.")]
    [SerializeField, Range(0f, 1f)] private float _typingSoundVolume = 0.35f;

    [Tooltip("Минимальный множитель высоты тона для отдельной буквы.")]
    [SerializeField, Range(0.5f, 2f)] private float _typingPitchMin = 0.95f;

    [Tooltip("Максимальный множитель высоты тона для отдельной буквы.")]
    [SerializeField, Range(0.5f, 2f)] private float _typingPitchMax = 1.05f;

    [Header("Automatic Dialogue Camera")]
    [Tooltip("Автоматически переводить камеру на персонажа перед диалогом и возвращать предыдущий ракурс после него.")]
    [SerializeField] private bool _automaticCameraFocusEnabled = true;
    [Tooltip("Во время диалогов узловых событий сохранять текущий ракурс и не переводить камеру на персонажа.")]
    [SerializeField] private bool _keepCameraViewDuringEvents = true;
    [Tooltip("Переводить камеру для вступления в бой и вступления босса.")]
    [SerializeField] private bool _focusDuringBattleIntro = true;
    [Tooltip("Переводить камеру во время начального мулигана.")]
    [SerializeField] private bool _focusDuringOpeningMulligan = true;
    [Tooltip("Переводить камеру во время активной фазы игрока: установка карт, награды и idle-реплики.")]
    [SerializeField] private bool _focusDuringPlayerActive = true;
    [Tooltip("Переводить камеру, когда фаза диалога ещё не определена. Не рекомендуется для боевых реакций.")]
    [SerializeField] private bool _focusDuringUnspecifiedPhase = false;
    [Tooltip("Переводить камеру во время обязательного выбора источника добора после автобоя. Обычно следует оставить выключенным.")]
    [SerializeField] private bool _focusDuringDrawChoice = false;
    [Tooltip("Переводить камеру во время решения о ничьей. Обычно камерой уже владеет BattleConcessionController.")]
    [SerializeField] private bool _focusDuringConcessionDecision = false;
    [Tooltip("Переводить камеру во время отдельной фазы выбора награды.")]
    [SerializeField] private bool _focusDuringRewardChoice = false;
    [Tooltip("Переводить камеру во время выбора пути на карте.")]
    [SerializeField] private bool _focusDuringSectionPathChoice = false;
    [Tooltip("Переводить камеру во время выбора в событии.")]
    [SerializeField] private bool _focusDuringEventChoice = false;

    [Header("Optional Chatter Budget")]
    [Tooltip("Максимум необязательных Low/Disposable реплик за один ход. Ноль полностью отключает их в бою.")]
    [SerializeField, Min(0)] private int _maxOptionalLinesPerTurn = 1;
    [Tooltip("Максимум необязательных Low/Disposable реплик за один бой. Ноль полностью отключает их в бою.")]
    [SerializeField, Min(0)] private int _maxOptionalLinesPerBattle = 3;
    [Tooltip("Базовый шанс реакции для необязательных боевых событий, не перечисленных отдельно.")]
    [SerializeField, Range(0f, 1f)] private float _optionalReactionChance = 0.2f;
    [Tooltip("Шанс показать одну обычную реакцию после автофазы. Проверяется один раз за ход; важные High/Preserve/MustPlay реплики не ограничиваются.")]
    [SerializeField, Range(0f, 1f)] private float _postAutoBattleReactionChance = 0.25f;
    [Tooltip("Минимальный cooldown одной и той же необязательной реплики, даже если в DB указано меньше.")]
    [SerializeField, Min(0f)] private float _optionalLineCooldownSeconds = 30f;
    [Tooltip("Шанс необязательной реакции на установленную карту.")]
    [SerializeField, Range(0f, 1f)] private float _cardPlayedChance = 0.2f;
    [Tooltip("Шанс необязательной реакции на добор карты или душ.")]
    [SerializeField, Range(0f, 1f)] private float _drawChance = 0.15f;
    [Tooltip("Шанс необязательной реакции на получение душ.")]
    [SerializeField, Range(0f, 1f)] private float _soulRewardChance = 0.2f;
    [Tooltip("Шанс необязательной реплики при бездействии игрока.")]
    [SerializeField, Range(0f, 1f)] private float _playerIdleChance = 0.25f;

    private DialogueBubbleView _view;
    private DialogueManager.DialogueRequest _active;
    private readonly Queue<DialogueManager.DialogueRequest> _queue = new Queue<DialogueManager.DialogueRequest>();
    private readonly HashSet<string> _perBattlePlayed = new HashSet<string>();
    private readonly HashSet<string> _perRunPlayed = new HashSet<string>();
    private readonly Dictionary<string, float> _lastPlayedAt = new Dictionary<string, float>();
    private readonly HashSet<string> _metDemonsThisRun = new HashSet<string>();

    private string _activeDemonId;
    private bool _isBossBattle;
    private bool _firstMeetingThisRun;
    private string _lastLineId;
    /// <summary>
    /// Negative infinity lets the first Low line pass the rate limit.
    /// </summary>
    private float _lastLowPriorityAt = float.NegativeInfinity;
    private DialoguePresentationMode _presentationMode;
    private bool _reactivePresentationAvailable = true;
    private bool _reactionWindowConsumed;
    private int _presentationGeneration;
    private bool _currentGenerationOnly;
    private bool _gamePaused;
    private bool _presentationFocusOwned;

    private bool _waitingForAnimationExit;
    private Coroutine _animationExitTimeoutRoutine;

    private int _optionalLinesThisBattle;
    private int _optionalLinesThisTurn;
    /// <summary>
    /// -1 ensures the first positive turn resets the per-turn counter.
    /// </summary>
    private int _optionalBudgetTurn = -1;
    private int _postAutoReactionDecisionTurn = -1;
    private bool _postAutoReactionAllowed;
    private bool _isEventNodeActive;

    private IDialogueContextProvider ContextProvider => _contextProviderSource as IDialogueContextProvider;
    private readonly List<AudioSource> _fallbackTypingSources = new List<AudioSource>();
    private int _nextFallbackTypingSource;

    public bool IsPlaying => _active != null;
    /// <summary>
    /// Optional chatter never blocks gameplay input.
    /// </summary>
    public bool BlocksGameplayInput => _active != null && !IsOptionalChatter(_active);
    public bool HasPendingPresentation
    {
        get
        {
            foreach (DialogueManager.DialogueRequest request in _queue)
            {
                if (request?.Line == null)
                {
                    continue;
                }

                if (IsMustPlay(request))
                {
                    return true;
                }

                // Checks run on an enriched clone, so reading this property never changes a queued
                // context.
                DialogueContext ctx = Enrich(request.Context?.Clone() ?? new DialogueContext());
                if (request.Line.Matches(ctx) && CanPlay(request.Line))
                {
                    return true;
                }
            }

            return false;
        }
    }

    public DialoguePresentationMode PresentationMode => _presentationMode;
    public bool KeepCurrentCameraForEventDialogue => _keepCameraViewDuringEvents && _isEventNodeActive;
    public event System.Action<string> OnDialogueCompleted;
    public event System.Action<DialogueLineData, DialogueContext> OnLineCompleted;

    private void Awake()
    {
        // Creates the fallback demon's bubble so StartDialogue has a view before any demon setup.
        CreateBubbleForDemon(_fallbackDemonId);
    }

    private void OnEnable()
    {
        DialogueEvents.OnTrigger += HandleTrigger;
        DialogueEvents.OnPresentationAvailabilityChanged += HandlePresentationAvailabilityChanged;
        DialogueEvents.OnPresentationModeChanged += HandlePresentationModeChanged;
        DialogueEvents.OnReactivePresentationAvailabilityChanged += HandleReactivePresentationAvailabilityChanged;
        DialogueEvents.OnAnimationExitCompleted += HandleAnimationExitCompleted;

        LocationEvents.OnDemonSetupRequested += HandleDemonSetup;
        LocationEvents.OnLocationStarted += HandleLocationStarted;
        LocationEvents.OnNodeContentStarted += HandleNodeContentStarted;
        LocationEvents.OnMapShowRequested += HandleMapShown;
        LocationEvents.OnRunFailed += ResetRunMemory;

        MapEvents.OnBattleStarted += HandleBattleStarted;
        MapEvents.OnBossStarted += HandleBossStarted;
        MapEvents.OnBattleWon += HandleBattleWon;
        MapEvents.OnBattleLost += HandleBattleLost;
        MapEvents.OnBattleConceded += HandleBattleConceded;

        LocationEvents.OnLocationCompleted += HandleKeyGranted;
        GamePauseEvents.OnPauseChanged += HandleGamePauseChanged;
        // Applies the current pause state at once, so enabling mid-pause does not start playback.
        HandleGamePauseChanged(GamePauseEvents.IsPaused);
    }

    private void OnDisable()
    {
        DialogueEvents.OnTrigger -= HandleTrigger;
        DialogueEvents.OnPresentationAvailabilityChanged -= HandlePresentationAvailabilityChanged;
        DialogueEvents.OnPresentationModeChanged -= HandlePresentationModeChanged;
        DialogueEvents.OnReactivePresentationAvailabilityChanged -= HandleReactivePresentationAvailabilityChanged;
        DialogueEvents.OnAnimationExitCompleted -= HandleAnimationExitCompleted;

        LocationEvents.OnDemonSetupRequested -= HandleDemonSetup;
        LocationEvents.OnLocationStarted -= HandleLocationStarted;
        LocationEvents.OnNodeContentStarted -= HandleNodeContentStarted;
        LocationEvents.OnMapShowRequested -= HandleMapShown;
        LocationEvents.OnRunFailed -= ResetRunMemory;

        MapEvents.OnBattleStarted -= HandleBattleStarted;
        MapEvents.OnBossStarted -= HandleBossStarted;
        MapEvents.OnBattleWon -= HandleBattleWon;
        MapEvents.OnBattleLost -= HandleBattleLost;
        MapEvents.OnBattleConceded -= HandleBattleConceded;

        LocationEvents.OnLocationCompleted -= HandleKeyGranted;
        GamePauseEvents.OnPauseChanged -= HandleGamePauseChanged;
        _waitingForAnimationExit = false;
        StopVoiceOutput();
        ReleasePresentationFocus();
        if (_animationExitTimeoutRoutine != null)
        {
            StopCoroutine(_animationExitTimeoutRoutine);
        }
    }

    // ------------------------------------------------------------------ //
    // Контрактные методы IDialogueSystem
    // ------------------------------------------------------------------ //

    public void StartDialogue(string dialogueId)
    {
        // Every early exit raises OnDialogueCompleted so a caller waiting on this id is never left
        // hanging. An empty id is reported as string.Empty.
        if (string.IsNullOrWhiteSpace(dialogueId))
        {
            OnDialogueCompleted?.Invoke(string.Empty);
            return;
        }

        DialogueLineData line = FindLineById(dialogueId);
        if (line == null)
        {
            Debug.LogWarning($"[Dialogue] Реплика '{dialogueId}' отсутствует в DB.");
            OnDialogueCompleted?.Invoke(dialogueId);
            return;
        }

        if (string.IsNullOrWhiteSpace(line.PrototypeText))
        {
            Debug.LogWarning($"[Dialogue] Реплика '{dialogueId}' не содержит текста и пропущена.");
            OnDialogueCompleted?.Invoke(dialogueId);
            return;
        }

        if (_view == null || !_view.isActiveAndEnabled)
        {
            Debug.LogWarning($"[Dialogue] Нет пузыря для реплики '{dialogueId}', она пропущена.");
            OnDialogueCompleted?.Invoke(dialogueId);
            return;
        }

        Submit(new DialogueManager.DialogueRequest
        {
            Line = line,
            Context = Enrich(new DialogueContext { TriggerType = FirstTrigger(line) }),
            ContractDialogueId = dialogueId,
            PresentationGeneration = _presentationGeneration
        });
    }

    public void ResetBattleMemory()
    {
        _perBattlePlayed.Clear();
        ResetOptionalChatterBudget();
    }

    public void ResetRunMemory()
    {
        // _active may be null here. CompleteDropped skips null entries. The list is copied before
        // the queue is cleared, so contract callers are still notified at the end.
        List<DialogueManager.DialogueRequest> dropped = new List<DialogueManager.DialogueRequest>(_queue) { _active };
        _isEventNodeActive = false;
        _waitingForAnimationExit = false;
        _queue.Clear();
        _perBattlePlayed.Clear();
        _perRunPlayed.Clear();
        _lastPlayedAt.Clear();
        _metDemonsThisRun.Clear();
        _lastLineId = null;
        ResetOptionalChatterBudget();
        DialogueEvents.StopPresentation();
        DialogueEvents.RequestMouthMovement(false);
        StopVoiceOutput();
        _view?.HideImmediate();
        _active = null;
        ReleasePresentationFocus();
        ForceClearWaitingState();
        if (_animationExitTimeoutRoutine != null)
        {
            StopCoroutine(_animationExitTimeoutRoutine);
        }
        // Completions are reported last, after all state is cleared, so listeners that start new
        // dialogue begin from a clean state.
        CompleteDropped(dropped);
    }

    // ------------------------------------------------------------------ //
    // Триггер-система (EventBus)
    // ------------------------------------------------------------------ //

    private void HandleTrigger(DialogueContext context)
    {
        context = Enrich(context?.Clone() ?? new DialogueContext());

        List<DialogueLineData> matches = new List<DialogueLineData>();
        foreach (DialogueDatabaseSO db in _databases ?? System.Array.Empty<DialogueDatabaseSO>())
        {
            if (db == null)
            {
                continue;
            }

            foreach (DialogueLineData line in db.Lines)
            {
                if (line != null && line.Matches(context) && CanPlay(line))
                {
                    matches.Add(line);
                }
            }
        }

        // Optional chatter is chosen only when no other line matches this trigger.
        List<DialogueLineData> normalMatches = matches.FindAll(line => !IsOptionalChatter(line));
        DialogueLineData picked = WeightedPick(normalMatches.Count > 0 ? normalMatches : matches);
        if (picked == null)
        {
            Log($"Тишина: trigger={context.TriggerType}, demon={context.DemonId}");
            return;
        }

        // The per-turn post-auto-battle roll is made only for an ordinary reaction that was
        // actually picked.
        if (IsOrdinaryPostAutoBattleReaction(picked, context)
            && !CanShowPostAutoBattleReaction(context))
        {
            Log($"Тишина после автофазы: trigger={context.TriggerType}, turn={context.TurnNumber}");
            return;
        }

        if (IsOptionalChatter(picked) && !CanStartOptionalChatter(context))
        {
            Log($"Тишина по бюджету: trigger={context.TriggerType}, demon={context.DemonId}");
            return;
        }

        Submit(new DialogueManager.DialogueRequest
        {
            Line = picked,
            Context = context,
            PresentationGeneration = _presentationGeneration
        });
    }

    private void HandlePresentationAvailabilityChanged(bool available)
    {
        HandlePresentationModeChanged(
            available ? DialoguePresentationMode.Interactive : DialoguePresentationMode.Suppressed,
            false);
    }

    private void HandlePresentationModeChanged(DialoguePresentationMode mode, bool discardTransient)
    {
        _presentationMode = mode;
        _currentGenerationOnly = discardTransient;
        if (discardTransient)
        {
            // The generation is bumped before discarding, so requests still queued from earlier
            // turns stop being eligible while _currentGenerationOnly holds.
            _presentationGeneration++;
        }

        if (mode == DialoguePresentationMode.ReactionWindow)
        {
            _reactionWindowConsumed = false;
        }

        if (discardTransient)
        {
            DiscardTransientBattleDialogue();
        }

        if (mode == DialoguePresentationMode.Suppressed)
        {
            _waitingForAnimationExit = false;
            _view?.HideImmediate();
            DialogueEvents.StopPresentation();
            DialogueEvents.RequestMouthMovement(false);
            if (_active != null)
            {
                DialogueManager.DialogueRequest request = _active;
                _active = null;
                if (IsMustPlay(request) || request.Line.DeliveryPolicy != DialogueDeliveryPolicy.Disposable)
                {
                    Enqueue(request);
                }
            }

            ReleasePresentationFocus();
            ForceClearWaitingState();
            return;
        }

        // A reaction window allows one line. After a line has shown in it, nothing more plays
        // until the mode changes.
        if (_active == null && (mode != DialoguePresentationMode.ReactionWindow || !_reactionWindowConsumed))
        {
            PlayNext();
        }
    }

    private void HandleReactivePresentationAvailabilityChanged(bool available)
    {
        _reactivePresentationAvailable = available;

        if (!available
            && _active != null
            && !CanPresentInCurrentView(_active))
        {
            DialogueManager.DialogueRequest request = _active;
            // The waiting flag stays set only when the line has an exit animation and
            // StopPresentation returns true. Both conditions are needed, otherwise the queue would
            // stall until the timeout.
            _waitingForAnimationExit = !string.IsNullOrWhiteSpace(request.Line.ExitAnimationId);
            _active = null;
            _view?.HideImmediate();
            _waitingForAnimationExit &= DialogueEvents.StopPresentation();
            DialogueEvents.RequestMouthMovement(false);
            StopVoiceOutput();
            Enqueue(request);
            ReleasePresentationFocus();

            if (_waitingForAnimationExit)
            {
                StartAnimationExitTimeout();
            }
            return;
        }

        if (available && _active == null)
        {
            PlayNext();
        }
    }

    private void HandleGamePauseChanged(bool paused)
    {
        _gamePaused = paused;
        if (_view != null)
        {
            _view.SetPaused(paused);
        }

        if (paused)
        {
            StopTypingSound();
        }

        if (!paused && _active == null)
        {
            PlayNext();
        }
    }

    private void HandleDemonSetup(string demonId)
    {
        DialogueManager.DialogueRequest dropped = _active;
        _waitingForAnimationExit = false;
        DialogueEvents.StopPresentation();
        DialogueEvents.RequestMouthMovement(false);
        StopVoiceOutput();

        if (_active != null)
        {
            _view?.HideImmediate();
            _active = null;
            ReleasePresentationFocus();
        }

        _activeDemonId = string.IsNullOrWhiteSpace(demonId) ? _fallbackDemonId : demonId;
        CreateBubbleForDemon(_activeDemonId);
        ForceClearWaitingState();
        // The dropped line is not re-queued, but a contract caller still gets its completion. A
        // null entry is skipped by CompleteDropped.
        CompleteDropped(new[] { dropped });
    }

    private void HandleLocationStarted(string locationId)
    {
        _isEventNodeActive = false;
        DiscardStaleFlowDialogue(discardAllHints: true);
        string id = string.IsNullOrWhiteSpace(_activeDemonId) ? _fallbackDemonId : _activeDemonId;
        // HashSet.Add returns true only the first time, so only the first location with this demon
        // in a run counts as a first meeting. It relies on HandleDemonSetup having set
        // _activeDemonId before this call.
        _firstMeetingThisRun = _metDemonsThisRun.Add(id);
    }

    private void HandleNodeContentStarted(NodeContentRequest request)
    {
        _isEventNodeActive = request.ContentType == NodeContentType.Event;
        DiscardStaleFlowDialogue(discardAllHints: true);
    }

    private void HandleMapShown()
    {
        _isEventNodeActive = false;
        DiscardStaleFlowDialogue(discardAllHints: false);
        // With a chance of 1 small talk is always raised.
        if (Random.value <= _smallTalkChance)
        {
            DialogueEvents.Raise(Enrich(new DialogueContext { TriggerType = DialogueTriggerType.SmallTalk }));
        }
    }

    private void HandleBattleStarted(int battleIndex)
    {
        _isEventNodeActive = false;
        _isBossBattle = false;
        ResetBattleMemory();
        DialogueEvents.Raise(Enrich(new DialogueContext { TriggerType = DialogueTriggerType.BattleStart }));
    }

    private void HandleBossStarted()
    {
        _isEventNodeActive = false;
        _isBossBattle = true;
        ResetBattleMemory();
        DialogueEvents.Raise(Enrich(new DialogueContext { TriggerType = DialogueTriggerType.BossIntro, IsBossBattle = true }));
    }

    private void HandleBattleWon() =>
        DialogueEvents.Raise(Enrich(new DialogueContext { TriggerType = DialogueTriggerType.BattleWon }));

    private void HandleBattleLost() =>
        DialogueEvents.Raise(Enrich(new DialogueContext { TriggerType = DialogueTriggerType.BattleLost }));

    private void HandleBattleConceded() =>
        DialogueEvents.Raise(Enrich(new DialogueContext { TriggerType = DialogueTriggerType.BattleConceded }));

    private void HandleKeyGranted(string locationId) =>
        DialogueEvents.Raise(Enrich(new DialogueContext { TriggerType = DialogueTriggerType.KeyGranted }));

    // ------------------------------------------------------------------ //
    // Воспроизведение и очередь
    // ------------------------------------------------------------------ //

        private void HandleAdvance()
    {
        // Clicks while paused are ignored, so a line cannot be completed behind the pause menu.
        if (_active == null || _gamePaused)
        {
            return;
        }

        DialogueManager.DialogueRequest request = _active;
        // Cooldowns, one-shot sets and the optional budget are recorded when a line completes, not
        // when it starts. An interrupted or discarded line therefore does not consume them.
        Remember(request);
        _active = null;

        DialogueContext completedContext = request.Context?.Clone();
        OnLineCompleted?.Invoke(request.Line, completedContext);
        DialogueEvents.RaiseLineCompleted(request.Line, completedContext);

        if (!string.IsNullOrEmpty(request.ContractDialogueId))
            OnDialogueCompleted?.Invoke(request.ContractDialogueId);

        DialogueEvents.RaiseDialogueEnded(completedContext);
        ReleasePresentationFocus();
        _waitingForAnimationExit = !string.IsNullOrWhiteSpace(request.Line.ExitAnimationId);
        _waitingForAnimationExit &= DialogueEvents.StopPresentation();
        DialogueEvents.RequestMouthMovement(false);

        if (_waitingForAnimationExit)
        {
            StartAnimationExitTimeout();
            return;
        }

        // In a reaction window the queue is not advanced after a line. The next mode change
        // resumes it.
        if (_presentationMode != DialoguePresentationMode.ReactionWindow)
        {
            PlayNext();
        }
    }

    private void HandleAnimationExitCompleted()
    {
        // Exit-completion events that arrive when nothing is waiting are ignored.
        if (!_waitingForAnimationExit)
        {
            return;
        }
        _waitingForAnimationExit = false;
        if (_animationExitTimeoutRoutine != null)
        {
            StopCoroutine(_animationExitTimeoutRoutine);
            _animationExitTimeoutRoutine = null;
        }
        if (_active == null && _presentationMode != DialoguePresentationMode.ReactionWindow)
        {
            PlayNext();
        }
    }

    private void StartAnimationExitTimeout()
    {
        // Only one timeout runs at a time. A new exit restarts the timer.
        if (_animationExitTimeoutRoutine != null)
        {
            StopCoroutine(_animationExitTimeoutRoutine);
        }
        _animationExitTimeoutRoutine = StartCoroutine(AnimationExitTimeoutCoroutine());
    }

    private IEnumerator AnimationExitTimeoutCoroutine()
    {
        // Uses realtime so the fallback still fires when Time.timeScale is 0. Without it, a
        // missing exit event would block the queue forever.
        yield return new WaitForSecondsRealtime(_animationExitTimeout);
        _animationExitTimeoutRoutine = null;
        if (_waitingForAnimationExit)
        {
            Debug.LogWarning("[Dialogue] Таймаут ожидания анимации выхода, принудительное завершение.");
            _waitingForAnimationExit = false;
            if (_active == null && _presentationMode != DialoguePresentationMode.ReactionWindow)
            {
                PlayNext();
            }
        }
    }

    private void DiscardStaleFlowDialogue(bool discardAllHints)
    {
              bool ActiveIsStale()
        {
            return _active != null
                   && IsStaleForFlow(_active.Context, discardAllHints);
        }
        List<DialogueManager.DialogueRequest> dropped = new List<DialogueManager.DialogueRequest>();
        if (ActiveIsStale())
        {
            dropped.Add(_active);
            _waitingForAnimationExit = !string.IsNullOrWhiteSpace(_active.Line.ExitAnimationId);
            _view?.HideImmediate();
            _waitingForAnimationExit &= DialogueEvents.StopPresentation();
            StopVoiceOutput();
            _active = null;
            DialogueEvents.RequestMouthMovement(false);
            ReleasePresentationFocus();
            if (_waitingForAnimationExit)
            {
                StartAnimationExitTimeout();
            }
        }

        if (_queue.Count > 0)
        {
            List<DialogueManager.DialogueRequest> retained = new List<DialogueManager.DialogueRequest>(_queue.Count);
            while (_queue.Count > 0)
            {
                DialogueManager.DialogueRequest request = _queue.Dequeue();
                if (!IsStaleForFlow(request.Context, discardAllHints))
                {
                    retained.Add(request);
                }
                else
                {
                    dropped.Add(request);
                }
            }

            foreach (DialogueManager.DialogueRequest request in retained)
            {
                _queue.Enqueue(request);
            }
        }

        // Contract completions are reported only after the queue has been rebuilt. A listener that
        // starts new dialogue then sees a consistent queue.
        CompleteDropped(dropped);
        if (_active == null)
        {
            PlayNext();
        }
    }

    private static bool IsStaleForFlow(DialogueContext context, bool discardAllHints)
    {
        // Requests without a context are never considered stale.
        if (context == null)
            return false;

        if (context.TriggerType == DialogueTriggerType.TutorialHint)
        {
            if (discardAllHints)
                return true;

            // With discardAllHints false, as when the map is shown, hints raised during path
            // choice or event choice are kept and all other hints are dropped.
            return context.ActivePhase != DialogueActivePhase.SectionPathChoice
                   && context.ActivePhase != DialogueActivePhase.EventChoice;
        }

        return context.TriggerType == DialogueTriggerType.BattleStart
               || context.TriggerType == DialogueTriggerType.PlayerDrawMain
               || context.TriggerType == DialogueTriggerType.PlayerDrawSoul
               || context.TriggerType == DialogueTriggerType.CardPlayed
               || context.TriggerType == DialogueTriggerType.CreatureDeath
               || context.TriggerType == DialogueTriggerType.SoulRewardGained
               || context.TriggerType == DialogueTriggerType.DemonSoulsLow
                || context.TriggerType == DialogueTriggerType.PlayerSoulsLow
                || context.TriggerType == DialogueTriggerType.ModuleAdvance
                || context.TriggerType == DialogueTriggerType.PlayerIdle
                || context.TriggerType == DialogueTriggerType.ConcedeOffered
                || context.TriggerType == DialogueTriggerType.ConcedeRejected
                || context.TriggerType == DialogueTriggerType.BattleWon
                || context.TriggerType == DialogueTriggerType.BattleLost
                || context.TriggerType == DialogueTriggerType.BattleConceded
                || context.TriggerType == DialogueTriggerType.BossIntro
                || context.TriggerType == DialogueTriggerType.BossPhaseChange
                || context.TriggerType == DialogueTriggerType.CardDamaged;
    }

    private void DiscardTransientBattleDialogue()
    {
          bool ShouldDiscard(DialogueManager.DialogueRequest request)
        {
            // Critical and MustPlay requests always survive. Contract requests are MustPlay, so
            // nothing here needs a completion report. A missing context maps to LocationEnter,
            // which is not transient.
            return request != null
                   && !IsMustPlay(request)
                   && request.Line.Priority != DialoguePriority.Critical
                   && IsTransientBattleTrigger(request.Context?.TriggerType
                       ?? DialogueTriggerType.LocationEnter);
        }
        if (_active != null
            && ShouldDiscard(_active))
        {
            _view?.HideImmediate();
            _active = null;
            DialogueEvents.StopPresentation();
            DialogueEvents.RequestMouthMovement(false);
        }

        if (_queue.Count == 0)
        {
            return;
        }

        List<DialogueManager.DialogueRequest> retained = new List<DialogueManager.DialogueRequest>(_queue.Count);
        while (_queue.Count > 0)
        {
            DialogueManager.DialogueRequest request = _queue.Dequeue();
            if (!ShouldDiscard(request))
            {
                retained.Add(request);
            }
        }

        foreach (DialogueManager.DialogueRequest request in retained)
        {
            _queue.Enqueue(request);
        }
    }

    private static bool IsTransientBattleTrigger(DialogueTriggerType trigger) =>
        trigger == DialogueTriggerType.PlayerDrawMain
        || trigger == DialogueTriggerType.PlayerDrawSoul
        || trigger == DialogueTriggerType.CardPlayed
        || trigger == DialogueTriggerType.CreatureDeath
        || trigger == DialogueTriggerType.SoulRewardGained
        || trigger == DialogueTriggerType.DemonSoulsLow
        || trigger == DialogueTriggerType.PlayerSoulsLow
        || trigger == DialogueTriggerType.ModuleAdvance
        || trigger == DialogueTriggerType.PlayerIdle
        || trigger == DialogueTriggerType.ConcedeRejected
        || trigger == DialogueTriggerType.TutorialHint
        || trigger == DialogueTriggerType.CardDamaged;

    private bool CanPlay(DialogueLineData line)
    {
        if (line == null || string.IsNullOrWhiteSpace(line.Id) || string.IsNullOrWhiteSpace(line.PrototypeText))
        {
            return false;
        }

        // The same line id never plays twice in a row, whatever its cooldown.
        if (line.Id == _lastLineId)
        {
            return false;
        }

        if (line.OneShotScope == DialogueOneShotScope.PerBattle && _perBattlePlayed.Contains(line.Id))
        {
            return false;
        }

        if (line.OneShotScope == DialogueOneShotScope.PerRun && _perRunPlayed.Contains(line.Id))
        {
            return false;
        }

        // For optional chatter the effective cooldown is the larger of the line's value and the
        // inspector minimum. Example: a line set to 10 s with a 30 s minimum waits 30 s.
        float cooldown = IsOptionalChatter(line)
            ? Mathf.Max(line.CooldownSeconds, _optionalLineCooldownSeconds)
            : line.CooldownSeconds;
        if (_lastPlayedAt.TryGetValue(line.Id, out float lastUnscaled) && Time.unscaledTime - lastUnscaled < cooldown)
        {
            return false;
        }

        if (line.Priority == DialoguePriority.Low && Time.unscaledTime - _lastLowPriorityAt < _lowPriorityRateLimitSeconds)
        {
            return false;
        }

        return true;
    }

    private static DialogueLineData WeightedPick(List<DialogueLineData> candidates)
    {
        if (candidates.Count == 0)
        {
            return null;
        }

        float total = 0f;
        foreach (DialogueLineData line in candidates)
        {
            // Negative weights count as 0. If all weights are 0, the pick is uniform.
            total += Mathf.Max(0f, line.Weight);
        }

        if (total <= 0f)
        {
            return candidates[Random.Range(0, candidates.Count)];
        }

        // Example: weights 1 and 3 give a total of 4. A roll of 2.5 drops to 1.5 after the first
        // line and to -1.5 after the second, so the second line is picked.
        float roll = Random.value * total;
        foreach (DialogueLineData line in candidates)
        {
            roll -= Mathf.Max(0f, line.Weight);
            if (roll <= 0f)
            {
                return line;
            }
        }

        // Reached only through float rounding when the roll ends just above zero.
        return candidates[candidates.Count - 1];
    }

    private void Submit(DialogueManager.DialogueRequest request)
    {
        // Optional chatter is shown only if it can start right now: nothing active, no pending
        // exit, Interactive mode, not paused, and the view or camera focus is available. It is
        // never queued.
        if (IsOptionalChatter(request)
            && (_active != null
                || _waitingForAnimationExit
                || _presentationMode != DialoguePresentationMode.Interactive
                || _gamePaused
                || (!CanPresentInCurrentView(request)
                    && !ShouldAcquirePresentationFocus(request))))
        {
            Log($"Отброшена необязательная реплика {request.Line.Id}: окно показа занято.");
            return;
        }

        // The request waits in the queue when playback cannot start now. Suppressed mode, pause, a
        // pending exit animation or a used-up reaction window each count.
        if (_waitingForAnimationExit
            || _presentationMode == DialoguePresentationMode.Suppressed
            || _gamePaused
            || (_presentationMode == DialoguePresentationMode.ReactionWindow && _reactionWindowConsumed))
        {
            Enqueue(request);
            return;
        }

        if (_active == null)
        {
            if (!TryPlayNow(request))
            {
                Enqueue(request);
            }
            return;
        }

        // Interruption needs a strictly higher priority and an interruptible active line. An
        // interrupted non-Disposable line goes back to the queue. A Disposable one is dropped, but
        // its contract completion is still reported.
        if (request.Line.Priority > _active.Line.Priority && _active.Line.Interruptible)
        {
            DialogueManager.DialogueRequest previous = _active;
            _waitingForAnimationExit = !string.IsNullOrWhiteSpace(previous.Line.ExitAnimationId);
            _view.HideImmediate();
            _waitingForAnimationExit &= DialogueEvents.StopPresentation();
            DialogueEvents.RequestMouthMovement(false);
            StopVoiceOutput();
            _active = null;
            ReleasePresentationFocus();
            if (_waitingForAnimationExit)
            {
                StartAnimationExitTimeout();
            }

            if (previous.Line.DeliveryPolicy != DialogueDeliveryPolicy.Disposable)
            {
                Enqueue(previous);
            }
            else
            {
                CompleteDropped(new[] { previous });
            }

            // While the interrupted line's exit animation runs, the new request waits in the
            // queue. PlayNext starts it once the exit completes or times out.
            if (_waitingForAnimationExit)
            {
                Enqueue(request);
            }
            else if (!TryPlayNow(request))
            {
                Enqueue(request);
            }
        }
        else if (request.Line.Priority < _active.Line.Priority
                 && request.Line.DeliveryPolicy == DialogueDeliveryPolicy.Disposable
                 && string.IsNullOrEmpty(request.ContractDialogueId))
        {
            Log($"Отброшена {request.Line.Id}: ниже текущего priority.");
        }
        else
        {
            Enqueue(request);
        }
    }

    private void Enqueue(DialogueManager.DialogueRequest request)
    {
        if (IsOptionalChatter(request))
        {
            Log($"Отброшена необязательная реплика {request.Line.Id}: flavor не хранится в очереди.");
            return;
        }

        // A request counts as a duplicate when its line id, trigger, phase and expected action all
        // match one already queued. A duplicate contract request still reports completion.
        if (ContainsEquivalentQueuedRequest(request))
        {
            CompleteDropped(new[] { request });
            return;
        }

        // MustPlay requests are neither counted toward nor limited by _standardQueueLimit. With a
        // limit of 0, every other request is dropped. A request with a contract id is MustPlay, so
        // no completion needs reporting in this branch.
        if (!IsMustPlay(request) && CountStandardQueued() >= _standardQueueLimit)
        {
            if (request.Line.DeliveryPolicy == DialogueDeliveryPolicy.Disposable)
            {
                return;
            }

            // A non-Disposable request may push out the lowest-priority Disposable one. If none
            // exists, or the queue is still full after that, the new request is dropped.
            RemoveLowestDisposable();
            if (CountStandardQueued() >= _standardQueueLimit)
            {
                return;
            }
        }

        _queue.Enqueue(request);
    }

    private bool ContainsEquivalentQueuedRequest(DialogueManager.DialogueRequest request)
    {
        if (request?.Line == null)
        {
            return false;
        }

        foreach (DialogueManager.DialogueRequest queued in _queue)
        {
            if (queued?.Line != null
                && string.Equals(queued.Line.Id, request.Line.Id, System.StringComparison.Ordinal)
                && queued.Context?.TriggerType == request.Context?.TriggerType
                && queued.Context?.ActivePhase == request.Context?.ActivePhase
                && queued.Context?.ExpectedAction == request.Context?.ExpectedAction)
            {
                return true;
            }
        }

        return false;
    }

    private int CountStandardQueued()
    {
        int count = 0;
        foreach (DialogueManager.DialogueRequest r in _queue)
        {
            if (!IsMustPlay(r))
            {
                count++;
            }
        }

        return count;
    }

    private void RemoveLowestDisposable()
    {
        List<DialogueManager.DialogueRequest> list = new List<DialogueManager.DialogueRequest>(_queue);
        int removeIndex = -1;

        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].Line.DeliveryPolicy == DialogueDeliveryPolicy.Disposable)
            {
                // The comparison is strict, so among equally low Disposable requests the earliest
                // queued is the one removed.
                if (removeIndex < 0 || list[i].Line.Priority < list[removeIndex].Line.Priority)
                {
                    removeIndex = i;
                }
            }
        }

        if (removeIndex < 0)
        {
            return;
        }

        list.RemoveAt(removeIndex);
        _queue.Clear();
        foreach (DialogueManager.DialogueRequest item in list)
        {
            _queue.Enqueue(item);
        }
    }

    private void Play(DialogueManager.DialogueRequest request)
    {
        // The context is enriched again at show time so that demon and boss state are current.
        request.Context = Enrich(request.Context?.Clone() ?? new DialogueContext());
        _active = request;

        if (_view == null)
        {
            _active = null;
            Enqueue(request);
            ReleasePresentationFocus();
            return;
        }

        DialogueEvents.RequestEmotion(request.Line.Emotion);
        DialogueEvents.RequestVoice(request.Line.VoiceStyle);
        DialogueEvents.RequestAnimation(new DialogueAnimationCue
        {
            DemonId = request.Context.DemonId,
            DialogueLineId = request.Line.Id,
            EnterAnimationId = request.Line.EnterAnimationId,
            LoopAnimationId = request.Line.LoopAnimationId,
            ExitAnimationId = request.Line.ExitAnimationId
        });
        // DialogueStarted is raised before Show. If Show fails, the request returns to the queue
        // and the focus is released.
        DialogueEvents.RaiseDialogueStarted(request.Context);
        if (!_view.Show(request.Line.PrototypeText, request.Line.Emotion,
            IsOptionalChatter(request)))
        {
            DialogueEvents.StopPresentation();
            DialogueEvents.RequestMouthMovement(false);
            StopVoiceOutput();
            _active = null;
            Enqueue(request);
            ReleasePresentationFocus();
            return;
        }

        // The reaction window counts as used only after a successful show.
        if (_presentationMode == DialoguePresentationMode.ReactionWindow)
        {
            _reactionWindowConsumed = true;
        }

        Log($"Play trigger={request.Context.TriggerType}, id={request.Line.Id}, demon={request.Context.DemonId}");
    }

    private bool TryPlayNow(DialogueManager.DialogueRequest request)
    {
        // Focus is requested first because owning it makes CanPresentInCurrentView pass. If
        // showing still fails, the focus is given back at once.
        TryAcquirePresentationFocus(request);
        if (!CanPresentInCurrentView(request))
        {
            ReleasePresentationFocus();
            return false;
        }

        Play(request);
        // Play re-enqueues the request when the bubble is missing or refuses to show. So false
        // means only that the request is neither active nor still queued.
        return ReferenceEquals(_active, request) || _queue.Contains(request);
    }

    private void PlayNext()
    {
        if (_waitingForAnimationExit
            || _presentationMode == DialoguePresentationMode.Suppressed
            || _gamePaused
            || (_presentationMode == DialoguePresentationMode.ReactionWindow && _reactionWindowConsumed))
        {
            return;
        }

        // At most one request is started per call. The loop only continues past requests that were
        // dropped as no longer valid.
        while (_queue.Count > 0)
        {
            DialogueManager.DialogueRequest request = DequeueHighestPriority();
            if (request == null)
            {
                ReleasePresentationFocus();
                return;
            }

            request.Context = Enrich(request.Context?.Clone() ?? new DialogueContext());
            // Queued lines are checked again against a fresh context, because state may have
            // changed while they waited. Lines that no longer match or are on cooldown are dropped
            // without notice. Contract requests count as MustPlay, so they always pass.
            bool stillValid = IsMustPlay(request) || (request.Line.Matches(request.Context) && CanPlay(request.Line));

            if (stillValid)
            {
                if (!TryPlayNow(request))
                {
                    Enqueue(request);
                    return;
                }

                return;
            }
        }
        ReleasePresentationFocus();
    }

    /// <summary>
    /// Removes and returns the queued request with the highest priority. The comparison is strict,
    /// so among equal priorities the earliest queued wins, which keeps FIFO order within a
    /// priority. While _currentGenerationOnly is set, requests stamped with an older generation are
    /// skipped but kept in the queue. If every request is skipped, this returns null.
    /// </summary>
    private DialogueManager.DialogueRequest DequeueHighestPriority()
    {
        List<DialogueManager.DialogueRequest> list = new List<DialogueManager.DialogueRequest>(_queue);
        int bestIndex = -1;
        for (int i = 0; i < list.Count; i++)
        {
            // A mode change that discards transient dialogue bumps the generation. Until the next
            // mode change, only requests made after that bump can play.
            if (_currentGenerationOnly
                && list[i].PresentationGeneration != _presentationGeneration)
            {
                continue;
            }

            if (bestIndex < 0 || list[i].Line.Priority > list[bestIndex].Line.Priority)
            {
                bestIndex = i;
            }
        }

        if (bestIndex < 0)
        {
            return null;
        }

        DialogueManager.DialogueRequest best = list[bestIndex];
        list.RemoveAt(bestIndex);

        _queue.Clear();
        foreach (DialogueManager.DialogueRequest item in list)
        {
            _queue.Enqueue(item);
        }

        return best;
    }

    private bool CanPresentInCurrentView(DialogueManager.DialogueRequest request)
    {
        // Every request passes unless the mode is Interactive, reactive presentation is
        // unavailable and camera focus is not held. In that case only contract requests, those
        // with a ContractDialogueId, may show.
        if (request == null
            || _presentationMode != DialoguePresentationMode.Interactive
            || _reactivePresentationAvailable
            || _presentationFocusOwned)
        {
            return true;
        }

        return !string.IsNullOrEmpty(request.ContractDialogueId);
    }

    private void TryAcquirePresentationFocus(DialogueManager.DialogueRequest request)
    {
        if (!ShouldAcquirePresentationFocus(request)
            || _presentationFocusOwned
            || _presentationMode != DialoguePresentationMode.Interactive
            || _gamePaused)
        {
            return;
        }

        // Focus is owned only when the request returns true. ReleasePresentationFocus gives it
        // back only in that case.
        _presentationFocusOwned = DialogueEvents.RequestPresentationFocus(request?.Context);
    }

    private bool ShouldAcquirePresentationFocus(DialogueManager.DialogueRequest request)
    {
        if (!_automaticCameraFocusEnabled || request?.Context == null)
        {
            return false;
        }

        // During an event node with the keep-view option, the camera never moves.
        if (KeepCurrentCameraForEventDialogue)
        {
            return false;
        }

        // BattleStart and BossIntro are checked before the phase, so the intro flag applies in any
        // phase.
        switch (request.Context.TriggerType)
        {
            case DialogueTriggerType.BattleStart:
            case DialogueTriggerType.BossIntro:
                return _focusDuringBattleIntro;
        }

        switch (request.Context.ActivePhase)
        {
            case DialogueActivePhase.None:
                return _focusDuringUnspecifiedPhase;
            case DialogueActivePhase.OpeningMulligan:
                return _focusDuringOpeningMulligan;
            case DialogueActivePhase.DrawChoice:
                return _focusDuringDrawChoice;
            case DialogueActivePhase.PlayerActive:
                return _focusDuringPlayerActive;
            case DialogueActivePhase.ConcessionDecision:
                return _focusDuringConcessionDecision;
            case DialogueActivePhase.RewardChoice:
                return _focusDuringRewardChoice;
            case DialogueActivePhase.SectionPathChoice:
                return _focusDuringSectionPathChoice;
            case DialogueActivePhase.EventChoice:
                return _focusDuringEventChoice;
            default:
                return false;
        }
    }

    private void ReleasePresentationFocus()
    {
        if (!_presentationFocusOwned)
        {
            return;
        }

        _presentationFocusOwned = false;
        DialogueEvents.ReleasePresentationFocus();
    }

    private void Remember(DialogueManager.DialogueRequest request)
    {
        DialogueLineData line = request.Line;
        _lastLineId = line.Id;
        _lastPlayedAt[line.Id] = Time.unscaledTime;

        if (line.Priority == DialoguePriority.Low)
        {
            _lastLowPriorityAt = Time.unscaledTime;
        }

        if (line.OneShotScope == DialogueOneShotScope.PerBattle)
        {
            _perBattlePlayed.Add(line.Id);
        }

        if (line.OneShotScope == DialogueOneShotScope.PerRun)
        {
            _perRunPlayed.Add(line.Id);
        }

        if (IsOptionalChatter(request)
            && IsBattleOptionalTrigger(request.Context?.TriggerType
                ?? DialogueTriggerType.LocationEnter))
        {
            SyncOptionalTurnBudget(request.Context);
            _optionalLinesThisTurn++;
            _optionalLinesThisBattle++;
        }
    }

    private bool CanStartOptionalChatter(DialogueContext context)
    {
        DialogueTriggerType trigger = context?.TriggerType ?? DialogueTriggerType.LocationEnter;
        // The chance roll comes before the budget check. SmallTalk returns 1 because
        // HandleMapShown has already rolled _smallTalkChance.
        if (Random.value > OptionalChanceFor(trigger))
        {
            return false;
        }

        if (!IsBattleOptionalTrigger(trigger))
        {
            return true;
        }

        SyncOptionalTurnBudget(context);
        if (_optionalLinesThisTurn >= _maxOptionalLinesPerTurn
            || _optionalLinesThisBattle >= _maxOptionalLinesPerBattle)
        {
            return false;
        }

        // This repeats the Low-line rate limit from CanPlay for battle chatter, using the same
        // timestamp.
        return Time.unscaledTime - _lastLowPriorityAt >= _lowPriorityRateLimitSeconds;
    }

    private float OptionalChanceFor(DialogueTriggerType trigger) =>
        trigger switch
        {
            DialogueTriggerType.CardPlayed => _cardPlayedChance,
            DialogueTriggerType.PlayerDrawMain or DialogueTriggerType.PlayerDrawSoul => _drawChance,
            DialogueTriggerType.SoulRewardGained => _soulRewardChance,
            DialogueTriggerType.PlayerIdle => _playerIdleChance,
            DialogueTriggerType.SmallTalk => 1f,
            _ => _optionalReactionChance
        };

    private void SyncOptionalTurnBudget(DialogueContext context)
    {
        int turn = context != null ? context.TurnNumber : 0;
        // Turn 0 or below never resets the per-turn counter. The counter resets only when a new
        // positive turn number is seen.
        if (turn <= 0 || turn == _optionalBudgetTurn)
        {
            return;
        }

        _optionalBudgetTurn = turn;
        _optionalLinesThisTurn = 0;
    }

    private void ResetOptionalChatterBudget()
    {
        _optionalLinesThisBattle = 0;
        _optionalLinesThisTurn = 0;
        _optionalBudgetTurn = -1;
        _postAutoReactionDecisionTurn = -1;
        _postAutoReactionAllowed = false;
        // A new battle clears the Low-line rate limit, so the first Low line of the battle is not
        // held back by one from earlier.
        _lastLowPriorityAt = float.NegativeInfinity;
    }

    private bool CanShowPostAutoBattleReaction(DialogueContext context)
    {
        int turn = context?.TurnNumber ?? 0;
        // The decision is cached per turn number, so all post-auto reactions in one turn share a
        // single roll. With a chance of 1 it is always allowed, with 0 never.
        if (turn == _postAutoReactionDecisionTurn)
        {
            return _postAutoReactionAllowed;
        }

        _postAutoReactionDecisionTurn = turn;
        _postAutoReactionAllowed = _postAutoBattleReactionChance >= 1f
            || (_postAutoBattleReactionChance > 0f
                && Random.value <= _postAutoBattleReactionChance);
        return _postAutoReactionAllowed;
    }

    private static bool IsOrdinaryPostAutoBattleReaction(
        DialogueLineData line, DialogueContext context)
    {
        // Phase None is where these reactions are gated. Lines of High priority or above, and
        // non-Disposable or non-Reaction lines, are not limited.
        if (line == null || context == null
            || context.ActivePhase != DialogueActivePhase.None)
        {
            return false;
        }

        if (line.Purpose != DialoguePurpose.Reaction
            || line.DeliveryPolicy != DialogueDeliveryPolicy.Disposable
            || line.Priority >= DialoguePriority.High)
        {
            return false;
        }

        return context.TriggerType == DialogueTriggerType.CreatureDeath
               || context.TriggerType == DialogueTriggerType.SoulRewardGained
               || context.TriggerType == DialogueTriggerType.DemonSoulsLow
               || context.TriggerType == DialogueTriggerType.PlayerSoulsLow
               || context.TriggerType == DialogueTriggerType.CardDamaged;
    }

    private static bool IsOptionalChatter(DialogueManager.DialogueRequest request)
    {
        // A request with a contract id is never optional chatter, even if its line is Low and
        // Disposable.
        return request?.Line != null
               && string.IsNullOrEmpty(request.ContractDialogueId)
               && IsOptionalChatter(request.Line);
    }

    private static bool IsOptionalChatter(DialogueLineData line)
    {
        // Optional chatter means Low priority and Disposable delivery together.
        return line != null
               && line.Priority == DialoguePriority.Low
               && line.DeliveryPolicy == DialogueDeliveryPolicy.Disposable;
    }

    private static bool IsBattleOptionalTrigger(DialogueTriggerType trigger)
    {
        return trigger == DialogueTriggerType.PlayerDrawMain
               || trigger == DialogueTriggerType.PlayerDrawSoul
               || trigger == DialogueTriggerType.CardPlayed
               || trigger == DialogueTriggerType.CreatureDeath
               || trigger == DialogueTriggerType.SoulRewardGained
               || trigger == DialogueTriggerType.DemonSoulsLow
               || trigger == DialogueTriggerType.PlayerSoulsLow
               || trigger == DialogueTriggerType.ModuleAdvance
               || trigger == DialogueTriggerType.PlayerIdle
               || trigger == DialogueTriggerType.ConcedeRejected
               || trigger == DialogueTriggerType.CardDamaged;
    }

    // ------------------------------------------------------------------ //
    // Обогащение контекста и поиск
    // ------------------------------------------------------------------ //

    private DialogueContext Enrich(DialogueContext context)
    {
        // Changes the passed context in place and returns it. Callers pass a clone or a new
        // context, so stored contexts are not rewritten.
        if (string.IsNullOrWhiteSpace(context.DemonId))
        {
            context.DemonId = string.IsNullOrWhiteSpace(_activeDemonId) ? _fallbackDemonId : _activeDemonId;
        }

        // Combined with OR so a context already marked as a boss battle stays marked.
        // FirstMeetingThisRun is always overwritten.
        context.IsBossBattle |= _isBossBattle;
        context.FirstMeetingThisRun = _firstMeetingThisRun;

        // The provider runs last, so its values win over the ones set above.
        ContextProvider?.Enrich(context);
        return context;
    }

    private DialogueLineData FindLineById(string id)
    {
        foreach (DialogueDatabaseSO db in _databases ?? System.Array.Empty<DialogueDatabaseSO>())
        {
            if (db == null)
            {
                continue;
            }

            foreach (DialogueLineData line in db.Lines)
            {
                if (line != null && string.Equals(line.Id, id, System.StringComparison.Ordinal))
                {
                    return line;
                }
            }
        }

        return null;
    }

    // ------------------------------------------------------------------ //
    // Создание и уничтожение пузыря диалога
    // ------------------------------------------------------------------ //

    private void CreateBubbleForDemon(string demonId)
    {
        DialogueBubbleView prefab = null;

        foreach (DialogueDatabaseSO db in _databases ?? System.Array.Empty<DialogueDatabaseSO>())
        {
            // The first database with this DemonId and a prefab wins. If none has one, the current
            // bubble is kept.
            if (db != null && db.BubblePrefab != null
                && string.Equals(db.DemonId, demonId, System.StringComparison.Ordinal))
            {
                prefab = db.BubblePrefab;
                break;
            }
        }

        if (prefab == null)
        {
            Debug.LogWarning($"[Dialogue] Bubble prefab не назначен для демона '{demonId}'.");
            return;
        }

        if (_view != null)
        {
            // Handlers are removed before Destroy so the old bubble cannot call back into this
            // manager.
            _view.OnAdvanced -= HandleAdvance;
            _view.OnTypingStarted -= HandleTypingStarted;
            _view.OnTypingCompleted -= HandleTypingCompleted;
            _view.OnCharacterRevealed -= HandleCharacterRevealed;
            StopTypingSound();
            Destroy(_view.gameObject);
        }

        _view = Instantiate(prefab, transform, false);
        _view.name = $"DialogueBubble_{demonId}";
        _view.Configure(_charactersPerSecond, Camera.main);
        // The new bubble takes over the current pause state.
        _view.SetPaused(_gamePaused);
        _view.OnAdvanced += HandleAdvance;
        _view.OnTypingStarted += HandleTypingStarted;
        _view.OnTypingCompleted += HandleTypingCompleted;
        _view.OnCharacterRevealed += HandleCharacterRevealed;
    }

    private void HandleTypingStarted()
    {
        if (_active == null)
        {
            return;
        }

        DialogueEvents.RequestVoice(_active.Line.VoiceStyle);
        DialogueEvents.RequestMouthMovement(true);
    }

    private void HandleTypingCompleted()
    {
        DialogueEvents.RequestMouthMovement(false);
        StopVoiceOutput();
    }

    private void HandleCharacterRevealed(char character)
    {
        // Only letters and digits make a sound, so spaces and punctuation stay silent.
        if (_typingSound == null || !char.IsLetterOrDigit(character))
        {
            return;
        }

        // An inverted min and max are swapped. Equal values skip the random call.
        float minPitch = Mathf.Min(_typingPitchMin, _typingPitchMax);
        float maxPitch = Mathf.Max(_typingPitchMin, _typingPitchMax);
        float pitch = Mathf.Approximately(minPitch, maxPitch)
            ? minPitch
            : Random.Range(minPitch, maxPitch);
        PlayTypingSound(pitch);
    }

    private void PlayTypingSound(float pitch)
    {
        if (AudioManager.Instance != null)
        {
            AudioManager.Instance.PlayDialogueTypingSfx(_typingSound, _typingSoundVolume, pitch);
            return;
        }

        // Небольшой пул позволяет буквам, налагающимся во времени, звучать
        // отдельно без обрезания AudioSource.time и без резкого Stop()+Play().
        AudioSource source = GetNextFallbackTypingSource();
        source.Stop();
        source.clip = _typingSound;
        source.volume = _typingSoundVolume;
        // Pitch is clamped to 0.01–3 before it reaches the AudioSource.
        source.pitch = Mathf.Clamp(pitch, 0.01f, 3f);
        source.Play();
    }

    private AudioSource GetNextFallbackTypingSource()
    {
        // Sources are added lazily on first use and then reused.
        while (_fallbackTypingSources.Count < TypingVoiceCount)
        {
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = false;
            source.spatialBlend = 0f;
            _fallbackTypingSources.Add(source);
        }

        AudioSource result = _fallbackTypingSources[_nextFallbackTypingSource];
        // Round-robin over 3 sources: 0, 1, 2, 0. The fourth letter restarts the first source.
        _nextFallbackTypingSource = (_nextFallbackTypingSource + 1) % TypingVoiceCount;
        return result;
    }

    private void StopTypingSound()
    {
        AudioManager.Instance?.StopDialogueTypingSfx();
        foreach (AudioSource source in _fallbackTypingSources)
        {
            if (source == null)
            {
                continue;
            }

            source.Stop();
            source.clip = null;
        }

        // The pool restarts from the first source after a stop.
        _nextFallbackTypingSource = 0;
    }

    private void StopVoiceOutput()
    {
        // An empty voice style is used as the request to stop the voice.
        DialogueEvents.RequestVoice(string.Empty);
        StopTypingSound();
    }

    // ------------------------------------------------------------------ //
    // Утилиты
    // ------------------------------------------------------------------ //

    private static DialogueTriggerType FirstTrigger(DialogueLineData line)
        => line.Triggers.Count > 0 ? line.Triggers[0] : DialogueTriggerType.LocationEnter;

    private static bool IsMustPlay(DialogueManager.DialogueRequest request)
        => !string.IsNullOrEmpty(request.ContractDialogueId)
           || request.Line.DeliveryPolicy == DialogueDeliveryPolicy.MustPlay;

    private void Log(string message)
    {
        if (_debugLogs)
        {
            Debug.Log($"[Dialogue] {message}");
        }
    }
    /// <summary>Отброшенная реплика, запущенная по id, всё равно сообщает о завершении: иначе её поток ждёт вечно.</summary>
    private void CompleteDropped(IEnumerable<DialogueManager.DialogueRequest> requests)
    {
        foreach (DialogueManager.DialogueRequest request in requests)
        {
            if (!string.IsNullOrEmpty(request?.ContractDialogueId))
            {
                OnDialogueCompleted?.Invoke(request.ContractDialogueId);
            }
        }
    }

    private void ForceClearWaitingState()
    {
        _waitingForAnimationExit = false;
        if (_animationExitTimeoutRoutine != null)
        {
            StopCoroutine(_animationExitTimeoutRoutine);
            _animationExitTimeoutRoutine = null;
        }
    }

    private sealed class DialogueRequest
    {
        public DialogueLineData Line;
        public DialogueContext Context;

        /// <summary>Наличие непустой строки делает запрос MustPlay-контрактом.</summary>
        public string ContractDialogueId;
        public int PresentationGeneration;
    }
}
