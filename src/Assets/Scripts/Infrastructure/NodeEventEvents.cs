/*
 * Static event hub for map-node events. Each Raise method invokes its matching static event with
 * the given definition, or does nothing when no handler is subscribed. Because the events are
 * static, handlers stay attached until their owners unsubscribe them.
 */
using System;

/// <summary>
/// Шина событий узлов карты: начало события, его диалог, интерактив, завершение и закрытие.
/// </summary>
public static class NodeEventEvents
{
    public static event Action<NodeEventDefinitionSO> OnStarted;
    public static event Action<NodeEventDefinitionSO> OnDialogueStarted;
    public static event Action<NodeEventDefinitionSO> OnInteractionStarted;
    public static event Action<NodeEventDefinitionSO> OnCompleted;
    public static event Action OnClosed;

    public static void RaiseStarted(NodeEventDefinitionSO definition) => OnStarted?.Invoke(definition);
    public static void RaiseDialogueStarted(NodeEventDefinitionSO definition) => OnDialogueStarted?.Invoke(definition);
    public static void RaiseInteractionStarted(NodeEventDefinitionSO definition) => OnInteractionStarted?.Invoke(definition);
    public static void RaiseCompleted(NodeEventDefinitionSO definition) => OnCompleted?.Invoke(definition);
    public static void RaiseClosed() => OnClosed?.Invoke();
}
