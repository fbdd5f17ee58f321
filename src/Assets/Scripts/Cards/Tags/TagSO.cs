using System;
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
