/*
 * Static event bus for the location flow. Each event has a matching Invoke method, so publishers
 * and listeners never reference each other. Events are static and nothing here clears them, so
 * subscribers must unsubscribe themselves or stay attached across scenes. Map display is the one
 * invoker that raises two events.
 */
using UnityEngine.Events;

/// <summary>
/// Шина событий локации: интро, показ карты и боя, контент узлов, итог локации и забега.
/// </summary>
public static class LocationEvents
{
    // ── Локация ──────────────────────────────────────────────────────────

    /// <summary>Запрошено окружение локации.</summary>
    public static event UnityAction<string> OnEnvironmentChangeRequested;

    /// <summary>Запрошена настройка демона локации.</summary>
    public static event UnityAction<string> OnDemonSetupRequested;

    /// <summary>Активирован ключевой контракт (правило демона) локации.</summary>
    public static event UnityAction<string> OnKeyContractActivated;

    /// <summary>Локация началась.</summary>
    public static event UnityAction<string> OnLocationStarted;

    /// <summary>Локация пройдена (победа над боссом).</summary>
    public static event UnityAction<string> OnLocationCompleted;

    /// <summary>Забег провален.</summary>
    public static event UnityAction OnRunFailed;

    /// <summary>Состояние Location Flow изменилось.</summary>
    public static event UnityAction<LocationFlowState> OnStateChanged;

    // ── Презентация ──────────────────────────────────────────────────────

    public static event UnityAction OnIntroShowRequested;
    public static event UnityAction OnIntroCompleted;

    /// <summary>Показать карту.</summary>
    public static event UnityAction OnMapShowRequested;

    /// <summary>Показать карту; true — оставить текущую камеру.</summary>
    public static event UnityAction<bool> OnMapShowRequestedWithOptions;

    public static event UnityAction OnMapHideRequested;
    public static event UnityAction OnBattleShowRequested;
    public static event UnityAction OnBattleLossPresentationRequested;
    public static event UnityAction OnNodeDialogueShowRequested;
    public static event UnityAction OnNodeInteractionShowRequested;

    // ── Узлы ─────────────────────────────────────────────────────────────

    public static event UnityAction<NodeContentRequest> OnNodeContentStarted;
    /// <summary>
    /// Node content is a request and result pair: Started carries a NodeContentRequest and
    /// Completed carries a NodeContentResult.
    /// </summary>
    public static event UnityAction<NodeContentResult> OnNodeContentCompleted;

    // ═══════════════════ Invokers ════════════════════════════════════════

    public static void InvokeEnvironmentChangeRequested(string environmentId) => OnEnvironmentChangeRequested?.Invoke(environmentId);
    /// <summary>
    /// Each invoker raises its event through a null-conditional call, so with no subscribers it
    /// does nothing and throws no error.
    /// </summary>
    public static void InvokeDemonSetupRequested(string demonId) => OnDemonSetupRequested?.Invoke(demonId);
    public static void InvokeKeyContractActivated(string contractId) => OnKeyContractActivated?.Invoke(contractId);
    public static void InvokeLocationStarted(string locationId) => OnLocationStarted?.Invoke(locationId);
    public static void InvokeLocationCompleted(string locationId) => OnLocationCompleted?.Invoke(locationId);
    public static void InvokeRunFailed() => OnRunFailed?.Invoke();
    /// <summary>
    /// Passes the new LocationFlowState straight through and stores nothing, so a subscriber added
    /// later does not learn the current state.
    /// </summary>
    public static void InvokeStateChanged(LocationFlowState state) => OnStateChanged?.Invoke(state);

    /// <summary>
    /// Intro show and completion are separate events, so the flow can wait for OnIntroCompleted
    /// after it asks for the intro.
    /// </summary>
    public static void InvokeIntroShowRequested() => OnIntroShowRequested?.Invoke();
    public static void InvokeIntroCompleted() => OnIntroCompleted?.Invoke();

    /// <summary>Показ карты доходит и до простых подписчиков, и до подписчиков с параметром.</summary>
    public static void InvokeMapShowRequested(bool preserveCurrentCamera)
    {
        // Raises the plain subscribers first, so every handler without the camera flag runs before
        // any handler that takes it.
        OnMapShowRequested?.Invoke();
        OnMapShowRequestedWithOptions?.Invoke(preserveCurrentCamera);
    }

    public static void InvokeMapHideRequested() => OnMapHideRequested?.Invoke();
    public static void InvokeBattleShowRequested() => OnBattleShowRequested?.Invoke();
    /// <summary>
    /// Only raises the loss presentation request; it does not change the flow state by itself.
    /// </summary>
    public static void InvokeBattleLossPresentationRequested() => OnBattleLossPresentationRequested?.Invoke();
    public static void InvokeNodeDialogueShowRequested() => OnNodeDialogueShowRequested?.Invoke();
    public static void InvokeNodeInteractionShowRequested() => OnNodeInteractionShowRequested?.Invoke();

    public static void InvokeNodeContentStarted(NodeContentRequest request) => OnNodeContentStarted?.Invoke(request);
    public static void InvokeNodeContentCompleted(NodeContentResult result) => OnNodeContentCompleted?.Invoke(result);
}
