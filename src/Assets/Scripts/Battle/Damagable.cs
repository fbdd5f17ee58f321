using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Базовый компонент для любого существа на поле боя: хранит счётчик HP.
/// Абстрактный — нельзя отдельно прикрепить к префабу.
/// </summary>
public abstract class Damagable : MonoBehaviour
{
    // ── Health ────────────────────────────────────────────────────────────────
    [Header("Health")]
    [SerializeField] private int _currentHealth;
    [SerializeField] private int _startHealth;

    /// <summary>
    /// -1 means no override is pending; any value of 0 or more is used once by
    /// InitializeRuntimeHealth.
    /// </summary>
    private int _nextBattleStartHealth = -1;

    /// <summary>Текущий HP. Автоматически зажимается в [0, MaxHealth].</summary>
    public int CurrentHealth
    {
        get => _currentHealth;
        set
        {
            // Clamps and notifies only on a real change: with MaxHealth 10, setting 15 stores 10.
            int clamped = Mathf.Clamp(value, 0, MaxHealth);
            if (_currentHealth == clamped) return;
            _currentHealth = clamped;
            OnHealthChanged();
        }
    }

    /// <summary>Максимальный HP.</summary>
    public int MaxHealth { get; protected set; }

    /// <summary>Устанавливает максимальный HP юнита.</summary>
    public void InitializeHealth(int maxHealth, bool fillHealth = true)
    {
        MaxHealth = Mathf.Max(0, maxHealth);
        // A positive start health wins over fillHealth and is clamped to the new max: start 12
        // with max 8 gives 8.
        if (_startHealth > 0)
        {
            _currentHealth = Mathf.Clamp(_startHealth, 0, MaxHealth);
            return;
        }

        // With fillHealth false the current HP is kept, cut down to the new max.
        _currentHealth = fillHealth ? MaxHealth : Mathf.Clamp(_currentHealth, 0, MaxHealth);
    }

    public virtual void InitializeRuntimeHealth()
    {
        // Priority order: the pending next-battle value, then start health, then MaxHealth.
        int value = _nextBattleStartHealth >= 0
            ? _nextBattleStartHealth
            : _startHealth > 0 ? _startHealth : MaxHealth;
        // Cleared straight away so the override applies to one battle only.
        _nextBattleStartHealth = -1;
        // Assigned directly, so OnHealthChanged is not raised here.
        _currentHealth = Mathf.Clamp(value, 0, MaxHealth);
    }

    protected virtual void OnHealthChanged() { }

    public void ConfigureNextBattleStartHealth(int health)
    {
        // Negative values become 0, which starts the next battle at 0 HP.
        _nextBattleStartHealth = Mathf.Max(0, health);
    }

    // ── Armor ─────────────────────────────────────────────────────────────────
    [Header("Armor")]
    private int _armor;

    private Dictionary<Card, int> _armorSources = new Dictionary<Card, int>();

    /// <summary>Текущая броня.</summary>
    public int Armor => _armor;

    /// <summary>Устанавливает начальную броню юнита.</summary>
    public void InitializeArmor(int armor)
    {
        _armor = Mathf.Max(0, armor);
    }

    /// <summary>Добавляет броню от источника и отслеживает её по источнику.</summary>
    public void AddArmorFromSource(Card source, int amount)
    {
        if (amount <= 0) return;
        // Armor is tracked per source so RemoveArmorFromSource takes away only that source's
        // share; amounts of 0 or less are ignored.
        if (!_armorSources.ContainsKey(source))
            _armorSources[source] = 0;
        _armorSources[source] += amount;
        _armor += amount;
    }

    /// <summary>Удаляет всю броню от конкретного источника.</summary>
    public void RemoveArmorFromSource(Card source)
    {
        if (source == null) return;
        if (!_armorSources.TryGetValue(source, out int amount)) return;
        // Floored at zero because InitializeArmor can set the total below the sum of tracked
        // sources.
        _armor = Mathf.Max(0, _armor - amount);
        _armorSources.Remove(source);
    }

    /// <summary>Сбрасывает броню до нуля.</summary>
    public void ResetArmor()
    {
        _armor = 0;
        _armorSources.Clear();
    }

    public virtual void ResetForNewBattle()
    {
        // Armor is cleared before health is reset.
        ResetArmor();
        InitializeRuntimeHealth();
    }

    // ── Damage ────────────────────────────────────────────────────────────────
    /// <param name="source">Карта — источник урона (если есть).</param>
    public virtual void TakeDamage(int amount, Card source = null, bool delayDeath = false)
    {
        // Dead units ignore positive damage; a zero or negative amount still passes through and
        // notifies.
        if (_currentHealth <= 0 && amount > 0) return;

        // Armor cuts every hit and is not used up: armor 2 and a hit of 5 deal 3, and armor stays
        // 2.
        int actualDamage = Mathf.Max(0, amount - _armor);
        _currentHealth = Mathf.Clamp(_currentHealth - actualDamage, 0, MaxHealth);
        OnHealthChanged();

        // With delayDeath the unit stays at 0 HP without Die being called, so the caller must call
        // it later.
        if (_currentHealth <= 0 && !delayDeath)
            Die(source);
    }

    // ── Healing ───────────────────────────────────────────────────────────────
    /// <summary>
    /// Лечит юнита на указанное количество. Не превышает MaxHealth.
    /// </summary>
    public virtual void Heal(int amount)
    {
        // No-op for a non-positive amount or when HP is already full.
        if (amount <= 0 || _currentHealth >= MaxHealth) return;
        _currentHealth = Mathf.Clamp(_currentHealth + amount, 0, MaxHealth);
        OnHealthChanged();
    }

    /// <summary>Полностью восстанавливает HP до максимума.</summary>
    public virtual void HealFull()
    {
        // Notifies even when HP was already at the maximum.
        _currentHealth = MaxHealth;
        OnHealthChanged();
    }

    /// <summary>Уничтожает юнит. Переопределяется в наследниках.</summary>
    /// <param name="killer">Карта, убившая юнита (если есть).</param>
    public virtual void Die(Card killer = null)
    {
        Debug.Log($"{gameObject.name} погиб.");
    }
}
