/*
 * Finds a node event definition by technical id through a linear scan of the inspector-set array.
 * The first case-insensitive match wins.
 */
using System;
using UnityEngine;
[CreateAssetMenu(
    fileName = "NodeEventDatabase",
    menuName = "MapSystem/Node Event Database")]
public sealed class NodeEventDatabaseSO : ScriptableObject
{
    [SerializeField]
    private NodeEventDefinitionSO[] _events;

    public NodeEventDefinitionSO Find(string technicalId)
    {
        // An unset array counts as empty. Null entries are skipped, and when nothing matches the
        // method returns null.
        foreach (NodeEventDefinitionSO definition in _events ?? Array.Empty<NodeEventDefinitionSO>())
        {
            if (definition != null &&
                string.Equals(definition.TechnicalId, technicalId, StringComparison.OrdinalIgnoreCase))
            {
                return definition;
            }
        }

        return null;
    }
}
