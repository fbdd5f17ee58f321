using UnityEngine;

/// <summary>Карта меняет облик по чётности хода (переключение выполняет TagService).</summary>
[CreateAssetMenu(fileName = "New_TurnStateSoulTag", menuName = "Cards/Tags/Turn State Soul")]
public class TurnStateSoulTagSO : TagSO
{
}
