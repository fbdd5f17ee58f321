/*
 * Holds the confirmation label for the draining well event. CreateHandler hands the context and
 * this asset to a new DrainingWellEventHandler.
 */
using UnityEngine;

[CreateAssetMenuAttribute(fileName = "DrainingWellMechanic", menuName = "MapSystem/Event Mechanics/Draining Well")]
public sealed class DrainingWellMechanicSO : NodeEventMechanicSO
{
    [SerializeField] private string _confirmationText = "ПОДТВЕРДИТЬ";

    public string ConfirmationText => _confirmationText;
    public override INodeEventHandler CreateHandler(NodeEventContext context) => new DrainingWellEventHandler(context, this);
}
