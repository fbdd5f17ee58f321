using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Тег карты. Без переопределений служит меткой правила (Piercing, BlockLane, ...), которую проверяет HasTag.
/// </summary>
[CreateAssetMenu(fileName = "New_Tag", menuName = "Cards/Tags/Tag")]
public class TagSO : ScriptableObject
{
    [SerializeField, Tooltip("Имя, по которому правила ищут тег. Пустое — имя ассета.")]
    private string _tagName;

    public string TagName => string.IsNullOrEmpty(_tagName) ? name : _tagName;

    /// <summary>Выполняет эффект тега для карты на слоте.</summary>
    public virtual void Execute(Card target, Slot slot, ISlotService slotService, int value) { }

    /// <summary>False отменяет атаку карты.</summary>
    public virtual bool OnBeforeAttack(Card attacker, int value) => true;

    /// <summary>
    /// Цели по виду (значения HealTarget/ShieldTarget совпадают по именам): владелец, карта на слоте,
    /// союзники колонки, все союзники или один случайный из подходящих.
    /// </summary>
    protected static List<Card> ResolveTargets(Enum target, Card owner, Slot slot, ISlotService slotService, Predicate<Card> randomAllyFilter)
    {
        var targets = new List<Card>();
        switch (target.ToString())
        {
            case "Self":
            case "Owner":
                targets.Add(owner);
                break;
            case "Target":
                targets.Add(slot != null && slot.CurrentCard != null ? slot.CurrentCard : owner);
                break;
            case "ColumnAlly":
                if (slot != null)
                    targets.AddRange(slotService.GetAlliesInColumn(slotService.GetColumnNumber(slot), owner.TypeOfCard).FindAll(c => c != owner));
                break;
            case "AllAllies":
                targets.AddRange(slotService.GetAllies(owner.TypeOfCard).FindAll(c => c != owner));
                break;
            case "RandomAlly":
                List<Card> allies = slotService.GetAllies(owner.TypeOfCard).FindAll(c => c != owner && randomAllyFilter(c));
                if (allies.Count > 0)
                    targets.Add(allies[UnityEngine.Random.Range(0, allies.Count)]);
                break;
        }
        return targets;
    }
}

/// <summary>Откуда берётся значение тега.</summary>
public enum TagValueSource
{
    TagValue,
    CardDamage,
    CardHealth
}

/// <summary>Тег карты и триггер, по которому он срабатывает.</summary>
[Serializable]
public class TagTriggerBinding
{
    public TagSO tag;
    public TagTrigger trigger;
    public int tagValue;
    public TagValueSource valueSource;

    /// <summary>Значение тега для карты; 0 — значение не задано, берётся значение самого тега.</summary>
    public int ResolveValue(Card card)
    {
        switch (valueSource)
        {
            case TagValueSource.CardDamage: return card != null ? card.Damage : 0;
            case TagValueSource.CardHealth: return card != null ? card.CurrentHealth : 0;
            default: return tagValue;
        }
    }
}

public static class CardExtensions
{
    public static bool HasTag(this Card card, string tagName)
    {
        if (card == null)
            return false;
        foreach (TagTriggerBinding binding in card.TagBindings)
        {
            if (binding?.tag != null && binding.tag.TagName == tagName)
                return true;
        }
        return false;
    }
}
