using UnityEngine;

/// <summary>Карта переходит на соседний слот своей стороны (движение выполняет TagService).</summary>
[CreateAssetMenu(fileName = "New_SwapPositionTag", menuName = "Cards/Tags/Swap Position")]
public class SwapPositionTagSO : TagSO
{
    [SerializeField] private MoveAxis _axis = MoveAxis.Horizontal;
    [SerializeField] private MovePreference _preference = MovePreference.Random;

    public MoveAxis Axis => _axis;
    public MovePreference Preference => _preference;
}
