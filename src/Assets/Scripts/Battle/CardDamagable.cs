using UnityEngine;

/// <summary>
/// Здоровье карты на поле: сообщает об уроне, обновляет отображаемые данные и передаёт смерть карте.
/// </summary>
[RequireComponent(typeof(Card))]
public class CardDamagable : Damagable
{
    private Card _card;
    private bool _immortal;
    private int _reportedHealth;

    private Card Card => _card != null ? _card : _card = GetComponent<Card>();

    public new void InitializeHealth(int maxHealth, bool fromSaveLoad)
    {
        InitializeHealth(maxHealth, fillHealth: true);
        _reportedHealth = CurrentHealth;
    }

    /// <summary>Пока включено, карта не умирает от урона (HP не опускается ниже 1).</summary>
    public void SetImmortality(bool immortal) => _immortal = immortal;

    public override void TakeDamage(int amount, Card source = null, bool delayDeath = false)
    {
        if (_immortal && amount >= CurrentHealth + Armor)
            amount = Mathf.Max(0, CurrentHealth + Armor - 1);
        base.TakeDamage(amount, source, delayDeath);
    }

    protected override void OnHealthChanged()
    {
        int delta = CurrentHealth - _reportedHealth;
        _reportedHealth = CurrentHealth;
        if (Card == null)
            return;
        Card.Data?.UpdateHealth(CurrentHealth);
        if (delta != 0)
            GameEvents.InvokeCardDamaged(Card, delta);
    }

    public override void Die(Card killer = null)
    {
        base.Die(killer);
        if (Card != null)
            Card.ProcessDeath(killer);
    }
}
