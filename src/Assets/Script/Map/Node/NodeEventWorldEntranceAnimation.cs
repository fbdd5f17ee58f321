/*
 * Plays a drop-in for the event's 3D surface: Play takes the current local position as the
 * destination, jumps to it plus _startOffset and tweens back along the curve, snapping at zero
 * duration; unfinished tweens are completed on replay and disable.
 */
using DG.Tweening;
using UnityEngine;

/// <summary>
/// Появление 3D-поверхности события: поверхность падает/выезжает вниз и к финальной позиции.
/// </summary>
public sealed class NodeEventWorldEntranceAnimation : MonoBehaviour
{
	[Tooltip("Локальное смещение начальной позиции относительно EventWorldPresentationAnchor.")]
	[SerializeField]
	private Vector3 _startOffset = new Vector3(0, 2f, 0);

	[SerializeField]
	[Min(0.0f)]
	private float _duration = 0.8f;

	[Tooltip("График появления 3D-объекта события. Допускает overshoot для эффекта падения/отскока.")]
	[SerializeField]
	private AnimationCurve _entranceEase = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

	private Tween _entranceTween;

	public void Play()
	{
		// Completing the previous tween first puts the transform at its destination, so a replay
		// mid-animation does not read a partway position as the target.
		_entranceTween?.Kill(true);

		Vector3 targetPosition = transform.localPosition;
		transform.localPosition = targetPosition + _startOffset;

		if (_duration <= 0.0f)
		{
			transform.localPosition = targetPosition;
			return;
		}

		_entranceTween = transform
			.DOLocalMove(targetPosition, _duration, false)
			.SetEase(TweenEaseUtility.Resolve(_entranceEase));
	}

	private void OnDisable()
	{
		_entranceTween?.Kill(true);
		_entranceTween = null;
	}
}
