/*
 * Defines the card design asset and the enums it uses: stats, rule flags, tag bindings, and sprite
 * and colour pairs with alternates. The Resolve helpers use the alternate visual only when asked;
 * for sprites, they also require the alternate to be assigned. FormatDescription fills
 * placeholders from the current stats, and HasSameDesign compares designs by reference or by
 * design ID.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Категория дизайна карты для событий, меняющих дизайн.</summary>
public enum CardDesignCategory
{
    Standard,
    Unique
}

/// <summary>Вид карты.</summary>
public enum CardType
{
    Creature,
    Spell,
    Landscape
}

/// <summary>
/// Дизайн карты: характеристики, теги, оформление. Рабочие копии создаёт CardInstance.
/// </summary>
[CreateAssetMenu(fileName = "New_Card", menuName = "Cards/Card Data")]
public class CardDataSO : ScriptableObject
{
    [Header("Identity")]
    [Tooltip("Стабильный ID дизайна карты. Экземпляры колоды ссылаются на него.")]
    [SerializeField] private string _designId;
    public string cardName;
    public CardType cardType;
    [TextArea(2, 5), Tooltip("Описание; {damage} и {health} подставляются из текущих характеристик.")]
    public string description;

    [Header("Stats")]
    public int cost;
    public bool hideCost;
    public int damage;
    public int maxHealth;
    public int armor;

    [Header("Rules")]
    public bool isPlayable = true;
    public bool removable = true;
    [Tooltip("Дизайн можно копировать (Теневое зеркало).")]
    public bool cloneable = true;
    public CardDesignCategory designCategory;
    public SpellTargetType spellTargetType;
    public List<TagTriggerBinding> tagTriggers = new List<TagTriggerBinding>();

    [Header("Visuals")]
    public Sprite handSprite;
    public Sprite handSpriteAlternate;
    public bool handSpriteContainsName;
    public Sprite tableSprite;
    public Sprite tableSpriteAlternate;
    public bool tableSpriteContainsName;
    public Color nameAndDescriptionColor = Color.white;
    public Color nameAndDescriptionAlternateColor = Color.white;
    public Color costColor = Color.white;
    public Color damageColor = Color.white;
    public Color healthColor = Color.white;
    public Color statDecreaseColor = Color.red;

    public string DesignId => _designId;

    public string FormatDescription(int currentDamage, int currentMaxHealth)
    {
        // A null description becomes empty, and every occurrence of each placeholder is replaced:
        // "Deals {damage}" with damage 3 gives "Deals 3".
        return (description ?? string.Empty)
            .Replace("{damage}", currentDamage.ToString())
            .Replace("{health}", currentMaxHealth.ToString());
    }

    /// <summary>
    /// Falls back to the base sprite when the alternate is unset, so alternate=true with no
    /// alternate sprite returns handSprite.
    /// </summary>
    public Sprite ResolveHandSprite(bool alternate) =>
        alternate && handSpriteAlternate != null ? handSpriteAlternate : handSprite;

    public Sprite ResolveTableSprite(bool alternate) =>
        alternate && tableSpriteAlternate != null ? tableSpriteAlternate : tableSprite;

    /// <summary>
    /// The contains-name flag counts only when a sprite resolves, and the same flag covers both the
    /// base and the alternate sprite.
    /// </summary>
    public bool ResolveHandSpriteContainsName(bool alternate) => ResolveHandSprite(alternate) != null && handSpriteContainsName;

    public bool ResolveTableSpriteContainsName(bool alternate) => ResolveTableSprite(alternate) != null && tableSpriteContainsName;

    /// <summary>
    /// Unlike the sprites, the alternate colour has no fallback: it is used whenever alternate is
    /// true.
    /// </summary>
    public Color ResolveNameAndDescriptionColor(bool alternate) =>
        alternate ? nameAndDescriptionAlternateColor : nameAndDescriptionColor;

    /// <summary>Карты одного дизайна (рабочие копии одного дизайна тоже).</summary>
    public static bool HasSameDesign(CardDataSO first, CardDataSO second)
    {
        if (first == null || second == null)
            return false;
        if (first == second)
            return true;
        // A blank design ID never matches, so two distinct assets without IDs count as different
        // designs. IDs compare case-insensitively, so "Imp" and "imp" match.
        return !string.IsNullOrWhiteSpace(first.DesignId)
               && string.Equals(first.DesignId, second.DesignId, StringComparison.OrdinalIgnoreCase);
    }
}
