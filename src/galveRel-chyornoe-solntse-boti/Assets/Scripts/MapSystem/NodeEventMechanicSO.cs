/*
 * Base for mechanic assets. Subclasses implement CreateHandler to build a handler from a context,
 * and all of them share an optional completion dialogue id.
 */
using UnityEngine;
public abstract class NodeEventMechanicSO : ScriptableObject
{
    [Tooltip("Опциональная финальная реплика DialogueManager для исхода без отдельных вариантов.")]
    [SerializeField]
    private string _completionDialogueId;
    public abstract INodeEventHandler CreateHandler(NodeEventContext context);
    public string CompletionDialogueId => _completionDialogueId;
}
