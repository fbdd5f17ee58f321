using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Управляет пулом добора и сбросом игрока.
/// Карта удаляется из добора после вытягивания;
/// пустой добор пересобирается из сброса.
/// </summary>
public class DiscardPileManager : MonoBehaviour
{
    [Header("References")]
    [Tooltip("Ссылка на DeckManager (источник начальной колоды).")]
    [SerializeField] private DeckManager _deckManager;

    /// <summary>
    /// Holds CardDataSO references, and the same asset may appear several times.
    /// </summary>
    private List<CardDataSO> _drawDeck = new List<CardDataSO>();
    private List<CardDataSO> _discardPile = new List<CardDataSO>();
    private bool _initialized;

    public int DrawDeckCount => _drawDeck.Count;
    public int DiscardPileCount => _discardPile.Count;

    private void OnEnable()
    {
        // While enabled, every card death is offered to the discard pile automatically.
        GameEvents.OnCardDied += HandleCardDied;
    }

    private void OnDisable()
    {
        GameEvents.OnCardDied -= HandleCardDied;
    }

    /// <summary>
    /// Инициализирует добор из колоды игрока и очищает сброс.
    /// </summary>
    public void Initialize(DeckManager deckManager = null)
    {
        // Runs only once. ResetForNewBattle ignores this flag and always rebuilds.
        if (_initialized)
        {
            return;
        }

        if (deckManager != null)
        {
            _deckManager = deckManager;
        }

        if (_deckManager == null)
        {
            // Without an assigned or passed DeckManager, falls back to the first one found in the
            // scene.
            _deckManager = Object.FindFirstObjectByType<DeckManager>();
        }

        if (_deckManager != null)
        {
            _drawDeck = BuildPlayableDeck();
            ShuffleDrawDeck();
        }
        else
        {
            Debug.LogWarning("DiscardPileManager: DeckManager не найден, колода будет пуста.");
            _drawDeck = new List<CardDataSO>();
        }

        _discardPile.Clear();
        _initialized = true;
        Debug.Log($"DiscardPileManager инициализирован: добор={_drawDeck.Count}, сброс={_discardPile.Count}");
    }

    /// <summary>
    /// Сбрасывает пулы для нового боя.
    /// </summary>
    public void ResetForNewBattle()
    {
        if (_deckManager == null)
        {
            _deckManager = Object.FindFirstObjectByType<DeckManager>();
        }

        _drawDeck = _deckManager != null
            ? BuildPlayableDeck()
            : new List<CardDataSO>();
        _discardPile.Clear();
        ShuffleDrawDeck();
        _initialized = true;
    }

    /// <summary>
    /// Перемешивает добор.
    /// </summary>
    public void ShuffleDrawDeck()
    {
        // Backward Fisher–Yates shuffle. Random.Range(0, i + 1) covers 0..i.
        for (int i = _drawDeck.Count - 1; i > 0; i--)
        {
            int randomIndex = Random.Range(0, i + 1);
            (_drawDeck[i], _drawDeck[randomIndex]) =
                (_drawDeck[randomIndex], _drawDeck[i]);
        }
    }

    /// <summary>
    /// Добавляет карту в пул сброса.
    /// </summary>
    public void AddToDiscard(CardDataSO card)
    {
        // Null and non-playable cards never enter the discard pile.
        if (card != null && card.isPlayable)
        {
            _discardPile.Add(card);
        }
    }

    /// <summary>
    /// Добавляет умершую карту игрока в сброс.
    /// Карты врага и generated-карты к игроку не относятся.
    /// </summary>
    public bool TryAddPlayerCardToDiscard(Card card)
    {
        // Only non-generated, playable Player-typed cards are accepted, so enemy and None-typed
        // contract cards are rejected.
        if (card == null ||
            card.TypeOfCard != BattleManager.Type.Player ||
            card.IsGenerated ||
            card.Data == null ||
            card.Data.Data == null ||
            !card.Data.Data.isPlayable)
        {
            return false;
        }

        AddToDiscard(card.Data.Data);
        return true;
    }

    /// <summary>
    /// Вытягивает случайную карту из добора.
    /// Если добор пуст — пересобирает его из сброса.
    /// </summary>
    public CardDataSO DrawRandomFromDrawDeck()
    {
        // The discard is reshuffled into the draw pile only when the draw pile is empty. Returns
        // null only when both piles are empty.
        if (_drawDeck.Count == 0)
        {
            if (_discardPile.Count == 0)
            {
                return null;
            }

            _drawDeck = new List<CardDataSO>(_discardPile);
            _discardPile.Clear();
            ShuffleDrawDeck();
        }

        int index = Random.Range(0, _drawDeck.Count);
        CardDataSO card = _drawDeck[index];
        _drawDeck.RemoveAt(index);
        return card;
    }

    private List<CardDataSO> BuildPlayableDeck()
    {
        List<CardDataSO> result = new List<CardDataSO>();
        if (_deckManager == null)
        {
            return result;
        }

        foreach (CardDataSO card in _deckManager.GetDeck())
        {
            if (card != null && card.isPlayable)
            {
                result.Add(card);
            }
        }

        return result;
    }

    private void HandleCardDied(Card deadCard, Card _)
    {
        TryAddPlayerCardToDiscard(deadCard);
    }

    /// <summary>
    /// Берет случайную карту из добора или сброса,
    /// гарантируя, что это не та же карта, что исключена.
    /// Сравнивает карты по дизайну, не по локальному InstanceID.
    /// </summary>
    public CardDataSO DrawRandomDifferent(CardDataSO exclude)
    {
        // A null exclusion falls back to a normal draw, including the reshuffle.
        if (exclude == null)
        {
            return DrawRandomFromDrawDeck();
        }

        // Сначала ищем в drawDeck
        var candidates = _drawDeck.FindAll(c => !CardDataSO.HasSameDesign(c, exclude));
        if (candidates.Count > 0)
        {
            int index = Random.Range(0, candidates.Count);
            CardDataSO pick = candidates[index];
            // Remove drops the first matching reference, which is the same asset that was picked.
            _drawDeck.Remove(pick);
            return pick;
        }

        // Затем в discardPile
        candidates = _discardPile.FindAll(c => !CardDataSO.HasSameDesign(c, exclude));
        // A card from the discard is taken directly, without reshuffling it into the draw pile.
        if (candidates.Count > 0)
        {
            int index = Random.Range(0, candidates.Count);
            CardDataSO pick = candidates[index];
            _discardPile.Remove(pick);
            return pick;
        }

        // Объединяем добор и сброс, перемешиваем и пробуем снова
        var combined = new List<CardDataSO>(_drawDeck);
        combined.AddRange(_discardPile);
        if (combined.FindAll(c => !CardDataSO.HasSameDesign(c, exclude)).Count > 0)
        {
            _drawDeck = combined;
            _discardPile.Clear();
            ShuffleDrawDeck();

            candidates = _drawDeck.FindAll(c => !CardDataSO.HasSameDesign(c, exclude));
            if (candidates.Count > 0)
            {
                int index = Random.Range(0, candidates.Count);
                CardDataSO pick = candidates[index];
                _drawDeck.Remove(pick);
                return pick;
            }
        }

        // Reached when both piles are empty or every card in them shares the excluded design.
        Debug.LogWarning("DrawRandomDifferent: не найдено ни одной карты, отличной от исключаемой.");
        return null;
    }
}
