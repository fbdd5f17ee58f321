/*
 * Holds the confirmation label for the rebirth event. CreateHandler gives the context and this
 * asset to a new RebirthEventHandler.
 */
using UnityEngine;

[CreateAssetMenuAttribute(fileName = "RebirthMechanic", menuName = "MapSystem/Event Mechanics/Rebirth")]
public sealed class RebirthMechanicSO : NodeEventMechanicSO
{
    [SerializeField] private string _confirmationText = "Переродить";
    public string ConfirmationText => _confirmationText;
    public override INodeEventHandler CreateHandler(NodeEventContext context) => new RebirthEventHandler(context, this);
}
