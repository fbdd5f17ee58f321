/*
 * Runs the turn loop of a battle. It counts turns, fills the hand and starts the bot turn on the
 * first turn, and gates the start-turn button through the battle state machine. It waits for a
 * lever presentation or a realtime timeout before announcing a turn start, and it handles the
 * post-battle reward choice, a one-time concession offer and resets between battles. Other systems
 * mostly learn of each step through GameEvents. A generation counter makes pending animation
 * callbacks and timeout coroutines stale whenever a turn start is reissued, turns are stopped or a
 * battle is reset.
 */
using DG.Tweening;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;
using TMPro;
using System.Collections;
using System.Collections.Generic;

public class TurnManager : MonoBehaviour
{
    [Header("Startup")]
    [SerializeField, Tooltip("Запускать первый бой автоматически. Отключите, если жизненным циклом боя управляет LocationFlow.")]
    private bool _startBattleOnStart = true;

    [Header("References")]
    [SerializeField, Tooltip("Менеджер колод (дискард и добор).")]
    private DiscardPileManager _discardPileManager;
    [SerializeField, Tooltip("Менеджер руки игрока.")]
    private HandManager _handManager;
    [SerializeField, Tooltip("Менеджер муллигана.")]
    private MulliganManager _mulliganManager;
    [SerializeField, Tooltip("Менеджер автобоя.")]
    private AutoBattleManager _autoBattleManager;
    [SerializeField, Tooltip("Машина состояний боя.")]
    private BattleStateMachine _battleStateMachine;
    [SerializeField, Tooltip("Менеджер выбора карт. Нужен, чтобы вернуть выбранную карту в руку до анимации рычага.")]
    private SelectionManager _selectionManager;

    [Header("Turn Start")]
    [SerializeField, Tooltip("Компонент, проигрывающий анимацию рычага до начала хода.")]
    private MonoBehaviour _turnStartPresentationRef;
    [SerializeField, Min(0.5f), Tooltip("Failsafe: ход продолжится, даже если callback анимации рычага был потерян.")]
    private float _turnStartPresentationTimeout = 2.5f;

    [Header("Concession")]
    [SerializeField, Min(0), Tooltip("После завершения этого хода бой приостанавливается для предложения ничьей. Ноль отключает предложение.")]
    private int _concessionAfterTurn = 12;

    /// <summary>
    /// Cleared by StopTurns or when automatic start is off. While false, preparation, turn starts
    /// and reward buttons are ignored until ResetForNewBattle sets it again.
    /// </summary>
    private bool _isRunning = true;
    private ITurnStartPresentation _turnStartPresentation;
    /// <summary>
    /// Records which reward button was used. CompletePostBattleReturn consumes it to fire the
    /// matching draw event.
    /// </summary>
    private PendingDrawResult _pendingDrawResult = PendingDrawResult.None;
    private Coroutine _turnStartTimeoutRoutine;
    /// <summary>
    /// Each turn start, stop or reset increments this. Callbacks and timeouts compare the value
    /// they captured and ignore themselves when it has moved on.
    /// </summary>
    private int _turnStartGeneration;

    [Header("Settings")]

    [SerializeField, Tooltip("Количество карт, выдаваемое при нажатии на кнопку выдачи карты.")] private int _cardsToAddInHand;

    [Header("UI Buttons")]

    [SerializeField, Tooltip("Кнопка начала хода.")] private InteractableButton _startTurnButton;
    [SerializeField, Tooltip("Кнопка взятия карты.")] private InteractableButton _takeCardButton;
    [SerializeField, Tooltip("Кнопка взятия души.")] private InteractableButton _takeSoulsButton;
    [SerializeField, Tooltip("Кнопка муллигана.")] private InteractableButton[] _mulliganButtons;
    /// <summary>
    /// Kept so OnDestroy removes exactly the delegates that Start added.
    /// </summary>
    private UnityAction[] _mulliganListeners;


    private int _turnCount = 0;
    private bool _isWaitingForPostBattleDraw = false;
    private bool _isTurnStartPending;
    private bool _isAwaitingConcession;
    private bool _concessionWasOffered;

    public int TurnCount => _turnCount;
    public bool IsWaitingForPostBattleDraw => _isWaitingForPostBattleDraw;
    public bool IsAwaitingConcession => _isAwaitingConcession;

    /// <summary>
    /// Disabling also stops the manager immediately, not just at Start.
    /// </summary>
    public void SetAutomaticBattleStart(bool enabled)
    {
        _startBattleOnStart = enabled;
        if (!enabled)
            _isRunning = false;
    }

    private void Awake()
    {
        // Lookups below fall back to a scene search only for references left unassigned.
        _turnStartPresentation = _turnStartPresentationRef as ITurnStartPresentation;
        if (_turnStartPresentationRef != null && _turnStartPresentation == null)
            Debug.LogError("TurnManager: Turn Start Presentation должен реализовывать ITurnStartPresentation.", this);

        if (_discardPileManager == null)
            _discardPileManager = FindAnyObjectByType<DiscardPileManager>();
        if (_handManager == null)
            _handManager = FindAnyObjectByType<HandManager>();
        if (_mulliganManager == null)
            _mulliganManager = FindAnyObjectByType<MulliganManager>();
        if (_autoBattleManager == null)
            _autoBattleManager = FindAnyObjectByType<AutoBattleManager>();
        if (_battleStateMachine == null)
            _battleStateMachine = FindAnyObjectByType<BattleStateMachine>();
        if (_selectionManager == null)
            _selectionManager = FindAnyObjectByType<SelectionManager>();
    }

    void Start()
    {
        if (_startTurnButton != null)
            _startTurnButton.OnClick.AddListener(StartTurn);
        if (_takeCardButton != null)
            _takeCardButton.OnClick.AddListener(OnTakeCard);
        if (_takeSoulsButton != null)
            _takeSoulsButton.OnClick.AddListener(OnTakeSouls);
        if (_mulliganButtons != null && _mulliganButtons.Length > 0)
        {
            // Each lambda captures its own button and passes it to StartMulligan, so the mulligan
            // manager knows which button was pressed.
            _mulliganListeners = System.Array.ConvertAll(_mulliganButtons, mulliganButton => (UnityAction)(() => StartMulligan(mulliganButton.gameObject)));
            for (int i = 0; i < _mulliganButtons.Length; i++)
                _mulliganButtons[i].OnClick.AddListener(_mulliganListeners[i]);
            Debug.Log("На кнопки муллигана повешены события!");
        }

        if (_startBattleOnStart)
            StartTurnPreparation();
        else
            _isRunning = false;
    }

    private void OnDestroy()
    {
        if (_startTurnButton != null)
            _startTurnButton.OnClick.RemoveListener(StartTurn);
        if (_takeCardButton != null)
            _takeCardButton.OnClick.RemoveListener(OnTakeCard);
        if (_takeSoulsButton != null)
            _takeSoulsButton.OnClick.RemoveListener(OnTakeSouls);
        // This array exists only when Start registered mulligan buttons, which keeps the loop from
        // running on a null button array.
        if (_mulliganListeners != null)
            for (int i = 0; i < _mulliganButtons.Length; i++)
                _mulliganButtons[i].OnClick.RemoveListener(_mulliganListeners[i]);
    }

    public void StartTurnPreparation()
    {
        if (!_isRunning)
            return;

        Debug.Log($"Начало подготовки хода {_turnCount + 1}");
        // The counter rises before the events fire, so listeners see the new turn number, and the
        // first turn is 1.
        _turnCount++;
        GameEvents.InvokeTurnChanged(_turnCount);
        GameEvents.InvokeTurnPreparationStarted();

        if (_battleStateMachine != null && _battleStateMachine.IsFirstTurn)
        {
            // Draws MaxHandSize cards, however many are already held, and stops early if the deck
            // runs out.
            AddRandomCardsToHand(_handManager.MaxHandSize);
            
            BotManager botManager = FindAnyObjectByType<BotManager>();
            if (botManager != null)
            {
                // Started by method name, so it depends on BotManager having a coroutine called
                // exactly this.
                botManager.StartCoroutine("PerformBotTurnCoroutine");
            }
        }
    }

    public void StartMulligan(GameObject buttonThatStartedMulligan = null)
    {
        if (!_isRunning || _isAwaitingConcession) return;

        if (_mulliganManager != null)
        {
            _mulliganManager.StartMulligan(buttonThatStartedMulligan);
        }
        else
        {
            Debug.LogWarning("MulliganManager не назначен!");
        }
    }

    public void StartTurn()
    {
        // Rejects repeat clicks while a start is pending or a concession offer is open. The state
        // machine may also refuse the reservation.
        if (!_isRunning || _isTurnStartPending || _isAwaitingConcession)
            return;

        if (_battleStateMachine != null && !_battleStateMachine.TryReserveTurnStart())
            return;

        _isTurnStartPending = true;
        // The generation is bumped before the timeout starts, so any earlier timeout or callback
        // is already stale.
        _turnStartTimeoutRoutine = StartCoroutine(TurnStartTimeout(++_turnStartGeneration));

        if (_startTurnButton != null)
            _startTurnButton.Interactable = false;

        GameEvents.InvokeTurnStartRequested();

        // A selected card goes back to the hand first, and the presentation starts from that
        // callback.
        if (_selectionManager != null && _selectionManager.SelectedCard != null)
        {
            _selectionManager.ReturnSelectedCardToHand(BeginTurnStartPresentation);
            return;
        }

        BeginTurnStartPresentation();
    }

    private void BeginTurnStartPresentation()
    {
        // Re-checked because the callback may arrive after StopTurns or a reset.
        if (!_isTurnStartPending || !_isRunning)
            return;

        if (_turnStartPresentation != null)
        {
            // Captured so a late animation callback can be matched against this specific start.
            int generation = _turnStartGeneration;
            _turnStartPresentation.PlayTurnStartAnimation(() => OnTurnStartAnimationCompleted(generation));
            return;
        }

        OnTurnStartAnimationCompleted(_turnStartGeneration);
    }


    public void EndTurn()
    {
        Debug.Log($"Ход {_turnCount} закончен.");
        GameEvents.InvokeTurnActionCompleted();

        // Pauses the loop: the next preparation waits until ResolveConcession is called.
        if (!_concessionWasOffered && _concessionAfterTurn > 0 && _turnCount >= _concessionAfterTurn)
        {
            _concessionWasOffered = true;
            _isAwaitingConcession = true;
            GameEvents.InvokeConcedeOffered();
            return;
        }

        PrepareNextTurn();
    }

    /// <summary>
    /// Returns false when no offer is pending. Accepting stops turns; declining fires
    /// ConcedeRejected and continues to the next turn.
    /// </summary>
    public bool ResolveConcession(bool accepted)
    {
        if (!_isAwaitingConcession)
            return false;

        _isAwaitingConcession = false;
        if (accepted)
        {
            StopTurns();
            return true;
        }

        GameEvents.InvokeConcedeRejected();
        PrepareNextTurn();
        return true;
    }

    /// <summary>
    /// Bumping the generation makes any in-flight animation callback stale, and StopAllCoroutines
    /// kills the timeout. _isTurnStartPending is left as is until ResetForNewBattle.
    /// </summary>
    public void StopTurns()
    {
        _isRunning = false;
        _turnStartGeneration++;
        _turnStartTimeoutRoutine = null;
        StopAllCoroutines();
    }

    /// <summary>
    /// Clears all per-battle state but does not start a turn; BeginNewBattle does that.
    /// </summary>
    public void ResetForNewBattle()
    {
        StopAllCoroutines();
        _turnStartGeneration++;
        _turnStartTimeoutRoutine = null;

        _turnCount = 0;
        _isRunning = true;
        _isWaitingForPostBattleDraw = false;
        _isTurnStartPending = false;
        _isAwaitingConcession = false;
        _concessionWasOffered = false;
        _pendingDrawResult = PendingDrawResult.None;
    }

    public void BeginNewBattle(bool concessionAvailable = true)
    {
        ResetForNewBattle();
        // Passing false marks the offer as already made, so EndTurn never offers a concession this
        // battle.
        _concessionWasOffered = !concessionAvailable; // ничья с боссом не предлагается

        Debug.Log("TurnManager: запуск новой боевой сессии.");

        if (_mulliganManager != null)
        {
            _mulliganManager.ResetMulligansAmount();
        }

        if (_mulliganButtons != null)
            System.Array.ForEach(_mulliganButtons, mulliganButton => mulliganButton.gameObject.SetActive(true));

        StartTurnPreparation();
    }

    /// <summary>
    /// Repeat calls are ignored while a draw is pending. The camera switch and view toggle prepare
    /// the board for the reward choice.
    /// </summary>
    public void StartPostBattleDraw()
    {
        if (_isWaitingForPostBattleDraw)
            return;

        _isWaitingForPostBattleDraw = true;

        CameraManager cameraManager = FindAnyObjectByType<CameraManager>();
        if (cameraManager != null)
        {
            cameraManager.SwitchToPostBattleMode();
            cameraManager.CanSwitchView = true;
        }
        else
        {
            Debug.LogError("CameraManager not found for post-battle draw!");
        }

        _battleStateMachine?.UpdateButtons();
        Debug.Log("TurnManager: начат обязательный добор после боя.");
    }

    /// <summary>
    /// Hands control back to the state machine once a reward has been taken.
    /// </summary>
    public void CompletePostBattleDraw()
    {
        if (!_isWaitingForPostBattleDraw)
            return;

        _isWaitingForPostBattleDraw = false;
        _battleStateMachine?.CompleteRewardDelivery();
    }

    /// <summary>
    /// Without a presentation the callback runs at once, so callers always get it.
    /// </summary>
    public void PlayTurnReturnPresentation(System.Action onCompleted)
    {
        if (_turnStartPresentation != null)
        {
            _turnStartPresentation.PlayTurnReturnAnimation(onCompleted);
            return;
        }

        onCompleted?.Invoke();
    }

    public void CompletePostBattleReturn()
    {
        // The pending result is read and cleared before EndTurn runs, so a later return cannot
        // fire the same draw event twice.
        PendingDrawResult drawResult = _pendingDrawResult;
        _pendingDrawResult = PendingDrawResult.None;

        EndTurn();

        // Draw events fire after EndTurn, so the next turn's preparation has already begun.
        if (drawResult == PendingDrawResult.Main)
            GameEvents.InvokePlayerDrawMain();
        else if (drawResult == PendingDrawResult.Souls)
            GameEvents.InvokePlayerDrawSoul();

        // The collection phase stays open while a concession offer is pending.
        if (!_isAwaitingConcession)
            GameEvents.InvokeCollectionPhaseEnded();
    }

    private void OnTurnStartAnimationCompleted(int generation)
    {
        if (generation != _turnStartGeneration || !_isTurnStartPending || !_isRunning)
            return;

        // A completed animation cancels the failsafe so the turn does not start twice.
        if (_turnStartTimeoutRoutine != null)
        {
            StopCoroutine(_turnStartTimeoutRoutine);
            _turnStartTimeoutRoutine = null;
        }

        CompleteTurnStart();
    }

    private IEnumerator TurnStartTimeout(int generation)
    {
        yield return new WaitForSecondsRealtime(_turnStartPresentationTimeout);

        if (generation != _turnStartGeneration || !_isTurnStartPending || !_isRunning)
            yield break;

        _turnStartTimeoutRoutine = null;
        Debug.LogWarning("TurnManager: callback анимации рычага не пришёл вовремя; ход продолжен защитным таймаутом.", this);
        CompleteTurnStart();
    }

    /// <summary>
    /// The pending flag is cleared even when stopped, so a later StartTurn is not blocked by it.
    /// </summary>
    private void CompleteTurnStart()
    {
        _isTurnStartPending = false;

        if (!_isRunning)
            return;

        Debug.Log($"Ход {_turnCount} начат!");
        GameEvents.InvokeTurnStarted();
        GameEvents.InvokeTurnPreparationCompleted();
    }

    private void OnTakeCard()
    {
        if (!_isRunning || _isAwaitingConcession) return;

        // Works only after the state machine opens the post-battle delivery window; otherwise the
        // click does nothing.
        if (_battleStateMachine == null || !_battleStateMachine.TryBeginRewardDelivery())
            return; // Add card only after the post-battle delivery window has opened.

        
        AddRandomCardsToHand(_cardsToAddInHand);
        _pendingDrawResult = PendingDrawResult.Main;
        CompletePostBattleDraw();
    }

    private void OnTakeSouls()
    {
        if (!_isRunning || _isAwaitingConcession) return;

        if (_battleStateMachine == null || !_battleStateMachine.TryBeginRewardDelivery())
            return; // Add soul only after the post-battle delivery window has opened.

        Debug.Log("Взяли 3 души");
        // Only records the choice; the soul draw event fires later from CompletePostBattleReturn.
        _pendingDrawResult = PendingDrawResult.Souls;
        CompletePostBattleDraw();
    }

    private void AddRandomCardsToHand(int amount)
    {
        for (int i = 0; i < amount; i++)
        {
            // A null result means the draw deck is empty. Cards already drawn stay in hand and the
            // rest are skipped.
            CardDataSO drawnCard = _discardPileManager.DrawRandomFromDrawDeck();

            if (drawnCard == null)
            {
                Debug.LogWarning("Колода пуста, нельзя добрать карты.");
                return;
            }

            _handManager.AddCard(drawnCard);
        }
    }

    private void PrepareNextTurn()
    {
        if (!_isRunning)
            return;

        StartTurnPreparation();
    }

    /// <summary>
    /// Which reward the player chose, kept until the return animation finishes.
    /// </summary>
    private enum PendingDrawResult
    {
        None,
        Main,
        Souls
    }
}
