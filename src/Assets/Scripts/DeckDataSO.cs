/*
 * Lists the card designs a run's starting deck is built from.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>Начальная колода забега.</summary>
[CreateAssetMenu(fileName = "New_Deck", menuName = "Cards/Deck Data")]
public class DeckDataSO : ScriptableObject
{
    public List<CardDataSO> cards = new List<CardDataSO>();
}
