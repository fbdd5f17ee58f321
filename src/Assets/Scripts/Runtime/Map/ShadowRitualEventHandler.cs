/*
 * Runs the shadow ritual node event, which changes one stat of one deck card. Start picks health
 * or damage, choosing only a stat that at least one deck card can give up, and then plays an intro
 * dialogue. When the dialogue ends, ShowCards lists the eligible cards. Picking a card stores its
 * index and calls Apply, which rolls for success, works out and clamps the new stat value, and
 * plays an animation. When the animation finishes, ApplyResult records the change as a run
 * modifier and ends the event with a success or failure dialogue.
 */
using UnityEngine;

public sealed class ShadowRitualEventHandler : INodeEventHandler
{
    private readonly NodeEventContext _context;
    private readonly ShadowRitualMechanicSO _mechanic;
    private int _cardIndex;
    private RitualStat _selectedStat;

    public ShadowRitualEventHandler(NodeEventContext context, ShadowRitualMechanicSO mechanic)
    {
        _context = context;
        _mechanic = mechanic;
    }

    public void Start()
    {
        _context.View.ResetInteraction();

        if (!TryChooseStat())
        {
            Debug.LogWarning("[ShadowRitual] В колоде нет карт с допустимыми параметрами.");
            _context.Finish();
            return;
        }

        // ShowCards runs only after this dialogue completes, and _selectedStat is already set by
        // then.
        _context.RunDialogue("limba.event.shadow_ritual.stat_choice", ShowCards, true);
    }

    private void ShowCards()
    {
        string actionLabel = _selectedStat == RitualStat.Health ? "Пожертвовать hp" : "Пожертвовать урон";

        bool shown = _context.ShowUniqueDeckCards(
            (card, _) => IsEligible(card, _selectedStat),
            index =>
            {
                // Apply reads the deck's instance list at this index, so the callback's index must
                // refer to that same list.
                _cardIndex = index;
                Apply(_selectedStat);
            },
            actionLabel,
            true,
            _mechanic.SelectionSlotPrefab);

        if (!shown)
        {
            Debug.LogWarning("[ShadowRitual] В колоде нет подходящих карт для ритуала.");
            _context.Finish();
        }
    }

    private bool TryChooseStat()
    {
        bool hasHealth = HasEligibleCard(RitualStat.Health);
        bool hasDamage = HasEligibleCard(RitualStat.Damage);

        if (!hasHealth && !hasDamage) return false;

        // When both stats have eligible cards, each is picked with probability 0.5; otherwise the
        // only available stat is used.
        _selectedStat = hasHealth && hasDamage
            ? (Random.value < 0.5f ? RitualStat.Health : RitualStat.Damage)
            : (hasHealth ? RitualStat.Health : RitualStat.Damage);

        return true;
    }

    private bool HasEligibleCard(RitualStat stat)
    {
        foreach (CardInstance card in _context.Deck.GetCardInstances())
        {
            if (IsEligible(card, stat)) return true;
        }

        return false;
    }

    private static bool IsEligible(CardInstance card, RitualStat stat)
    {
        // Cards created by ShadowMirror never qualify, and a card with no design is rejected
        // before any stat is read.
        if (card?.Design == null || card.CreatedBy == CardInstanceOrigin.ShadowMirror) return false;

        if (card.Design.designCategory != CardDesignCategory.Standard
            && card.Design.designCategory != CardDesignCategory.Unique)
        {
            return false;
        }

        // Runtime data, when present, holds the card's current stats, so eligibility is judged on
        // the modified values rather than the design's.
        CardDataSO data = card.RuntimeData != null ? card.RuntimeData : card.Design;

        // For health, a card must not be a Spell and must keep more than 1 max health. For damage,
        // it must not be a Landscape and must have positive damage.
        return stat == RitualStat.Health
            ? data.cardType != CardType.Spell && data.maxHealth > 1
            : data.cardType != CardType.Landscape && data.damage > 0;
    }

    private void Apply(RitualStat stat)
    {
        CardInstance selected = _context.Deck.GetCardInstances()[_cardIndex];
        CardDataSO data = selected.RuntimeData != null ? selected.RuntimeData : selected.Design;

        if (selected?.Design == null || data == null)
        {
            _context.Finish();
            return;
        }

        bool success = Random.value < _mechanic.SuccessChance;
        int oldValue = stat == RitualStat.Health ? data.maxHealth : data.damage;
        int baseValue = stat == RitualStat.Health ? selected.Design.maxHealth : selected.Design.damage;
        // On success, SuccessDelta is added to the current value. On failure, the value restarts
        // from the design's base plus FailureDelta. For example, with current 5, base 3,
        // SuccessDelta 2 and FailureDelta -1, success gives 7 and failure gives 2.
        int newValue = success ? oldValue + _mechanic.SuccessDelta : baseValue + _mechanic.FailureDelta;
        newValue = Mathf.Max(_mechanic.MinimumStat, newValue);

        // A MaximumStat of zero or less means there is no upper cap; MinimumStat is always
        // applied.
        if (_mechanic.MaximumStat > 0)
        {
            newValue = Mathf.Min(newValue, _mechanic.MaximumStat);
        }

        CardRuntimeStat runtimeStat = stat == RitualStat.Health ? CardRuntimeStat.Health : CardRuntimeStat.Damage;
        // The run modifier is written only in the animation's completion callback, so the stat
        // does not change if the animation never completes.
        _context.View.AnimateRitualResolution(runtimeStat, oldValue, newValue, () => ApplyResult(selected, oldValue, newValue, runtimeStat, success));
    }

    private void ApplyResult(
        CardInstance selected,
        int oldValue,
        int newValue,
        CardRuntimeStat stat,
        bool success)
    {
        if (selected?.Design == null)
        {
            _context.Finish();
            return;
        }

        // The modifier stores the difference between the new and old value and is keyed by design
        // id rather than by instance. For example, going from 5 to 2 stores a delta of -3.
        _context.Deck.AddRunModifier(new CardRuntimeModifier
        {
            CardDesignId = selected.CardDesignId,
            Stat = stat,
            Delta = newValue - oldValue,
            SourceEventId = _context.Definition.TechnicalId
        });

        _context.Finish(success ? _mechanic.SuccessDialogueId : _mechanic.FailureDialogueId);
    }
}
