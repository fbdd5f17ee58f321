using DG.Tweening;
using UnityEngine;

/// <summary>
/// Централизованное преобразование AnimationCurve в кривую DOTween.
/// Позволяет заменить стартовый пресет на любую пользовательскую кривую
/// без изменения кода анимаций.
/// </summary>
public static class TweenEaseUtility
{
    private static readonly AnimationCurve SmoothFallback = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    /// <summary>
    /// Возвращает пользовательскую кривую или готовый мягкий профиль по умолчанию.
    /// </summary>
    public static AnimationCurve Resolve(AnimationCurve curve)
    {
        // A null curve or one with no keys gets the shared 0→1 EaseInOut instance. Editing the
        // returned curve changes it for every caller.
        return curve == null || curve.length <= 0 ? SmoothFallback : curve;
    }
}
