/*
 * Groups three view prefabs used to show an event: a card field, a card choice and an option
 * choice. The getters return the inspector references as they are, including null when a prefab is
 * unassigned.
 */
using UnityEngine;

[CreateAssetMenuAttribute(fileName = "NodeEventVisualProfile", menuName = "MapSystem/Event Visual Profile")]
public sealed class NodeEventVisualProfileSO : ScriptableObject
{
    [SerializeField] private NodeEventCardFieldView _cardFieldPrefab;
    [SerializeField] private NodeEventCardChoiceView _cardChoicePrefab;
    [SerializeField] private NodeEventOptionChoiceView _optionChoicePrefab;
    public NodeEventCardFieldView CardFieldPrefab
    {
        get
        {
            return _cardFieldPrefab;
        }
    }

    public NodeEventCardChoiceView CardChoicePrefab
    {
        get
        {
            return _cardChoicePrefab;
        }
    }

    public NodeEventOptionChoiceView OptionChoicePrefab
    {
        get
        {
            return _optionChoicePrefab;
        }
    }
}
