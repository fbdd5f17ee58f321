/// <summary>Состояние хода в бою.</summary>
public abstract class BattleState
{
    public override string ToString() => GetType().Name;
}

/// <summary>Игрок готовит ход: выкладывает карты и тянет рычаг.</summary>
public sealed class PreparationState : BattleState { }

/// <summary>Ход демона: автобой и ответ бота.</summary>
public sealed class DemonReactionState : BattleState { }

/// <summary>Обязательный добор после боя: карта или души.</summary>
public sealed class DrawChoiceState : BattleState { }

/// <summary>Выдача выбранной награды.</summary>
public sealed class RewardDeliveryState : BattleState { }

/// <summary>Рычаг возвращается, ход переходит к игроку.</summary>
public sealed class ReturnToPlayerState : BattleState { }
