/*
 * Runs the reward shown after a won battle. Begin stores the completion callback and uses up any
 * pending "burning souls" reward from the contract manager. It then builds a shuffled list of
 * demon cards whose designs the player does not own and plays a victory dialogue before showing
 * that list. In burning-souls mode the player picks 2 of exactly 5 cards, and both are added to
 * the deck. Otherwise the player swaps one of their own removable designs for a demon card. Finish
 * closes the view, clears _running and calls the stored callback at most once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public sealed class WinBattleEvent : MonoBehaviour, IWinBattleEvent
{
    [Header("Data")]
    [SerializeField] private DeckDataSO _demonDeck;
    /// <summary>
    /// Sets how many cards the normal exchange offers; burning-souls mode always asks for 5
    /// instead.
    /// </summary>
    [SerializeField, Min(1)] private int _offeredCardCount = 3;
    [SerializeField] private string _victoryDialogueId = "limba.battle.won";

    [Header("Runtime Services")]
    [SerializeField] private DeckManager _playerDeck;
    [SerializeField] private RunContractManager _contractManager;
    [SerializeField] private MonoBehaviour _dialogueSystemRef;
    [SerializeField] private NodeEventView _view;

    [Header("Presentation")]
    [Tooltip("Трёхместное поле, используемое только для карт демона.")]
    [SerializeField] private NodeEventCardFieldView _demonCardChoiceField;

    private IDialogueSystem _dialogue;
    private readonly List<CardDataSO> _demonChoices = new();
    /// <summary>
    /// Maps each position in the exchange's player-card list back to its index in the deck's
    /// instance list. It is rebuilt on every ShowExchange call.
    /// </summary>
    private readonly List<int> _playerDeckIndices = new();
    private CardDataSO _selectedDemonCard;
    private Action _completed;
    private bool _running;
    private string _activeVictoryDialogueId;
    private bool _burningSoulsReward;

    /// <summary>
    /// The contract manager is not required; without one, the burning-souls reward is never taken.
    /// </summary>
    public bool IsReady => _demonDeck != null
                           && _playerDeck != null
                           && _view != null
                           && _demonCardChoiceField != null
                           && _dialogueSystemRef is IDialogueSystem;

    private void Awake()
    {
        _dialogue = _dialogueSystemRef as IDialogueSystem;
        if (_dialogueSystemRef != null && _dialogue == null)
        {
            Debug.LogError($"[{nameof(WinBattleEvent)}] Dialogue System Ref должен реализовывать IDialogueSystem.", this);
        }
    }

    /// <summary>
    /// Dropping _completed here means an interrupted reward never calls its callback.
    /// </summary>
    private void OnDisable()
    {
        StopWaitingForDialogue();
        _running = false;
        _completed = null;
    }

    public void Begin(Action completed)
    {
        if (_running)
        {
            Debug.LogWarning($"[{nameof(WinBattleEvent)}] Повторный запуск награды проигнорирован.", this);
            return;
        }

        _completed = completed;
        _selectedDemonCard = null;
        _running = true;
        // The flag must be set before BuildDemonChoices runs, because that method reads it to
        // decide whether to offer 5 cards.
        _burningSoulsReward = _contractManager != null && _contractManager.TryConsumeBurningSoulsReward();
        _activeVictoryDialogueId = _burningSoulsReward
            ? "limba.event.burning_choice.victory"
            : _victoryDialogueId;

        BuildDemonChoices();

        LocationEvents.InvokeNodeDialogueShowRequested();

        // With no dialogue system or a blank dialogue id, the choices are shown straight away.
        if (_dialogue != null && !string.IsNullOrWhiteSpace(_activeVictoryDialogueId))
        {
            _dialogue.OnDialogueCompleted += HandleDialogueCompleted;
            _dialogue.StartDialogue(_activeVictoryDialogueId);
        }
        else
        {
            ShowDemonChoices();
        }
    }

    private void HandleDialogueCompleted(string dialogueId)
    {
        // Completion events for other dialogues are ignored, and ids are compared
        // case-insensitively.
        if (!string.Equals(dialogueId, _activeVictoryDialogueId, StringComparison.OrdinalIgnoreCase)) return;

        StopWaitingForDialogue();
        ShowDemonChoices();
    }

    private void ShowDemonChoices()
    {
        if (!_running) return;

        if (_demonChoices.Count == 0)
        {
            Debug.LogWarning($"[{nameof(WinBattleEvent)}] В колоде демона нет карт для награды.", this);
            Finish();
            return;
        }

        LocationEvents.InvokeNodeInteractionShowRequested();
        _view.OpenStandalone();

        if (_burningSoulsReward)
        {
            // BuildDemonChoices caps the list at 5, so this check fails whenever fewer than 5
            // distinct unowned demon designs exist, and the reward then ends.
            if (_demonChoices.Count != 5)
            {
                Debug.LogWarning($"[{nameof(WinBattleEvent)}] Для награды «Горящие души» доступно меньше 5 уникальных карт.", this);
                Finish();
                return;
            }

            _view.ShowCardMultiSelection(
                _demonChoices,
                _demonCardChoiceField,
                2,
                AddBurningSoulsRewards);
        }
        else
        {
            ShowExchange();
        }
    }

    private void AddBurningSoulsRewards(IReadOnlyList<int> selectedIndices)
    {
        // Anything other than exactly 2 indices is ignored without finishing, so the selection
        // view stays open.
        if (selectedIndices == null || selectedIndices.Count != 2) return;

        int added = 0;
        foreach (int selectedIndex in selectedIndices)
        {
            if (selectedIndex < 0 || selectedIndex >= _demonChoices.Count) return;
            CardDataSO card = _demonChoices[selectedIndex];
            if (card == null || _playerDeck.CountInstancesOfDesign(card) > 0) return;

            CardInstance instance = _playerDeck.CreateInstance(card, CardInstanceOrigin.EventGenerated);
            if (instance == null) return;
            _playerDeck.AddInstance(instance);
            added++;
        }

        // The max deck size grows and the reward finishes only when both cards were added.
        if (added != 2) return;

        _playerDeck.AdjustMaxDeckSize(added);
        _view.AnimateCardsToContainerCenters(Finish);
    }

    /// <summary>
    /// Lists the first removable instance of each distinct design id in the deck. For example, a
    /// deck of A, A, B (not removable) and C shows A and C, and _playerDeckIndices becomes 0 and 3.
    /// </summary>
    private void ShowExchange()
    {
        List<CardDataSO> playerCards = new();
        HashSet<string> uniqueDesignIds = new(StringComparer.OrdinalIgnoreCase);
        _playerDeckIndices.Clear();
        IReadOnlyList<CardInstance> playerInstances = _playerDeck.GetCardInstances();

        for (int i = 0; i < playerInstances.Count; i++)
        {
            CardInstance instance = playerInstances[i];
            if (instance == null || !instance.Removable || string.IsNullOrWhiteSpace(instance.CardDesignId)) continue;
            if (!uniqueDesignIds.Add(instance.CardDesignId)) continue;

            CardDataSO data = instance.RuntimeData != null ? instance.RuntimeData : instance.Design;
            if (data == null) continue;

            playerCards.Add(data);
            _playerDeckIndices.Add(i);
        }

        if (playerCards.Count == 0)
        {
            Debug.LogWarning($"[{nameof(WinBattleEvent)}] В колоде игрока нет заменяемых карт.", this);
            Finish();
            return;
        }

        _view.ShowRewardExchange(_demonChoices, _demonCardChoiceField, playerCards, ReplacePlayerCard);
    }

    private void ReplacePlayerCard(int demonIndex, int visibleIndex)
    {
        if (demonIndex < 0 || demonIndex >= _demonChoices.Count) return;
        if (visibleIndex < 0 || visibleIndex >= _playerDeckIndices.Count) return;

        _selectedDemonCard = _demonChoices[demonIndex];
        // Refuses a demon design the player already owns and returns without finishing.
        if (_playerDeck.CountInstancesOfDesign(_selectedDemonCard) > 0)
        {
            Debug.LogError($"[{nameof(WinBattleEvent)}] Карта '{_selectedDemonCard.DesignId}' уже есть в колоде игрока; повторная награда запрещена.", this);
            return;
        }

        int playerInstanceIndex = _playerDeckIndices[visibleIndex];
        IReadOnlyList<CardInstance> instances = _playerDeck.GetCardInstances();
        if (playerInstanceIndex < 0 || playerInstanceIndex >= instances.Count || instances[playerInstanceIndex]?.Design == null)
            return;

        string targetDesignId = instances[playerInstanceIndex].CardDesignId;
        // The whole design group is replaced by as many copies as the demon deck lists for that
        // design. For example, three entries for design X means 3 copies.
        int copiesToReplace = CountAuthoredCopies(_selectedDemonCard);
        int replaced = _playerDeck.ReplaceDesignGroup(targetDesignId, _selectedDemonCard, copiesToReplace, CardInstanceOrigin.EventGenerated);
        // On a count mismatch the method returns without calling Finish.
        if (replaced != copiesToReplace)
        {
            Debug.LogError($"[{nameof(WinBattleEvent)}] Не удалось заменить выбранную карту игрока.", this);
            return;
        }

        // These checks only log errors; the exchange still animates and finishes.
        int playerLeftoverCopies = _playerDeck.CountInstancesOfDesignId(targetDesignId);
        int rewardCopies = _playerDeck.CountInstancesOfDesign(_selectedDemonCard);
        if (playerLeftoverCopies != 0)
        {
            Debug.LogError($"[{nameof(WinBattleEvent)}] После замены в колоде осталось {playerLeftoverCopies} копий '{targetDesignId}'.", this);
        }

        if (rewardCopies < copiesToReplace)
        {
            Debug.LogError($"[{nameof(WinBattleEvent)}] Ожидалось минимум {copiesToReplace} копий награды, найдено {rewardCopies}.", this);
        }
        _view.AnimateRewardExchange(Finish);
    }

    /// <summary>
    /// Counts the demon deck entries that share this design, and returns at least 1 even when none
    /// match.
    /// </summary>
    private int CountAuthoredCopies(CardDataSO design)
    {
        int count = 0;
        foreach (CardDataSO candidate in _demonDeck.cards)
        {
            if (CardDataSO.HasSameDesign(candidate, design)) count++;
        }

        return Mathf.Max(1, count);
    }

    /// <summary>
    /// Keeps each demon design once, skipping designs the player already owns. It shuffles the
    /// remaining candidates by swapping each position with a random earlier or equal one, then
    /// takes the first choiceCount. If the field holds fewer cards than requested, the list stays
    /// empty, and ShowDemonChoices then ends the reward.
    /// </summary>
    private void BuildDemonChoices()
    {
        _demonChoices.Clear();
        List<CardDataSO> candidates = new();
        HashSet<string> unique = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> playerDesigns = new(StringComparer.OrdinalIgnoreCase);

        foreach (CardInstance instance in _playerDeck.GetCardInstances())
        {
            if (instance != null && !string.IsNullOrWhiteSpace(instance.CardDesignId))
                playerDesigns.Add(instance.CardDesignId);
        }

        foreach (CardDataSO card in _demonDeck.cards)
        {
            if (card == null || string.IsNullOrWhiteSpace(card.DesignId) || playerDesigns.Contains(card.DesignId)) continue;
            if (unique.Add(card.DesignId)) candidates.Add(card);
        }

        for (int i = candidates.Count - 1; i > 0; i--)
        {
            int swap = UnityEngine.Random.Range(0, i + 1);
            (candidates[i], candidates[swap]) = (candidates[swap], candidates[i]);
        }

        int choiceCount = _burningSoulsReward
            ? 5
            : _offeredCardCount;

        int fieldCapacity = _demonCardChoiceField.Capacity;
        if (fieldCapacity < choiceCount)
        {
            Debug.LogError($"[{nameof(WinBattleEvent)}] Поле выбора поддерживает {fieldCapacity} карт, но событие запрашивает {choiceCount}.", this);
            return;
        }

        int count = Mathf.Min(choiceCount, candidates.Count);
        for (int i = 0; i < count; i++) _demonChoices.Add(candidates[i]);
    }

    private void Finish()
    {
        StopWaitingForDialogue();
        _view?.Close();
        _running = false;
        // The callback is cleared before it is invoked, so a Begin call made from inside the
        // callback starts a new run cleanly.
        Action completed = _completed;
        _completed = null;
        completed?.Invoke();
    }

    private void StopWaitingForDialogue()
    {
        if (_dialogue != null) _dialogue.OnDialogueCompleted -= HandleDialogueCompleted;
    }
}
