/*
 * Turns battle, map and location events into dialogue triggers and keeps a small model of the
 * player's current phase and camera view. OnEnable subscribes the handlers and OnDisable removes
 * them. Most handlers do nothing unless a battle is running: OnBattleStarted sets that flag, and
 * battle end, map, location and event-node notifications clear it. Handlers raise DialogueContext
 * objects through DialogueEvents and arm or stop the hint emitter to match what the player is
 * expected to do next. Enrich copies turn, souls, phase and view into a given context. Update
 * raises an idle trigger after a stretch with no recorded player activity.
 */
using UnityEngine;

public sealed class DialogueBattleBridge : MonoBehaviour, IDialogueContextProvider
{
    [Header("Reactions")]
    [Tooltip("Health ratio at which the one-shot low-souls reaction is emitted.")]
    [SerializeField, Range(0f, 1f)] private float _lowSoulsThreshold = 0.30f;
    [Tooltip("Seconds of real player inactivity before an optional idle trigger is emitted.")]
    [SerializeField, Min(1f)] private float _playerIdleDelaySeconds = 45f;

    [Header("Battle References")]
    [SerializeField] private Damagable _player;
    [SerializeField] private Damagable _enemy;
    [SerializeField] private DialogueHintEmitter _hintEmitter;

    /// <summary>
    /// These flags limit each side to at most one low-souls trigger per battle. Only
    /// ResetBattleState clears them.
    /// </summary>
    private bool _playerLowRaised;
    private bool _enemyLowRaised;
    private bool _battleActive;
    /// <summary>
    /// While true, ArmHint ignores every phase except ConcessionDecision. Other events cannot
    /// replace the concession hint until the offer is rejected or the battle ends or restarts.
    /// </summary>
    private bool _concessionDecisionActive;
    private int _turnNumber;
    /// <summary>
    /// -1 means no section has been entered since the last location start, so the next non-negative
    /// section index always raises SectionEnter.
    /// </summary>
    private int _lastSectionIndex = -1;
    private DialogueActivePhase _activePhase;
    private DialogueViewState _viewState;
    /// <summary>
    /// Time.unscaledTime of the last player action. Because it is unscaled, the idle delay counts
    /// real seconds even when Time.timeScale changes.
    /// </summary>
    private float _lastPlayerActivityAt;

    private void Update()
    {
        // The idle check runs only in the player's active phase of a running battle.
        if (!_battleActive || _activePhase != DialogueActivePhase.PlayerActive)
            return;

        if (Time.unscaledTime - _lastPlayerActivityAt < _playerIdleDelaySeconds)
            return;

        // The timestamp is reset before raising, so with a 45 s delay continued inactivity fires
        // at roughly 45, 90 and 135 s rather than every frame.
        _lastPlayerActivityAt = Time.unscaledTime;
        Raise(DialogueTriggerType.PlayerIdle);
    }

    private void OnEnable()
    {
        // Every subscription here has a matching removal in OnDisable. If one is added without the
        // other, the event keeps calling this component after it is disabled.
        GameEvents.OnCardPlacementCompleted += HandleCardPlayed;
        GameEvents.OnCardDamaged += HandleCardDamaged;
        GameEvents.OnCardDied += HandleCreatureDeath;
        GameEvents.OnUnitHealthChanged += HandleUnitHealthChanged;
        GameEvents.OnPlayerDrawMain += HandlePlayerDrawMain;
        GameEvents.OnPlayerDrawSoul += HandlePlayerDrawSoul;
        GameEvents.OnSoulRewardGained += HandleSoulReward;
        GameEvents.OnModuleAdvanced += HandleModuleAdvanced;
        GameEvents.OnTurnChanged += HandleTurnChanged;
        GameEvents.OnConcedeOffered += HandleConcedeOffered;
        GameEvents.OnConcedeRejected += HandleConcedeRejected;
        GameEvents.OnBossPhaseChanged += HandleBossPhaseChanged;
        GameEvents.OnTurnPreparationStarted += HandlePreparation;
        GameEvents.OnBattleStateChanged += HandleBattleStateChanged;
        GameEvents.OnPostBattleModeChanged += HandlePostBattleModeChanged;
        GameEvents.OnCollectionPhaseEnded += HandlePlayerActive;
        GameEvents.OnCameraChanged += HandleCameraChanged;
        GameEvents.OnCardSelected += HandleCardSelected;
        // Any turn start clears hints without changing the tracked phase.
        GameEvents.OnTurnStarted += StopHints;
        // Both collection end and mulligan end move the model into the player's active phase.
        GameEvents.OnMulliganEnded += HandlePlayerActive;
        GameEvents.OnBattleStarted += HandleBattleStarted;
        MapEvents.OnBattleWon += HandleBattleEnded;
        MapEvents.OnBattleLost += HandleBattleEnded;
        MapEvents.OnBattleConceded += HandleBattleEnded;
        MapEvents.OnNodeClicked += HandleNodeClicked;
        LocationEvents.OnMapShowRequested += HandleMapShown;
        LocationEvents.OnLocationStarted += HandleLocationStarted;
        LocationEvents.OnNodeContentStarted += HandleNodeContentStarted;
        LocationEvents.OnKeyContractActivated += HandleDemonRuleActivated;
    }

    private void OnDisable()
    {
        GameEvents.OnCardPlacementCompleted -= HandleCardPlayed;
        GameEvents.OnCardDamaged -= HandleCardDamaged;
        GameEvents.OnCardDied -= HandleCreatureDeath;
        GameEvents.OnUnitHealthChanged -= HandleUnitHealthChanged;
        GameEvents.OnPlayerDrawMain -= HandlePlayerDrawMain;
        GameEvents.OnPlayerDrawSoul -= HandlePlayerDrawSoul;
        GameEvents.OnSoulRewardGained -= HandleSoulReward;
        GameEvents.OnModuleAdvanced -= HandleModuleAdvanced;
        GameEvents.OnTurnChanged -= HandleTurnChanged;
        GameEvents.OnConcedeOffered -= HandleConcedeOffered;
        GameEvents.OnConcedeRejected -= HandleConcedeRejected;
        GameEvents.OnBossPhaseChanged -= HandleBossPhaseChanged;
        GameEvents.OnTurnPreparationStarted -= HandlePreparation;
        GameEvents.OnBattleStateChanged -= HandleBattleStateChanged;
        GameEvents.OnPostBattleModeChanged -= HandlePostBattleModeChanged;
        GameEvents.OnCollectionPhaseEnded -= HandlePlayerActive;
        GameEvents.OnCameraChanged -= HandleCameraChanged;
        GameEvents.OnCardSelected -= HandleCardSelected;
        GameEvents.OnTurnStarted -= StopHints;
        GameEvents.OnMulliganEnded -= HandlePlayerActive;
        GameEvents.OnBattleStarted -= HandleBattleStarted;
        MapEvents.OnBattleWon -= HandleBattleEnded;
        MapEvents.OnBattleLost -= HandleBattleEnded;
        MapEvents.OnBattleConceded -= HandleBattleEnded;
        MapEvents.OnNodeClicked -= HandleNodeClicked;
        LocationEvents.OnMapShowRequested -= HandleMapShown;
        LocationEvents.OnLocationStarted -= HandleLocationStarted;
        LocationEvents.OnNodeContentStarted -= HandleNodeContentStarted;
        LocationEvents.OnKeyContractActivated -= HandleDemonRuleActivated;
    }

    public void Enrich(DialogueContext context)
    {
        if (context == null)
            return;

        // Souls are the current health of the serialized player and enemy; when a reference is
        // unset, that field of the context is left as it was.
        context.TurnNumber = _turnNumber;
        if (_player != null) context.PlayerSouls = _player.CurrentHealth;
        if (_enemy != null) context.DemonSouls = _enemy.CurrentHealth;
        context.ActivePhase = _activePhase;
        context.ViewState = _viewState;
    }

    private void HandleCardPlayed(Card card)
    {
        // Only player-side cards placed during the player's active phase count. After one is
        // played, the hint moves on to ending the phase.
        if (!_battleActive || _activePhase != DialogueActivePhase.PlayerActive || card == null || card.TypeOfCard != BattleManager.Type.Player)
            return;

        MarkPlayerActivity();
        DialogueContext context = new() { TriggerType = DialogueTriggerType.CardPlayed };
        AddCardPayload(context, card, "card");
        DialogueEvents.Raise(context);
        ArmHint(DialogueActivePhase.PlayerActive, DialogueViewState.Default, DialogueExpectedAction.EndActivePhase);
    }

    private void HandleCreatureDeath(Card deadCard, Card killer)
    {
        if (!_battleActive)
            return;

        DialogueContext context = new() { TriggerType = DialogueTriggerType.CreatureDeath };
        AddCardPayload(context, deadCard, "card");
        // AddCardPayload skips null cards, so a death with no killer has no killer keys.
        AddCardPayload(context, killer, "killer");
        DialogueEvents.Raise(context);
    }

    private void HandleCardDamaged(Card card, int healthDelta)
    {
        if (!_battleActive || card == null)
            return;

        DialogueContext context = new() { TriggerType = DialogueTriggerType.CardDamaged };
        AddCardPayload(context, card, "card");
        // The delta's sign picks the type and its absolute value the amount: -3 gives amount 3 and
        // type damage, while zero counts as heal.
        context.Payload.Add(new DialoguePayloadEntry { Key = "healthChange.amount", Value = Mathf.Abs(healthDelta).ToString() });
        context.Payload.Add(new DialoguePayloadEntry { Key = "healthChange.type", Value = healthDelta < 0 ? "damage" : "heal" });
        DialogueEvents.Raise(context);
    }

    private void HandleUnitHealthChanged(Damagable unit, int currentHealth, int maxHealth)
    {
        if (!_battleActive)
            return;

        // Units are matched against the serialized references; RaiseLowSoulsOnce then reads the
        // unit's own health rather than the passed values.
        if (unit == _player)
            RaiseLowSoulsOnce(_player, ref _playerLowRaised, DialogueTriggerType.PlayerSoulsLow);
        else if (unit == _enemy)
            RaiseLowSoulsOnce(_enemy, ref _enemyLowRaised, DialogueTriggerType.DemonSoulsLow);
    }

    private void RaiseLowSoulsOnce(Damagable unit, ref bool raised, DialogueTriggerType trigger)
    {
        // Units with no positive max health never trigger.
        if (raised || unit == null || unit.MaxHealth <= 0)
            return;

        // Rounded up: max 25 at 0.30 gives 7.5, so the threshold is 8; max 7 gives 2.1, so the
        // threshold is 3.
        int threshold = Mathf.CeilToInt(unit.MaxHealth * _lowSoulsThreshold);
        if (unit.CurrentHealth > threshold)
            return;

        // The ref flag is set before raising, so later health changes in the same battle stay
        // silent.
        raised = true;
        DialogueEvents.Raise(new DialogueContext { TriggerType = trigger });
    }

    private void HandleBattleStarted()
    {
        // The flag is set before the reset, so the per-battle latches, turn count, phase and hints
        // all start fresh.
        _battleActive = true;
        ResetBattleState();
    }

    private void HandleBattleEnded()
    {
        // Win, loss and concession all end here. Clearing the concession flag unblocks ArmHint for
        // later phases.
        _battleActive = false;
        _concessionDecisionActive = false;
        _activePhase = DialogueActivePhase.None;
        _viewState = DialogueViewState.Default;
        StopHints();
    }

    private void HandleTurnChanged(int turnNumber)
    {
        _turnNumber = turnNumber;
    }

    private void HandlePlayerDrawMain()
    {
        if (!_battleActive)
            return;

        MarkPlayerActivity();
        Raise(DialogueTriggerType.PlayerDrawMain);
    }

    private void HandlePlayerDrawSoul()
    {
        if (!_battleActive)
            return;

        MarkPlayerActivity();
        Raise(DialogueTriggerType.PlayerDrawSoul);
    }

    private void HandleConcedeOffered()
    {
        if (!_battleActive)
            return;

        // Setting the flag makes ArmHint refuse every other phase until the offer is rejected or
        // the battle ends.
        _concessionDecisionActive = true;
        _activePhase = DialogueActivePhase.ConcessionDecision;
        _viewState = DialogueViewState.Default;
        ArmHint(DialogueActivePhase.ConcessionDecision, DialogueViewState.Default, DialogueExpectedAction.ResolveConcession);
        Raise(DialogueTriggerType.ConcedeOffered);
    }

    private void HandleConcedeRejected()
    {
        if (!_battleActive)
            return;

        // Rejection lifts the block but leaves _activePhase at ConcessionDecision until a later
        // event sets a new phase.
        _concessionDecisionActive = false;
        StopHints();
        Raise(DialogueTriggerType.ConcedeRejected);
    }

    private void HandleSoulReward(Damagable recipient, int amount, Card source)
    {
        if (!_battleActive)
            return;

        DialogueContext context = new() { TriggerType = DialogueTriggerType.SoulRewardGained };
        context.Payload.Add(new DialoguePayloadEntry { Key = "reward.amount", Value = amount.ToString() });
        // A recipient matching neither serialized reference is labelled Unknown.
        context.Payload.Add(new DialoguePayloadEntry { Key = "reward.recipient", Value = recipient == _player ? "Player" : recipient == _enemy ? "Demon" : "Unknown" });
        AddCardPayload(context, source, "source");
        DialogueEvents.Raise(context);
    }

    private void HandleModuleAdvanced(TurnsModule module, int intensity)
    {
        if (!_battleActive)
            return;

        DialogueContext context = new()
        {
            TriggerType = DialogueTriggerType.ModuleAdvance,
            IntensityLevel = intensity
        };
        // The Unity object name serves as the id; it is empty when no module is given.
        context.Payload.Add(new DialoguePayloadEntry { Key = "module.id", Value = module != null ? module.name : string.Empty });
        DialogueEvents.Raise(context);
    }

    private void HandleBossPhaseChanged(int phase)
    {
        if (!_battleActive)
            return;

        DialogueContext context = new() { TriggerType = DialogueTriggerType.BossPhaseChange };
        context.Payload.Add(new DialoguePayloadEntry { Key = "boss.phase", Value = phase.ToString() });
        DialogueEvents.Raise(context);
    }

    private void HandleDemonRuleActivated(string ruleId)
    {
        // Raised whether or not a battle is running.
        DialogueEvents.Raise(new DialogueContext { TriggerType = DialogueTriggerType.DemonRuleActivated, DemonRuleId = ruleId });
    }

    private void HandleLocationStarted(string locationId)
    {
        // A new location stops battle handling and forgets the last section, so the first section
        // entered there raises SectionEnter again.
        _battleActive = false;
        _lastSectionIndex = -1;
    }

    private void HandleNodeContentStarted(NodeContentRequest request)
    {
        // Hints stop for every node. Event nodes end battle handling and raise nothing.
        StopHints();
        if (request.ContentType == NodeContentType.Event)
        {
            _battleActive = false;
            return;
        }

        // Consecutive nodes in the same section, for example several in section 2, produce a
        // single SectionEnter.
        if (request.SectionIndex < 0 || request.SectionIndex == _lastSectionIndex)
            return;

        _lastSectionIndex = request.SectionIndex;
        DialogueContext context = new() { TriggerType = DialogueTriggerType.SectionEnter };
        context.Payload.Add(new DialoguePayloadEntry
        {
            Key = "section.index",
            Value = request.SectionIndex.ToString()
        });
        DialogueEvents.Raise(context);
    }

    private static void Raise(DialogueTriggerType trigger)
    {
        DialogueEvents.Raise(new DialogueContext { TriggerType = trigger });
    }

    private void HandlePreparation()
    {
        if (!_battleActive)
            return;

        // _turnNumber comes from OnTurnChanged and is reset to 0 at battle start. At turn 0 or 1
        // preparation means the opening mulligan; later turns go straight to the player's active
        // phase.
        if (_turnNumber <= 1)
        {
            _activePhase = DialogueActivePhase.OpeningMulligan;
            _viewState = DialogueViewState.Default;
            ArmHint(_activePhase, _viewState, DialogueExpectedAction.ResolveMulligan);
            return;
        }

        HandlePlayerActive();
    }

    private void HandlePlayerActive()
    {
        if (!_battleActive)
            return;

        MarkPlayerActivity();
        _activePhase = DialogueActivePhase.PlayerActive;
        _viewState = DialogueViewState.Default;
        ArmHint(_activePhase, _viewState, DialogueExpectedAction.InspectHand);
    }

    private void HandleCameraChanged(CameraManager.CameraView view)
    {
        if (!_battleActive || _activePhase != DialogueActivePhase.PlayerActive)
            return;

        MarkPlayerActivity();
        // Hand view expects a card selection, table view expects placement, and any other view
        // falls back to inspecting the hand.
        switch (view)
        {
            case CameraManager.CameraView.Hand:
                _viewState = DialogueViewState.Hand;
                ArmHint(_activePhase, _viewState, DialogueExpectedAction.SelectCard);
                break;
            case CameraManager.CameraView.Table:
                _viewState = DialogueViewState.Board;
                ArmHint(_activePhase, _viewState, DialogueExpectedAction.PlaceCard);
                break;
            default:
                _viewState = DialogueViewState.Default;
                ArmHint(_activePhase, _viewState, DialogueExpectedAction.InspectHand);
                break;
        }
    }

    private void HandleCardSelected(Card card)
    {
        if (!_battleActive || _activePhase != DialogueActivePhase.PlayerActive)
            return;

        MarkPlayerActivity();
        // Selecting a card implies placement comes next, so the view becomes Board regardless of
        // the camera.
        _viewState = DialogueViewState.Board;
        ArmHint(_activePhase, _viewState, DialogueExpectedAction.PlaceCard);
    }

    private void HandleMapShown()
    {
        // Showing the map ends battle handling. Old hints are stopped before the path-choice hint
        // is armed.
        _battleActive = false;
        StopHints();
        _activePhase = DialogueActivePhase.SectionPathChoice;
        _viewState = DialogueViewState.Default;
        ArmHint(DialogueActivePhase.SectionPathChoice, DialogueViewState.Default, DialogueExpectedAction.ChoosePath);
    }

    private void HandlePostBattleModeChanged(bool active)
    {
        if (!_battleActive)
            return;

        // Only leaving post-battle mode clears hints; entering it changes nothing.
        if (!active)
            StopHints();
    }

    private void HandleBattleStateChanged(BattleState state)
    {
        if (!_battleActive)
            return;

        // Preparation is handled by HandlePreparation, and DrawChoiceState gets its own hint.
        if (state is PreparationState)
            return;

        if (state is DrawChoiceState)
        {
            _activePhase = DialogueActivePhase.DrawChoice;
            _viewState = DialogueViewState.Default;
            ArmHint(_activePhase, _viewState, DialogueExpectedAction.ChooseDrawSource);
            return;
        }

        // Any other state clears phase and hints and restarts the idle clock.
        _activePhase = DialogueActivePhase.None;
        _viewState = DialogueViewState.Default;
        MarkPlayerActivity();
        StopHints();
    }

    private void MarkPlayerActivity()
    {
        _lastPlayerActivityAt = Time.unscaledTime;
    }

    private void HandleNodeClicked(string nodeId)
    {
        StopHints();
    }

    private void StopHints()
    {
        if (_hintEmitter != null)
            _hintEmitter.StopHints();
    }

    private void ArmHint(DialogueActivePhase phase, DialogueViewState view, DialogueExpectedAction action)
    {
        // This is the single gate for arming hints: during a concession decision only the
        // concession hint gets through. A missing emitter makes arming and stopping do nothing.
        if (_concessionDecisionActive && phase != DialogueActivePhase.ConcessionDecision)
            return;

        if (_hintEmitter != null)
            _hintEmitter.Arm(phase, view, action);
    }

    private void ResetBattleState()
    {
        _playerLowRaised = false;
        _enemyLowRaised = false;
        _concessionDecisionActive = false;
        _turnNumber = 0;
        _activePhase = DialogueActivePhase.None;
        _viewState = DialogueViewState.Default;
        StopHints();
    }

    private static void AddCardPayload(DialogueContext context, Card card, string prefix)
    {
        if (card == null)
            return;

        // Writes prefix.side and prefix.name. The name is the card data's cardName when both data
        // levels exist, otherwise the Unity object name.
        context.Payload.Add(new DialoguePayloadEntry { Key = prefix + ".side", Value = card.TypeOfCard.ToString() });

        string cardName = card.Data != null && card.Data.Data != null
            ? card.Data.Data.cardName
            : card.name;
        context.Payload.Add(new DialoguePayloadEntry { Key = prefix + ".name", Value = cardName });

        // The "card" prefix also writes unprefixed side and card keys, plus card.kind when card
        // data exists.
        if (prefix == "card")
        {
            context.Payload.Add(new DialoguePayloadEntry { Key = "side", Value = card.TypeOfCard.ToString() });
            context.Payload.Add(new DialoguePayloadEntry { Key = "card", Value = cardName });
            if (card.Data != null && card.Data.Data != null)
                context.Payload.Add(new DialoguePayloadEntry { Key = "card.kind", Value = card.Data.Data.cardType.ToString() });
        }
    }
}
