/*
 * Drives one battle turn as a chain of state objects. GameEvents handlers move it from preparation
 * to demon reaction, which starts the auto battle, and then to draw choice, which starts the
 * post-battle draw. Public Try/Complete calls then carry it through reward delivery and back to
 * the player. Every transition goes through Enter, which refreshes the buttons and broadcasts the
 * new state. Each handler checks the current state first, so an event that arrives out of order is
 * ignored, and battle outcome events from MapEvents clear the state.
 */
using UnityEngine;

/// <summary>
/// Ведёт ход боя: подготовка → (рычаг) ход демона с автобоем → добор → выдача награды → возврат хода игроку.
/// </summary>
public class BattleStateMachine : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private TurnManager _turnManager;
    [SerializeField] private AutoBattleManager _autoBattleManager;
    [SerializeField] private CameraManager _cameraManager;
    [SerializeField, Tooltip("Damagable игрока: получает души, выбранные при доборе.")]
    private Damagable _playerDamagable;

    [Header("Buttons")]
    [SerializeField] private InteractableButton _startTurnButton;
    [SerializeField] private InteractableButton _takeCardButton;
    [SerializeField] private InteractableButton _takeSoulsButton;

    [Header("Rewards")]
    [SerializeField, Min(0), Tooltip("Души за выбор «взять души» при доборе.")]
    private int _soulsPerDraw = 3;

    /// <summary>
    /// Stays true until the first preparation phase completes; ResetForNewBattle sets it back.
    /// </summary>
    private bool _isFirstTurn = true;
    /// <summary>
    /// Set when the start-turn button is used in the current preparation phase and cleared when a
    /// new phase starts or a battle resets, so the lever cannot start two turns in one phase.
    /// </summary>
    private bool _turnStartReserved;

    public BattleState CurrentState { get; private set; }
    public bool IsFirstTurn => _isFirstTurn;

    private void Awake()
    {
        // Unassigned references are looked up in the scene; _playerDamagable and the buttons get
        // no lookup and are null-checked where they are used.
        if (_turnManager == null)
            _turnManager = FindAnyObjectByType<TurnManager>();
        if (_autoBattleManager == null)
            _autoBattleManager = FindAnyObjectByType<AutoBattleManager>();
        if (_cameraManager == null)
            _cameraManager = FindAnyObjectByType<CameraManager>();
    }

    private void OnEnable()
    {
        // Subscribing here and unsubscribing in OnDisable keeps a disabled machine from reacting
        // to the static events.
        GameEvents.OnTurnPreparationStarted += HandleTurnPreparationStarted;
        GameEvents.OnTurnPreparationCompleted += HandleTurnPreparationCompleted;
        GameEvents.OnAutoBattleResolved += HandleAutoBattleResolved;
        GameEvents.OnPlayerDrawSoul += HandlePlayerDrawSoul;
        MapEvents.OnBattleWon += HandleBattleWon;
        MapEvents.OnBattleLost += HandleBattleLost;
        MapEvents.OnBattleConceded += HandleBattleConceded;
    }

    private void OnDisable()
    {
        GameEvents.OnTurnPreparationStarted -= HandleTurnPreparationStarted;
        GameEvents.OnTurnPreparationCompleted -= HandleTurnPreparationCompleted;
        GameEvents.OnAutoBattleResolved -= HandleAutoBattleResolved;
        GameEvents.OnPlayerDrawSoul -= HandlePlayerDrawSoul;
        MapEvents.OnBattleWon -= HandleBattleWon;
        MapEvents.OnBattleLost -= HandleBattleLost;
        MapEvents.OnBattleConceded -= HandleBattleConceded;
    }

    public void ResetForNewBattle()
    {
        // Clearing CurrentState disables every button until the next preparation-started event
        // enters PreparationState.
        _isFirstTurn = true;
        _turnStartReserved = false;
        CurrentState = null;
        UpdateButtons();
    }

    /// <summary>Резервирует старт хода: только один раз за фазу подготовки.</summary>
    public bool TryReserveTurnStart()
    {
        // Two quick presses in one preparation phase return true and then false.
        if (!(CurrentState is PreparationState) || _turnStartReserved)
            return false;

        _turnStartReserved = true;
        UpdateButtons();
        return true;
    }

    /// <summary>Открывает выдачу награды, если идёт выбор добора.</summary>
    public bool TryBeginRewardDelivery()
    {
        if (!(CurrentState is DrawChoiceState))
            return false;

        // After this call the state is no longer DrawChoiceState, so a second reward request in
        // the same turn returns false.
        Enter(new RewardDeliveryState());
        return true;
    }

    /// <summary>Награда выдана: рычаг возвращается и ход переходит игроку.</summary>
    public void CompleteRewardDelivery()
    {
        if (!(CurrentState is RewardDeliveryState))
            return;

        // The state is entered before the camera switch and the presentation, so the buttons are
        // already disabled during the return; CompletePostBattleReturn is handed to
        // PlayTurnReturnPresentation as its argument.
        Enter(new ReturnToPlayerState());
        if (_cameraManager != null)
            _cameraManager.SwitchToNormalMode();
        _turnManager.PlayTurnReturnPresentation(_turnManager.CompletePostBattleReturn);
    }

    /// <summary>
    /// The start button is enabled only in preparation before a reservation, and both draw buttons
    /// only in DrawChoiceState; any other state, including null, disables all three.
    /// </summary>
    public void UpdateButtons()
    {
        if (_startTurnButton != null)
            _startTurnButton.Interactable = CurrentState is PreparationState && !_turnStartReserved;
        if (_takeCardButton != null)
            _takeCardButton.Interactable = CurrentState is DrawChoiceState;
        if (_takeSoulsButton != null)
            _takeSoulsButton.Interactable = CurrentState is DrawChoiceState;
    }

    private void HandleTurnPreparationStarted()
    {
        // The flag is cleared before Enter so that the UpdateButtons call inside Enter already
        // sees the start button as free.
        _turnStartReserved = false;
        Enter(new PreparationState());
    }

    private void HandleTurnPreparationCompleted()
    {
        if (!(CurrentState is PreparationState))
            return;

        // The first turn counts as over as soon as preparation completes, before the auto battle
        // runs.
        _isFirstTurn = false;
        Enter(new DemonReactionState());
        // The state is entered first, so a resolution event raised during StartAutoBattle still
        // passes the DemonReactionState check.
        _autoBattleManager.StartAutoBattle();
    }

    private void HandleAutoBattleResolved()
    {
        if (!(CurrentState is DemonReactionState))
            return;

        Enter(new DrawChoiceState());
        // Entering DrawChoiceState first enables the draw buttons before the draw starts.
        _turnManager.StartPostBattleDraw();
    }

    private void HandlePlayerDrawSoul()
    {
        // Each soul choice heals the player by _soulsPerDraw, 3 by default.
        if (_playerDamagable != null)
            _playerDamagable.Heal(_soulsPerDraw);
    }

    private void HandleBattleWon() => EndBattle("победа");

    private void HandleBattleLost() => EndBattle("поражение");

    private void HandleBattleConceded() => EndBattle("ничья");

    private void EndBattle(string result)
    {
        // Only the state and the buttons are cleared here; the flags stay as they are until
        // ResetForNewBattle.
        CurrentState = null;
        UpdateButtons();
        Debug.Log($"BattleStateMachine: бой окончен, {result}.");
    }

    private void Enter(BattleState state)
    {
        // Listeners of BattleStateChanged run only after the buttons already match the new state.
        CurrentState = state;
        Debug.Log($"BattleStateMachine: {state}");
        UpdateButtons();
        GameEvents.InvokeBattleStateChanged(state);
    }
}
