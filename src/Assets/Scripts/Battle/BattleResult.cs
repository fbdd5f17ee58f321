/// <summary>Итог боя.</summary>
public enum BattleResult
{
    Won,
    Lost,
    Conceded
}
