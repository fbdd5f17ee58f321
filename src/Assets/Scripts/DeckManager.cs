/*
 * Keeps the run's deck as an ordered list of CardInstance objects plus a list of runtime
 * modifiers, and derives from them the resolved CardDataSO list that Count, IsEmpty, GetDeck and
 * DrawRandom read. Most changes to either list end in RebuildResolvedDeck, which resolves each
 * instance against all modifiers and collects the non-null RuntimeData. Initialize fills the
 * instances once from the DeckDataSO asset. CaptureState and RestoreState move instances,
 * modifiers and the max size in and out of a RunDeckState. Design matching in the replace and
 * count methods compares DesignId without regard to case.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Хранит начальную колоду игрока и отдает случайные карты.
/// </summary>
public class DeckManager : MonoBehaviour
{
    [Header("Initial Deck Source")]
    [Tooltip("ScriptableObject с данными начальной колоды.")]
    [SerializeField] private DeckDataSO _deckData;

    /// <summary>
    /// Resolved view rebuilt from _instances; because null instances and null RuntimeData are
    /// skipped, an index here need not match the same index in _instances.
    /// </summary>
    private readonly List<CardDataSO> _deck = new List<CardDataSO>();
    /// <summary>
    /// Ordered list that drives the deck; the index-based methods refer to positions in this list.
    /// </summary>
    private readonly List<CardInstance> _instances = new List<CardInstance>();
    /// <summary>
    /// Every rebuild applies all of these to every instance.
    /// </summary>
    private readonly List<CardRuntimeModifier> _modifiers = new List<CardRuntimeModifier>();
    /// <summary>
    /// Set by Initialize or RestoreState; once it is set, Initialize does nothing.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Set to the instance count by Initialize. It changes only through AdjustMaxDeckSize,
    /// ReplaceDesignGroup and RestoreState, not when cards are added or removed.
    /// </summary>
    private int _maxDeckSize;

    /// <summary>
    /// Текущее количество карт в колоде.
    /// </summary>
    public int Count => _deck.Count;

    /// <summary>
    /// Проверяет, пуста ли колода.
    /// </summary>
    public bool IsEmpty => _deck.Count == 0;

    /// <summary>
    /// Максимальное количество карт в колоде перед началом текущего боя.
    /// </summary>
    public int MaxDeckSize => _maxDeckSize;

    /// <summary>
    /// Инициализирует колоду данными из ScriptableObject.
    /// </summary>
    public void Initialize()
    {
        if (_initialized)
        {
            return;
        }

        _instances.Clear();
        _modifiers.Clear();
        if (_deckData != null)
        {
            foreach (CardDataSO card in _deckData.cards)
            {
                // A null result from Create is skipped, so it does not count toward the max size.
                CardInstance instance = CardInstance.Create(card, CardInstanceOrigin.DeckGeneration);
                if (instance != null)
                {
                    _instances.Add(instance);
                }
            }
        }

        // Captured before any draw, so it reflects the full starting deck.
        _maxDeckSize = _instances.Count;
        // Shuffle also rebuilds _deck, which is how _deck gets filled on first setup.
        Shuffle();
        _initialized = true;

        Debug.Log($"DeckManager инициализирован. В колоде {_deck.Count} карт.");
    }

    /// <summary>
    /// Перемешивает колоду.
    /// </summary>
    public void Shuffle()
    {
        for (int i = 0; i < _instances.Count; i++)
        {
            // The integer Random.Range excludes its upper bound, so each position swaps with
            // itself or a later one. Example with 3 cards: i = 0 picks 0..2 and i = 1 picks 1..2,
            // giving a uniform Fisher–Yates shuffle.
            int randomIndex = Random.Range(i, _instances.Count);
            (_instances[i], _instances[randomIndex]) = (_instances[randomIndex], _instances[i]);
        }

        RebuildResolvedDeck();
    }

    /// <summary>
    /// Добавляет карту в колоду.
    /// </summary>
    public void AddCard(CardDataSO card)
    {
        AddInstance(CardInstance.Create(card, CardInstanceOrigin.DeckGeneration));
    }

    /// <summary>
    /// Добавляет несколько карт в колоду.
    /// </summary>
    public void AddCards(IEnumerable<CardDataSO> cards)
    {
        if (cards == null)
        {
            return;
        }

        foreach (CardDataSO card in cards)
        {
            AddCard(card);
        }
    }

    /// <summary>
    /// Удаляет карту из колоды.
    /// </summary>
    public bool RemoveCard(CardDataSO card)
    {
        // Matching either the resolved data or the base design finds a card even after modifiers
        // have changed it. Only the first match is removed, and a miss gives -1, which
        // RemoveInstanceAt rejects.
        int index = _instances.FindIndex(instance => instance != null &&
            (CardDataSO.HasSameDesign(instance.RuntimeData, card) ||
             CardDataSO.HasSameDesign(instance.Design, card)));
        return RemoveInstanceAt(index);
    }

    /// <summary>
    /// Заменяет экземпляр карты по текущему индексу в колоде.
    /// </summary>
    public bool ReplaceCardAt(int index, CardDataSO replacement)
    {
        // The index is a position in _instances, not in _deck; a null result from Create makes it
        // return false.
        return ReplaceInstanceAt(index, CardInstance.Create(replacement, CardInstanceOrigin.DeckGeneration));
    }

    /// <summary>
    /// Изменяет максимальный размер колоды на delta (не меньше нуля).
    /// </summary>
    public void AdjustMaxDeckSize(int delta)
    {
        // Example: a size of 2 with delta -5 becomes 0, not -3.
        _maxDeckSize = Mathf.Max(0, _maxDeckSize + delta);
    }

    /// <summary>
    /// Возвращает случайную карту из колоды.
    /// </summary>
    public CardDataSO DrawRandom()
    {
        if (_deck.Count == 0)
        {
            return null;
        }

        int randomIndex = Random.Range(0, _deck.Count);
        CardDataSO card = _deck[randomIndex];
        // Removes the instance whose RuntimeData is this same object, which also rebuilds _deck
        // without it.
        RemoveInstanceAt(_instances.FindIndex(instance => instance != null && instance.RuntimeData == card));
        return card;
    }

    /// <summary>
    /// Очищает колоду.
    /// </summary>
    public void Clear()
    {
        // Modifiers, the max size and the initialized flag are left as they are.
        _instances.Clear();
        _deck.Clear();
    }

    /// <summary>
    /// Возвращает текущую колоду.
    /// </summary>
    public List<CardDataSO> GetDeck()
    {
        // Returns the field list itself, which RebuildResolvedDeck clears and refills in place.
        return _deck;
    }

    public IReadOnlyList<CardInstance> GetCardInstances()
    {
        return _instances;
    }

    public IReadOnlyList<CardRuntimeModifier> GetRuntimeModifiers()
    {
        return _modifiers;
    }

    public CardInstance CreateInstance(CardDataSO design, CardInstanceOrigin origin)
    {
        // Only creates the instance; it is not added to the deck.
        return CardInstance.Create(design, origin);
    }

    public void AddInstance(CardInstance instance)
    {
        if (instance == null)
        {
            return;
        }

        _instances.Add(instance);
        RebuildResolvedDeck();
    }

    public bool ReplaceInstanceAt(int index, CardInstance replacement)
    {
        if (replacement == null || index < 0 || index >= _instances.Count)
        {
            return false;
        }

        _instances[index] = replacement;
        RebuildResolvedDeck();
        return true;
    }

    public int ReplaceAllInstancesOfDesign(
        CardDataSO designToReplace,
        CardDataSO replacementDesign,
        CardInstanceOrigin origin)
    {
        if (designToReplace == null || replacementDesign == null)
        {
            return 0;
        }

        string designIdToReplace = designToReplace.DesignId;
        if (string.IsNullOrWhiteSpace(designIdToReplace))
        {
            Debug.LogError(
                $"[DeckManager] Нельзя заменить карту '{designToReplace.name}': " +
                "Card Design ID не заполнен.");
            return 0;
        }

        int replacedCount = 0;
        for (int i = 0; i < _instances.Count; i++)
        {
            CardInstance instance = _instances[i];
            if (instance == null ||
                !string.Equals(instance.CardDesignId, designIdToReplace,
                    System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            _instances[i] = CardInstance.Create(replacementDesign, origin);
            replacedCount++;
        }

        if (replacedCount > 0)
        {
            RebuildResolvedDeck();
        }

        return replacedCount;
    }

    public int ReplaceDesignGroup(
        CardDataSO designToReplace,
        CardDataSO replacementDesign,
        int replacementCount,
        CardInstanceOrigin origin)
    {
        if (designToReplace == null || replacementDesign == null || replacementCount < 1)
        {
            return 0;
        }

        return ReplaceDesignGroup(designToReplace.DesignId, replacementDesign,
            replacementCount, origin);
    }

    public int ReplaceDesignGroup(
        string designIdToReplace,
        CardDataSO replacementDesign,
        int replacementCount,
        CardInstanceOrigin origin)
    {
        // The target id is trimmed; instance ids are compared as they are, without regard to case.
        string normalizedIdToReplace = designIdToReplace?.Trim();
        if (string.IsNullOrWhiteSpace(normalizedIdToReplace) ||
            replacementDesign == null ||
            replacementCount < 1 ||
            string.IsNullOrWhiteSpace(replacementDesign.DesignId))
        {
            return 0;
        }

        int insertIndex = -1;
        int removedCount = 0;
        // Iterating backwards keeps RemoveAt from shifting indices not yet visited, and
        // insertIndex ends at the lowest match. Example: matches at 1 and 4 in 6 cards remove 4,
        // then 1, leaving insertIndex 1.
        for (int i = _instances.Count - 1; i >= 0; i--)
        {
            CardInstance instance = _instances[i];
            if (instance == null ||
                !string.Equals(instance.CardDesignId, normalizedIdToReplace,
                    System.StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            insertIndex = i;
            _instances.RemoveAt(i);
            removedCount++;
        }

        if (removedCount == 0)
        {
            return 0;
        }

        insertIndex = Mathf.Clamp(insertIndex, 0, _instances.Count);
        int insertedCount = 0;
        for (int i = 0; i < replacementCount; i++)
        {
            CardInstance replacement = CardInstance.Create(replacementDesign, origin);
            if (replacement == null)
            {
                continue;
            }

            // The insertedCount offset keeps the replacements contiguous and in order where the
            // first removed card stood.
            _instances.Insert(insertIndex + insertedCount, replacement);
            insertedCount++;
        }

        // Example: removing 2 and inserting 3 raises the max size by 1.
        _maxDeckSize = Mathf.Max(0, _maxDeckSize + insertedCount - removedCount);
        RebuildResolvedDeck();
        // Returns the number inserted, which can be less than replacementCount if Create returns
        // null.
        return insertedCount;
    }

    public int CountInstancesOfDesign(CardDataSO design)
    {
        return design == null ? 0 : CountInstancesOfDesignId(design.DesignId);
    }

    public int CountInstancesOfDesignId(string designId)
    {
        designId = designId?.Trim();
        if (string.IsNullOrWhiteSpace(designId))
        {
            return 0;
        }

        int count = 0;
        foreach (CardInstance instance in _instances)
        {
            if (instance != null &&
                string.Equals(instance.CardDesignId, designId,
                    System.StringComparison.OrdinalIgnoreCase))
            {
                count++;
            }
        }
        return count;
    }

    public bool RemoveInstanceAt(int index)
    {
        if (index < 0 || index >= _instances.Count)
        {
            return false;
        }

        _instances.RemoveAt(index);
        RebuildResolvedDeck();
        return true;
    }

    public void AddRunModifier(CardRuntimeModifier modifier)
    {
        // Modifiers without a design id are dropped, since they could not target any card.
        if (modifier == null || string.IsNullOrWhiteSpace(modifier.CardDesignId))
        {
            return;
        }

        _modifiers.Add(modifier);
        RebuildResolvedDeck();
    }

    public void AddRunModifiers(IEnumerable<CardRuntimeModifier> modifiers)
    {
        if (modifiers == null)
        {
            return;
        }

        // A batch rebuilds once, and only if at least one modifier was accepted.
        bool changed = false;
        foreach (CardRuntimeModifier modifier in modifiers)
        {
            if (modifier != null && !string.IsNullOrWhiteSpace(modifier.CardDesignId))
            {
                _modifiers.Add(modifier);
                changed = true;
            }
        }

        if (changed)
        {
            RebuildResolvedDeck();
        }
    }

    public RunDeckState CaptureState()
    {
        // New lists are built, so later Add or Remove calls on the manager do not change the
        // captured lists.
        return new RunDeckState
        {
            CardInstances = new List<CardInstance>(_instances),
            CardModifiers = new List<CardRuntimeModifier>(_modifiers),
            MaxDeckSize = _maxDeckSize
        };
    }

    public void RestoreState(RunDeckState state)
    {
        if (state == null)
        {
            return;
        }

        _instances.Clear();
        // A null list in the state restores as empty.
        _instances.AddRange(state.CardInstances ?? new List<CardInstance>());
        _modifiers.Clear();
        _modifiers.AddRange(state.CardModifiers ?? new List<CardRuntimeModifier>());
        // The max size is taken as stored, not recomputed from the restored instances.
        _maxDeckSize = state.MaxDeckSize;
        // Marking the deck initialized stops a later Initialize from overwriting the restored
        // deck.
        _initialized = true;
        RebuildResolvedDeck();
    }

    private void RebuildResolvedDeck()
    {
        _deck.Clear();
        foreach (CardInstance instance in _instances)
        {
            if (instance == null)
            {
                continue;
            }

            // Each instance is resolved again on every rebuild, so its RuntimeData reflects the
            // current set of modifiers.
            instance.Resolve(_modifiers);
            // An instance that resolves to null stays in _instances but is left out of _deck and
            // Count.
            if (instance.RuntimeData != null)
            {
                _deck.Add(instance.RuntimeData);
            }
        }
    }
}
