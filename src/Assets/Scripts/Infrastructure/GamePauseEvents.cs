using UnityEngine.Events;

/// <summary>
/// Пауза игры (меню паузы): пока она включена, карты и слоты не принимают ввод.
/// </summary>
public static class GamePauseEvents
{
    /// <summary>Пауза включена или выключена.</summary>
    public static event UnityAction<bool> OnPauseChanged;

    /// <summary>Игра на паузе.</summary>
    public static bool IsPaused { get; private set; }

    public static void SetPaused(bool paused)
    {
        if (IsPaused == paused)
            return;
        IsPaused = paused;
        OnPauseChanged?.Invoke(paused);
    }

    [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetRuntimeState() => IsPaused = false;
}
