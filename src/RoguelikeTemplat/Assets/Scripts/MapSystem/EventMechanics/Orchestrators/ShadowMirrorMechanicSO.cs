/*
 * Editor-made asset that builds a ShadowMirrorEventHandler for a node event.
 */
using UnityEngine;

/// <summary>
/// ScriptableObject, настраивающий <see cref="ShadowMirrorEventHandler"/>.
/// </summary>
[CreateAssetMenu(
    fileName = "ShadowMirrorMechanic",
    menuName = "MapSystem/Event Mechanics/Shadow Mirror")]
public sealed class ShadowMirrorMechanicSO : NodeEventMechanicSO
{
    /// <inheritdoc />
    public override INodeEventHandler CreateHandler(NodeEventContext context)
    {
        // Each call creates a new handler bound to the given context and this asset.
        return new ShadowMirrorEventHandler(context, this);
    }
}
