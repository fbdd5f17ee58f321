using UnityEngine;

/// <summary>
/// ScriptableObject конфигурации для маршрутизации <see cref="SoulTrialEventHandler"/>.
/// Может оставить поле choices пустым.
/// </summary>
[CreateAssetMenu(
    fileName                                  = "SoulTrialMechanic",
    menuName                                  = "MapSystem/Event Mechanics/Soul Trial")]
public sealed class SoulTrialMechanicSO : NodeEventMechanicSO
{
    /// <summary>
    /// Can be null on a new asset; Choices then returns the shared empty array, so callers never
    /// receive null.
    /// </summary>
    [SerializeField]
    private NodeEventChoice[] _choices;

    /// <summary>Выборы, настроенные для начала испытания.</summary>
    public NodeEventChoice[] Choices => _choices ?? System.Array.Empty<NodeEventChoice>();

    /// <inheritdoc />
    public override INodeEventHandler CreateHandler(NodeEventContext context)
    {
        // The handler gets this asset itself and reads Choices from it.
        return new SoulTrialEventHandler(context, this);
    }
}
