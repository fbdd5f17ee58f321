/// <summary>Характеристика экземпляра карты, которую меняет модификатор забега.</summary>
public enum CardRuntimeStat
{
    Health,
    Damage,
    Cost,
    DamageIncreaseBlocked,
    AbilityActivationsPerTurn
}
