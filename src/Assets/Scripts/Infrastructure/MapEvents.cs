using UnityEngine.Events;

/// <summary>
/// Шина событий карты локации: узлы, бои и события узлов.
/// </summary>
public static class MapEvents
{
    // ── Бой ──────────────────────────────────────────────────────────────

    /// <summary>Начался бой с указанным номером.</summary>
    public static event UnityAction<int> OnBattleStarted;

    /// <summary>Начался бой с боссом.</summary>
    public static event UnityAction OnBossStarted;

    /// <summary>Бой выигран.</summary>
    public static event UnityAction OnBattleWon;

    /// <summary>Бой проигран.</summary>
    public static event UnityAction OnBattleLost;

    /// <summary>Бой завершён ничьей (игрок согласился сдаться).</summary>
    public static event UnityAction OnBattleConceded;

    /// <summary>Идёт ли сейчас бой. Меняется до вызова подписчиков.</summary>
    public static bool IsBattleActive { get; private set; }

    // ── События узлов ────────────────────────────────────────────────────

    /// <summary>Запрошено событие узла: узел, ID события, тип.</summary>
    public static event UnityAction<string, string, EventType> OnEventRequested;

    /// <summary>Событие узла началось: узел, тип.</summary>
    public static event UnityAction<string, EventType> OnEventStarted;

    /// <summary>Событие узла завершено.</summary>
    public static event UnityAction<string> OnEventCompleted;

    // ── Узлы и локация ───────────────────────────────────────────────────

    /// <summary>Клик по узлу карты.</summary>
    public static event UnityAction<string> OnNodeClicked;

    /// <summary>Состояние узла изменилось.</summary>
    public static event UnityAction<string, NodeState> OnNodeStateChanged;

    /// <summary>Узел стал (не)активным для выбора.</summary>
    public static event UnityAction<string, bool> OnNodeActiveChanged;

    /// <summary>Локация пройдена.</summary>
    public static event UnityAction OnLocationComplete;

    /// <summary>Карта локации сгенерирована.</summary>
    public static event UnityAction<LocationMapData> OnMapGenerated;

    // ═══════════════════ Invokers ════════════════════════════════════════

    public static void InvokeBattleStarted(int battleIndex)
    {
        IsBattleActive = true;
        OnBattleStarted?.Invoke(battleIndex);
    }

    public static void InvokeBossStarted()
    {
        IsBattleActive = true;
        OnBossStarted?.Invoke();
    }

    public static void InvokeBattleWon()
    {
        IsBattleActive = false;
        OnBattleWon?.Invoke();
    }

    public static void InvokeBattleLost()
    {
        IsBattleActive = false;
        OnBattleLost?.Invoke();
    }

    public static void InvokeBattleConceded()
    {
        IsBattleActive = false;
        OnBattleConceded?.Invoke();
    }

    /// <summary>Запускает событие узла: его слушают и система событий, и её заглушка.</summary>
    public static void InvokeEventStarted(string nodeId, string eventId, EventType eventType)
    {
        OnEventRequested?.Invoke(nodeId, eventId, eventType);
        OnEventStarted?.Invoke(nodeId, eventType);
    }

    public static void InvokeEventCompleted(string nodeId) => OnEventCompleted?.Invoke(nodeId);

    public static void InvokeNodeClicked(string nodeId) => OnNodeClicked?.Invoke(nodeId);

    public static void InvokeNodeStateChanged(string nodeId, NodeState state) => OnNodeStateChanged?.Invoke(nodeId, state);

    public static void InvokeNodeActiveChanged(string nodeId, bool active) => OnNodeActiveChanged?.Invoke(nodeId, active);

    public static void InvokeLocationComplete() => OnLocationComplete?.Invoke();

    public static void InvokeMapGenerated(LocationMapData map) => OnMapGenerated?.Invoke(map);

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetRuntimeState() => IsBattleActive = false;
}
