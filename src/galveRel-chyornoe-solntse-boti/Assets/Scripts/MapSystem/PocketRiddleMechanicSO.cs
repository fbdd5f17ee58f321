/*
 * Asset for the pocket riddle event. It holds a list of choices, a card asset and a deck size
 * delta that defaults to 1, all handed with the context to a new PocketRiddleEventHandler.
 */
using System;
using UnityEngine;

[CreateAssetMenuAttribute(fileName = "PocketRiddleMechanic",menuName = "MapSystem/Event Mechanics/Pocket Riddle")]
public sealed class PocketRiddleMechanicSO : NodeEventMechanicSO
{
    [SerializeField]
    private NodeEventChoice[] _choices;

    [SerializeField]
    private CardDataSO _voidCard;
    [SerializeField]
    private int _deckSizeDelta = 1;

    public NodeEventChoice[] Choices
    {
        get
        {
            // An unassigned array comes back as an empty array, so callers can iterate without a
            // null check.
            return _choices ?? Array.Empty<NodeEventChoice>();
        }
    }

    public CardDataSO VoidCard
    {
        get
        {
            return _voidCard;
        }
    }

    public int DeckSizeDelta
    {
        get
        {
            return _deckSizeDelta;
        }
    }

    public override INodeEventHandler CreateHandler(NodeEventContext context)
    {
        return new PocketRiddleEventHandler(context, this);
    }
}
