/*
 * Reveals the map when a scroll opens. It activates the scroll object, plays an opening Animator
 * clip if one was found in Awake, and drives MapRenderer's mask value from 0 to 1. Progress
 * follows the clip's normalized time when the clip exists, otherwise unscaled elapsed time over a
 * duration. The progress is remapped through the _revealStart to _revealEnd window, then through
 * the ease curve. At the end the mask is forced to 1, the current area is shown and the clip is
 * held on its last frame.
 */
using UnityEngine;
using System.Collections;

/// <summary>
/// Контроллер анимации раскрытия карты.
/// Сочетает анимацию свитка и раскрытие маски MapRenderer.
/// </summary>
public class ScrollRevealController : MonoBehaviour
{
    /// <summary>
    /// Used only when _revealDuration is 0 and no opening clip was found.
    /// </summary>
    private const float DefaultRevealDuration = 0.6f;

    [Header("References")]
    [Tooltip("Ссылка на MapRenderer, который управляет маской.")]
    [SerializeField] private MapRenderer _mapRenderer;

    [Header("Scroll Object")]
    [Tooltip("Объект свитка, который будет активироваться при раскрытии.")]
    [SerializeField] private GameObject _scrollObject;

    [Tooltip("Имя анимационного клипа открытия. Если не задано, будет использован таймер.")]
    [SerializeField] private string _openingClipName = "Open";

    [Header("Animation")]
    [Tooltip("Animator на свитке (если есть).")]
    [SerializeField] private Animator _scrollAnimator;            // Animator on the scroll
    [Tooltip("Длительность раскрытия. Если 0, используется длительность клипа или 0.6 сек.")]
    [SerializeField, Min(0f)] private float _revealDuration;

    [Header("Reveal Timing")]
    [Tooltip("Момент начала проявления (0-1 нормализованного времени).")]
    [SerializeField, Range(0f, 1f)] private float _revealStart = 0.08f;   // when mask starts revealing
    [Tooltip("Момент полного проявления (0-1).")]
    [SerializeField, Range(0f, 1f)] private float _revealEnd = 0.92f;     // when mask fully reveals map

    [Header("Ease")]
    [Tooltip("Кривая сглаживания прогресса раскрытия.")]
    [SerializeField] private AnimationCurve _easeCurve = AnimationCurve.Linear(0f, 0f, 1f, 1f);

    private Coroutine _revealRoutine;
    private AnimationClip _openingClip;
    private float _clipLength;
    /// <summary>
    /// Set for the lifetime of a running reveal so StartReveal cannot start a second coroutine.
    /// </summary>
    private bool _isRevealActive;

    private void Awake()
    {
        if (_mapRenderer == null)
            _mapRenderer = FindAnyObjectByType<MapRenderer>();

        // The clip is looked up by case-insensitive name among the controller's clips, and the
        // first match wins. With no match, _openingClip stays null and the timer path is used.
        if (_scrollAnimator != null && !string.IsNullOrEmpty(_openingClipName))
        {
            var clips = _scrollAnimator.runtimeAnimatorController.animationClips;
            foreach (var clip in clips)
            {
                if (string.Equals(clip.name, _openingClipName, System.StringComparison.OrdinalIgnoreCase))
                {
                    _openingClip = clip;
                    _clipLength = clip.length;
                    break;
                }
            }
        }
    }

    /// <summary>
    /// Запускает анимацию раскрытия карты.
    /// </summary>
    public void StartReveal()
    {
        // Without a renderer nothing happens, and the scroll object is not activated either.
        if (_mapRenderer == null)
        {
            Debug.LogWarning("[ScrollRevealController] MapRenderer не назначен.", this);
            return;
        }

        // The scroll object is activated before the running check, so a repeated call while a
        // reveal runs still makes it visible.
        if (_scrollObject != null && !_scrollObject.activeSelf)
            _scrollObject.SetActive(true);

        if (_isRevealActive)
            return;

        _isRevealActive = true;
        _revealRoutine = StartCoroutine(RevealRoutine());
    }

    /// <summary>
    /// Прерывает анимацию раскрытия.
    /// </summary>
    public void StopReveal()
    {
        // The mask keeps whatever partial value it had. Nothing resets it or shows the map.
        if (_revealRoutine != null)
            StopCoroutine(_revealRoutine);

        _revealRoutine = null;
        _isRevealActive = false;
    }

    private void OnDisable()
    {
        StopReveal();
    }

    private IEnumerator RevealRoutine()
    {
        if (_mapRenderer == null)
            yield break;

        _mapRenderer.SetVisible(true);
        _mapRenderer.SetMaskReveal(0f);

        // Determine duration: explicit value, otherwise clip length, otherwise fallback
        float duration = _revealDuration > 0 ? _revealDuration : (_openingClip != null ? _clipLength : DefaultRevealDuration);

        if (_scrollAnimator != null && _openingClip != null)
        {
            // Update(0f) applies the clip's first frame right away, so the state info read in the
            // loop already reflects this clip.
            _scrollAnimator.Play(_openingClip.name, 0, 0f);
            _scrollAnimator.Update(0f);
        }

        float elapsed = 0f;
        bool clipFinished = false;

        // The loop ends on whichever comes first: elapsed reaching duration, or a non-looping clip
        // finishing. A clip longer than an explicit _revealDuration is therefore cut short.
        while (elapsed < duration && !clipFinished)
        {
            // Unscaled time keeps the reveal running when Time.timeScale is 0.
            elapsed += Time.unscaledDeltaTime;
            float t = Mathf.Clamp01(elapsed / duration);

            // When the clip exists, t is replaced by the animator's normalized time, and elapsed
            // then serves only as the time cap.
            if (_scrollAnimator != null && _openingClip != null)
            {
                AnimatorStateInfo state = _scrollAnimator.GetCurrentAnimatorStateInfo(0);
                if (state.normalizedTime >= 1f && !state.loop)
                {
                    clipFinished = true;
                    t = 1f;
                }
                else
                {
                    // Taking the value modulo 1 wraps a looping clip's normalized time, which
                    // counts past 1, back into 0–1.
                    t = state.normalizedTime % 1f;
                }
            }

            // Example with the defaults 0.08 and 0.92: t = 0.5 gives (0.5 − 0.08) / 0.84 = 0.5. t
            // = 0.05 gives 0, and t = 0.95 gives 1.
            float revealT = Mathf.InverseLerp(_revealStart, _revealEnd, t);
            revealT = Mathf.Clamp01(revealT);
            revealT = _easeCurve.Evaluate(revealT);

            _mapRenderer.SetMaskReveal(revealT);
            yield return null;
        }

        // Forcing 1 gives a full reveal even when the loop exits early or the ease curve ends
        // below 1.
        _mapRenderer.SetMaskReveal(1f);
        _mapRenderer.ShowCurrentArea();

        if (_scrollAnimator != null && _openingClip != null)
        {
            // Jumping to normalized time 1 leaves the scroll showing its fully open pose.
            _scrollAnimator.Play(_openingClip.name, 0, 1f);
            _scrollAnimator.Update(0f);
        }

        // Clearing both fields lets StartReveal run again later.
        _revealRoutine = null;
        _isRevealActive = false;
    }
}
