using UnityEngine;

/// <summary>
/// Именованная последовательность спрайтов.
/// Если _animatorStateName не задан, используется _animationId.
/// </summary>
[CreateAssetMenu(menuName = "RAID/Animation/Frame Sequence", fileName = "FrameAnimationSequence")]
public sealed class FrameAnimationSequenceSO : ScriptableObject
{
    [SerializeField] private string _animationId;
    [SerializeField] private string _animatorStateName;

    public string AnimationId => _animationId;
    /// <summary>
    /// A null, empty or whitespace state name falls back to the animation ID.
    /// </summary>
    public string AnimatorStateName =>
        string.IsNullOrWhiteSpace(_animatorStateName) ? _animationId : _animatorStateName;
}
