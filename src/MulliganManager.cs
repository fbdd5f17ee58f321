/*
 * Lets the player swap cards in hand during a mulligan phase. StartMulligan turns the mode on and
 * shows the panel. While the mode is on, a click on a card that is really in the hand, with swaps
 * left, trades it for a different card drawn through the discard pile manager. The old card's data
 * goes to discard, and EndMulligan is scheduled 0.1 seconds later. The swap counter is filled in
 * Start and ResetMulligansAmount and drops by one per successful swap.
 */
using UnityEngine;
using System.Linq;

public class MulliganManager : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private DiscardPileManager _discardPileManager;
    [SerializeField] private HandManager _handManager;
    [SerializeField] private BattleStateMachine _battleStateMachine;

    [Header("Settings")]
    [SerializeField] private int _maxMulligansAmount;

    [Header("UI")]
    [SerializeField] private GameObject _mulliganPanel;

    private bool _isActive = false;
    private int _mulligansLeft;
    public bool IsActive => _isActive;

    public int MulligansAmount { get => _mulligansLeft; set => _mulligansLeft = value; }


    private void Start()
    {
        // The panel starts hidden, so the mulligan UI appears only after StartMulligan.
        if (_mulliganPanel != null && _mulliganPanel.activeSelf)
            _mulliganPanel.SetActive(false);

        _mulligansLeft = _maxMulligansAmount;
    }

    private void OnEnable()
    {
        GameEvents.OnCardClickedInHand += OnCardClickedInHand;
    }

    private void OnDisable()
    {
        GameEvents.OnCardClickedInHand -= OnCardClickedInHand;
    }

    /// <summary>
    /// The button argument is passed through the started event unchanged and may be null.
    /// </summary>
    public void StartMulligan(GameObject buttonThatStartedMulligan = null)
    {
        _isActive = true;

        if (_mulliganPanel != null)
            _mulliganPanel.SetActive(true);

        GameEvents.InvokeMulliganStarted(buttonThatStartedMulligan);

        Debug.Log("Мулиган активирован.");
    }

    public void EndMulligan()
    {
        // The parameterless form always raises MulliganEnded, and the delayed calls in
        // OnCardClickedInHand name this method.
        EndMulligan(true);
    }

    public void EndMulligan(bool invokeEvent)
    {
        _isActive = false;

        if (_mulliganPanel != null)
            _mulliganPanel.SetActive(false);

        if (invokeEvent)
        {
            GameEvents.InvokeMulliganEnded();
        }
    }

    public void ResetForNewBattle()
    {
        // CancelInvoke drops any pending delayed EndMulligan from the last battle, so it cannot
        // fire later and raise the ended event; the mode then ends silently.
        CancelInvoke();
        EndMulligan(false);
    }

    public void ResetMulligansAmount()
    {
        _mulligansLeft = _maxMulligansAmount;
    }


    private void OnCardClickedInHand(Card card)
    {
        // Clicks are ignored when the mode is off, when no swaps are left, or when the card is not
        // in this hand.
        if (!_isActive || _mulligansLeft <= 0 || !_handManager.CardsInHand.Contains(card))
            return;

        if (card.IsGenerated)
        {
            Debug.Log("Нельзя замуллиганить сгенерированную карту.");
            return;
        }

        // The replacement must differ from the clicked card's data. If none is found, no swap is
        // spent, but the mode still ends after the delay.
        CardDataSO newCardData = _discardPileManager.DrawRandomDifferent(card.Data.Data);
        if (newCardData == null)
        {
            Debug.LogWarning("Не удалось найти карту для замены (колода пуста или все карты одинаковые).");
            Invoke(nameof(EndMulligan), 0.1f);
            return;
        }

        _discardPileManager.AddToDiscard(card.Data.Data);
        _handManager.RemoveCardWithDestroy(card);
        _handManager.AddCard(newCardData, false);
        // For example, with 2 swaps left, one successful click leaves 1. At 0, the guard above
        // ignores further clicks.
        _mulligansLeft--;

        Debug.Log($"Карта заменена на {newCardData.cardName}");

        // Each successful swap closes the mode after 0.1 seconds, so one StartMulligan allows one
        // swap.
        Invoke(nameof(EndMulligan), 0.1f);
    }
}
