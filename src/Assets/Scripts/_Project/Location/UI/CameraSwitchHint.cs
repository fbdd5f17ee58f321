/*
 * Shows a semi-transparent, frame-animated hint on a RawImage when the player has not switched
 * camera for a while. It only starts counting after the intro completes or the map is shown. From
 * then on, Update runs on unscaled time and does three things: it fades the image toward the
 * requested visibility, cycles the frames while the image is enabled, and counts idle and intro
 * time until it calls Show. Camera changes and switch input only clear the request, so the hint
 * fades out gradually. Pause and post-battle mode hide it at once and freeze Update until they
 * end.
 */
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Полупрозрачная анимированная подсказка смены интерфейсов.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(RawImage))]
public sealed class CameraSwitchHint : MonoBehaviour
{
    [Header("View")]
    [SerializeField] private RawImage _image;
    [SerializeField] private Texture2D[] _frames;
    [SerializeField, Min(1f)] private float _frameRate = 24f;

    [Header("Fade")]
    [SerializeField, Min(0f)] private float _fadeDuration = 0.25f;
    [SerializeField] private AnimationCurve _fadeCurve =
        AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

    [Header("Timing")]
    [SerializeField, Min(0f)] private float _introDelay = 3f;
    [SerializeField, Min(0f)] private float _idleDelay = 15f;

    /// <summary>
    /// Stays false until the intro completes or the map is shown, so no hint can appear before
    /// then; nothing in this class sets it back to false.
    /// </summary>
    private bool _trackingEnabled;
    private bool _isPaused;
    private bool _isPostBattleMode;
    private bool _showRequested;
    /// <summary>
    /// Fade progress from 0 to 1. UpdateImageAlpha maps it through the fade curve to the image
    /// alpha.
    /// </summary>
    private float _visibility;
    private float _idleTime;
    /// <summary>
    /// A value of -1 means no intro countdown is pending; any value of 0 or more is seconds left
    /// before the first hint.
    /// </summary>
    private float _introTimeRemaining = -1f;
    private float _animationTime;

    private void Awake()
    {
        if (_image == null)
            _image = GetComponent<RawImage>();
        HideImmediate();
    }

    private void OnEnable()
    {
        GameEvents.OnCameraChanged += HandleCameraChanged;
        GameEvents.OnCameraSwitchInput += HandleCameraSwitchInput;
        GameEvents.OnPostBattleModeChanged += HandlePostBattleModeChanged;
        GamePauseEvents.OnPauseChanged += HandlePauseChanged;
        LocationEvents.OnIntroCompleted += HandleIntroCompleted;
        LocationEvents.OnMapShowRequestedWithOptions += HandleMapShown;
        // Reads the current pause and post-battle state directly, because events raised while this
        // component was disabled were not received.
        _isPaused = GamePauseEvents.IsPaused;
        CameraManager cameraManager = FindAnyObjectByType<CameraManager>();
        _isPostBattleMode = cameraManager != null
            && cameraManager.IsPostBattleMode;
        if (IsSuppressed)
            HideImmediate();
    }

    private void OnDisable()
    {
        GameEvents.OnCameraChanged -= HandleCameraChanged;
        GameEvents.OnCameraSwitchInput -= HandleCameraSwitchInput;
        GameEvents.OnPostBattleModeChanged -= HandlePostBattleModeChanged;
        GamePauseEvents.OnPauseChanged -= HandlePauseChanged;
        LocationEvents.OnIntroCompleted -= HandleIntroCompleted;
        LocationEvents.OnMapShowRequestedWithOptions -= HandleMapShown;
        HideImmediate();
    }

    private void Update()
    {
        // While paused or in post-battle mode the fade, animation and timers all stand still; the
        // handlers for those states have already hidden the image immediately.
        if (!_trackingEnabled || IsSuppressed)
            return;

        // Unscaled time keeps the fade and timers running when the game's time scale is 0.
        float deltaTime = Time.unscaledDeltaTime;
        UpdateFade(deltaTime);

        if (_image != null && _image.enabled)
            Animate(deltaTime);

        // While the hint is requested, neither timer advances. The hint stays up until a camera
        // change, switch input, intro or map event calls Hide.
        if (_showRequested)
            return;

        _idleTime += deltaTime;

        // Example: with _introDelay 3 the countdown reaches 0 after 3 unscaled seconds, is reset
        // to -1 so it fires only once, and shows the hint.
        if (_introTimeRemaining >= 0f)
        {
            _introTimeRemaining -= deltaTime;
            if (_introTimeRemaining <= 0f)
            {
                _introTimeRemaining = -1f;
                Show();
                return;
            }
        }

        // This idle check runs independently of the intro countdown. With the defaults of 3 and 15
        // seconds, the intro fires first.
        if (_idleTime >= _idleDelay)
            Show();
    }

    private void HandleIntroCompleted()
    {
        _trackingEnabled = true;
        _idleTime = 0f;
        _introTimeRemaining = _introDelay;
        Hide();
    }

    private void HandleMapShown(bool preserveCurrentCamera)
    {
        _trackingEnabled = true;
        _idleTime = 0f;
        // When the current camera is kept, a pending intro countdown survives; otherwise it is
        // cancelled.
        if (!preserveCurrentCamera)
            _introTimeRemaining = -1f;
        Hide();
    }

    private void HandleCameraChanged(CameraManager.CameraView _)
    {
        _idleTime = 0f;
        Hide();
    }

    private void HandleCameraSwitchInput()
    {
        // Пользователь уже сменил режим; стартовое ожидание больше не нужно.
        _introTimeRemaining = -1f;
        _idleTime = 0f;
        Hide();
    }

    private void HandlePauseChanged(bool paused)
    {
        _isPaused = paused;
        _idleTime = 0f;

        if (paused)
            HideImmediate();
    }

    private void HandlePostBattleModeChanged(bool isPostBattleMode)
    {
        _isPostBattleMode = isPostBattleMode;
        _introTimeRemaining = -1f;
        _idleTime = 0f;

        if (isPostBattleMode)
            HideImmediate();
    }

    /// <summary>
    /// Only starts the hint from the current _visibility. UpdateFade ramps alpha up on later
    /// frames, and without an image or frames nothing is shown.
    /// </summary>
    private void Show()
    {
        if (_image == null || _frames == null || _frames.Length == 0)
            return;

        if (_showRequested)
            return;

        _showRequested = true;
        _animationTime = 0f;
        _image.texture = _frames[0];
        _image.enabled = true;
        UpdateImageAlpha();
    }

    /// <summary>
    /// Only clears the request. UpdateFade lowers _visibility over _fadeDuration and then disables
    /// the image.
    /// </summary>
    private void Hide()
    {
        _showRequested = false;
    }

    private void HideImmediate()
    {
        _showRequested = false;
        _visibility = 0f;
        _animationTime = 0f;
        UpdateImageAlpha();

        if (_image != null)
            _image.enabled = false;
    }

    private void UpdateFade(float deltaTime)
    {
        if (_image == null)
            return;

        float target = _showRequested ? 1f : 0f;
        // Example: with _fadeDuration 0.25 and a 0.016 s frame the step is 0.064, so a full fade
        // takes about 16 frames. A duration of 0 jumps straight to the target.
        float step = _fadeDuration <= 0f ? 1f : deltaTime / _fadeDuration;
        _visibility = Mathf.MoveTowards(_visibility, target, step);
        UpdateImageAlpha();

        // Once fully faded out, disabling the image also stops Animate, and the next Show restarts
        // from the first frame.
        if (_visibility <= 0f && !_showRequested)
        {
            _animationTime = 0f;
            _image.enabled = false;
        }
    }

    private void UpdateImageAlpha()
    {
        if (_image == null)
            return;

        // With no usable curve the alpha is linear in _visibility.
        float curved = _fadeCurve == null || _fadeCurve.length == 0
            ? _visibility
            : _fadeCurve.Evaluate(_visibility);

        Color color = _image.color;
        color.a = Mathf.Clamp01(curved);
        _image.color = color;
    }

    private void Animate(float deltaTime)
    {
        if (_frames == null || _frames.Length == 0)
            return;

        _animationTime += deltaTime;
        // Example: at 24 fps with 10 frames and _animationTime 0.5, floor(12) = 12, and 12 % 10
        // gives frame 2, so the sequence loops.
        int frameIndex = Mathf.FloorToInt(_animationTime * _frameRate);
        frameIndex %= _frames.Length;

        if (_image.texture != _frames[frameIndex])
            _image.texture = _frames[frameIndex];
    }

    private bool IsSuppressed => _isPaused || _isPostBattleMode;
}
