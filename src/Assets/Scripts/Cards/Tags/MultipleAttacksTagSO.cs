using UnityEngine;

/// <summary>Карта атакует несколько раз за ход.</summary>
[CreateAssetMenu(fileName = "New_MultipleAttacksTag", menuName = "Cards/Tags/Multiple Attacks")]
public class MultipleAttacksTagSO : TagSO
{
    [SerializeField, Min(1)] private int _attacksCount = 2;

    public int AttacksCount => _attacksCount;
}
