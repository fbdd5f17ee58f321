/*
 * Animates one mulligan button through a mulligan. When a mulligan starts from this button, it
 * rises by a set Y offset and swings to a rotation and back, with its own hover interactions
 * turned off. When the mulligan ends, it shrinks to zero, then is deactivated and its starting
 * pose is restored. Update polls the MulliganManager and lowers the button if the manager is no
 * longer active while this button still counts itself active. The starting pose comes from Start.
 */
using DG.Tweening;
using UnityEngine;

public class MulliganButtonAnimations : MonoBehaviour
{
    [Tooltip("Ссылка на MulliganManager")]
    [SerializeField] private MulliganManager _mulliganManager;
    [Tooltip("Ссылка на компонент кнопки, чтобы временно отключать её анимации")]
    [SerializeField] private InteractableButton _interactableButton;
    [Tooltip("Число, которое добавляется к позиции объекта по Y при активации муллигана")]
    [SerializeField] private float _mulliganActiveDeltaPositionY;
    [Tooltip("Вращение объекта при активации муллигана")]
    [SerializeField] private Vector3 _mulliganActiveRotation;
    [Tooltip("Длительность анимации")]
    [SerializeField] private float _animationDuration;
    [Tooltip("Выбрать кривую анимации")]
    [SerializeField] private Ease _animationEase;

    private Tweener _moveTween;
    private Tweener _rotationTween;
    private Tweener _scaleTween;
    /// <summary>
    /// World-space Y and world rotation are stored, not local values. ResetTransform and the
    /// lowering tweens restore them in world space.
    /// </summary>
    private float _initialPositionY;
    private Vector3 _initialRotation;
    private Vector3 _initialScale;
    private bool _isActive;

    private void Start()
    {
        if (_mulliganManager == null)
            _mulliganManager = FindAnyObjectByType<MulliganManager>();

        if (_interactableButton == null)
            _interactableButton = GetComponent<InteractableButton>();

        _initialPositionY = transform.position.y;
        _initialRotation = transform.rotation.eulerAngles;
        _initialScale = transform.localScale;
    }
    
    private void Update()
    {
        // _isActive stays true after OnMulliganEnd, so this check can also fire during the shrink.
        // It then kills the move and rotation tweens but not _scaleTween.
        if (!_mulliganManager.IsActive && _isActive)
            PutMulliganButtonDown();
    }

    private void OnEnable()
    {
        GameEvents.OnMulliganStarted += OnMulliganStart;
        GameEvents.OnMulliganEnded += OnMulliganEnd;
    }

    private void OnDisable()
    {
        GameEvents.OnMulliganStarted -= OnMulliganStart;
        GameEvents.OnMulliganEnded -= OnMulliganEnd;
    }

    public void ResetTransform()
    {
        // Only Y is restored. X and Z keep their current values.
        transform.position = new Vector3(transform.position.x, _initialPositionY, transform.position.z);
        
        Quaternion newRotation = transform.rotation;
        newRotation.eulerAngles = _initialRotation;
        transform.rotation = newRotation;
        
        transform.localScale = _initialScale;
    }

    private void OnMulliganStart(GameObject buttonThatStartedMulligan)
    {
        // The event carries the starting button, so every other mulligan button ignores it.
        if (buttonThatStartedMulligan != gameObject) return;

        if (_interactableButton != null)
        {
            _interactableButton.Interactable = false;
            transform.localScale = _initialScale; // We can ignore hover animations
        }

        _isActive = true;
        _moveTween?.Kill();
        _rotationTween?.Kill();

        _moveTween =
            transform
                .DOMoveY(_initialPositionY + _mulliganActiveDeltaPositionY, _animationDuration)
                .SetEase(_animationEase);

        // Two yoyo loops at half the duration swing out to _mulliganActiveRotation and back to the
        // starting rotation. Example: a duration of 0.4 gives 0.2 s out and 0.2 s back.
        _rotationTween =
            transform
                .DORotate(_mulliganActiveRotation, _animationDuration / 2)
                .SetEase(_animationEase)
                .SetLoops(2, LoopType.Yoyo);
    }

    private void OnMulliganEnd()
    {
        // Only the button that rose for this mulligan shrinks away.
        if (!_isActive) return;

        _scaleTween = 
            transform.DOScale(Vector3.zero, _animationDuration)
                .OnComplete(() => Invoke(nameof(DestroyMulliganButton), 0.1f));
    }

    private void PutMulliganButtonDown()
    {
        // Clearing the flag first stops Update from calling this again on the next frame.
        _isActive = false;

        _moveTween?.Kill();
        _rotationTween?.Kill();

        _moveTween =
            transform
                .DOMoveY(_initialPositionY, _animationDuration)
                .SetEase(_animationEase);

        _rotationTween =
            transform
                .DORotate(_initialRotation, _animationDuration)
                .SetEase(_animationEase);

        if (_interactableButton != null)
            _interactableButton.Interactable = true;
    }
    
    private void DestroyMulliganButton()
    {
        // All tweens are stopped before the pose is reset so none of them can overwrite it. The
        // scale in particular comes back from zero.
        _moveTween?.Kill();
        _rotationTween?.Kill();
        _scaleTween?.Kill();

        gameObject.SetActive(false);
        // Resetting after deactivation leaves the button at its starting pose the next time it is
        // shown.
        ResetTransform();

        if (_interactableButton != null)
            _interactableButton.Interactable = true;
    }
}
