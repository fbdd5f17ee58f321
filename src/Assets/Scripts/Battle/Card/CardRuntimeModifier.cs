using System;
using UnityEngine;

/// <summary>
/// Постоянный эффект, примененный к конкретному экземпляру карты на уровне.
/// </summary>
[Serializable]
public sealed class CardRuntimeModifier
{
    /// <summary>
    /// Compared case-insensitively with the card's design id.
    /// </summary>
    public string CardDesignId;

    [Tooltip("Пустое значение означает модификатор для всех обычных экземпляров дизайна.")]
    public string CardInstanceId;
    public CardRuntimeStat Stat;
    /// <summary>
    /// Meaning depends on Stat; for DamageIncreaseBlocked only a value above zero has effect.
    /// </summary>
    public int Delta;
    public string SourceEventId;
}
