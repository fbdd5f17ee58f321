/*
 * Resets every battle subsystem in a fixed order and starts a fresh battle through the
 * IBattleSession interface. TakeLifecycleOwnership turns off TurnManager's automatic start, so
 * battles begin only through StartNewBattle. Each service is optional and is skipped when it is
 * null. _isResetting drops calls that arrive during a reset and is cleared in finally, even if a
 * step throws.
 */
using System.Collections.Generic;
using UnityEngine;

public sealed class BattleSessionController : MonoBehaviour, IBattleSession
{
    [Header("Battlefield")]
    [SerializeField] private SlotsMap _slotsMap;
    [SerializeField] private HandManager _handManager;
    [SerializeField] private SelectionManager _selectionManager;
    [SerializeField] private MulliganManager _mulliganManager;

    [Header("Battle Runtime")]
    [SerializeField] private AutoBattleManager _autoBattleManager;
    [SerializeField] private TurnManager _turnManager;
    [SerializeField] private BattleStateMachine _battleStateMachine;
    [SerializeField] private DiscardPileManager _discardPileManager;
    [SerializeField] private BotManager _botManager;

    [Header("Presentation")]
    [SerializeField] private CameraManager _cameraManager;
    [SerializeField] private ResultPanelManager _resultPanelManager;

    /// <summary>
    /// Set only while StartNewBattle runs, to guard against a nested call.
    /// </summary>
    private bool _isResetting;

    public void TakeLifecycleOwnership()
    {
        if (_turnManager == null)
        {
            Debug.LogError("[BattleSession] TurnManager is not assigned; " +
                           "external lifecycle cannot be enabled.", this);
            return;
        }

        // After this, StartNewBattle must be called for each battle to begin.
        _turnManager.SetAutomaticBattleStart(false);
    }

    public void StartNewBattle(int battleIndex, bool isBossBattle, int battleSeed)
    {
        // A nested call, for example from a BattleStarted handler, is dropped rather than queued.
        if (_isResetting)
        {
            return;
        }

        _isResetting = true;
        try
        {
            // The auto battle reset is split in two. It starts first and is completed only after
            // BattleStarted has been raised.
            _autoBattleManager?.ResetForNewBattle();

            _turnManager?.ResetForNewBattle();
            _selectionManager?.ResetForNewBattle();
            _mulliganManager?.ResetForNewBattle();
            // The board is cleared before the hand and discard pile are reset.
            ClearBattlefield();
            _handManager?.ClearHand();
            _discardPileManager?.ResetForNewBattle();

            // Raised after the board, hand and turn state have been reset, but before the bot is
            // prepared and the turn begins.
            GameEvents.InvokeBattleStarted();

            _autoBattleManager?.CompleteBattleReset();

            if (_botManager != null)
            {
                // Battle index, boss flag and seed go to the bot unchanged.
                _botManager.PrepareForBattle(battleIndex, isBossBattle, battleSeed);
                _botManager.SetBrainActive(true);
            }

            _resultPanelManager?.ResetForNewBattle();

            if (_cameraManager != null)
            {
                _cameraManager.SwitchToNormalMode();
                _cameraManager.CanSwitchView = true;
            }

            _battleStateMachine?.ResetForNewBattle();
            // This comes last so every other system is ready. A normal battle passes true and a
            // boss battle passes false.
            _turnManager?.BeginNewBattle(!isBossBattle);

            Debug.Log($"[BattleSession] Fresh {(isBossBattle ? "boss " : string.Empty)}battle prepared (index={battleIndex}).", this);
        }
        finally
        {
            _isResetting = false;
        }
    }

    private void ClearBattlefield()
    {
        if (_slotsMap == null || _slotsMap.Map == null)
        {
            return;
        }

        // The set makes sure a card found in more than one slot is handled only once.
        HashSet<Card> clearedCards = new HashSet<Card>();
        foreach (SlotCellData cell in _slotsMap.Map)
        {
            Slot slot = cell.SlotInCell;
            if (slot == null)
            {
                continue;
            }
            if (slot.CurrentCard != null)
            {
                clearedCards.Add(slot.CurrentCard);
            }
            // Each slot is cleared, whether or not it holds a card.
            slot.Clear();
        }

        foreach (Card card in clearedCards)
        {
            if (card == null)
            {
                continue;
            }
            // DOTween's DOKill with complete set to false stops the tweens on the card without
            // finishing them, so no tween keeps driving a destroyed transform.
            DG.Tweening.ShortcutExtensions.DOKill(card.transform, false);
            // Unity runs Destroy at the end of the frame, so the card is deactivated first to hide
            // it at once.
            card.gameObject.SetActive(false);
            Object.Destroy(card.gameObject);
        }
    }
}
