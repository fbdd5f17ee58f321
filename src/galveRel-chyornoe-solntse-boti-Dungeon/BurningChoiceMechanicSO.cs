/*
 * Serialized asset holding a run contract and two button label strings. CreateHandler builds a
 * BurningChoiceEventHandler from the event context and this asset, and the handler can read those
 * values from it.
 */
using UnityEngine;

[CreateAssetMenuAttribute(fileName = "BurningChoiceMechanic", menuName = "MapSystem/Event Mechanics/Burning Choice")]
public sealed class BurningChoiceMechanicSO : NodeEventMechanicSO
{
    [SerializeField] private RunContractSO _contract;
    [SerializeField] private string _declineLabel = "ОТКАЗАТЬ";
    [SerializeField] private string _continueLabel = "ПРОДОЛЖИТЬ";

    public RunContractSO Contract => _contract;
    public string DeclineLabel => _declineLabel;
    public string ContinueLabel => _continueLabel;
    public override INodeEventHandler CreateHandler(NodeEventContext context) => new BurningChoiceEventHandler(context, this);
}
