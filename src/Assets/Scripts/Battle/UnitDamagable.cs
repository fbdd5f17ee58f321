using UnityEngine;

/// <summary>
/// Здоровье (души) героя: игрока или демона. Готовится к каждому бою и сообщает об изменениях.
/// </summary>
public class UnitDamagable : Damagable
{
    [SerializeField, Min(1)] private int _maxHealth = 20;

    private void Awake()
    {
        InitializeHealth(_maxHealth);
    }

    private void OnEnable()
    {
        GameEvents.OnBattleStarted += ResetForNewBattle;
    }

    private void OnDisable()
    {
        GameEvents.OnBattleStarted -= ResetForNewBattle;
    }

    public override void ResetForNewBattle()
    {
        base.ResetForNewBattle();
        OnHealthChanged();
    }

    protected override void OnHealthChanged()
    {
        GameEvents.InvokeUnitHealthChanged(this, CurrentHealth, MaxHealth);
    }
}
