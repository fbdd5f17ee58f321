/*
 * Shows a Damagable's current health as text and a slider, and moves the display between two poses
 * when the camera view changes. Health is read from the Damagable itself on Start, on each enable,
 * and whenever GameEvents reports a change for that same unit. A camera change tweens position and
 * rotation together over the Cinemachine default blend time, so the display moves alongside the
 * camera blend.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;
using DG.Tweening;

public class HealthDisplay : MonoBehaviour
{
    [Header("References")]
    [SerializeField] private Damagable _damagable;
    [SerializeField] private TMP_Text _healthText;  // Для текущего HP
    [SerializeField] private Slider _healthSlider;  // Слайдер
    [SerializeField] private CameraManager _cameraManager;   // cameraManager для отслеживания взгляда камеры

    [Header("Settings")]
    [Tooltip("transform.rotation объекта когда камера смотрит на стол.")]
    [SerializeField] Vector3 _cameraLookingOnBattlefieldRotation;
    [Tooltip("transform.position объекта когда камера смотрит на стол.")]
    [SerializeField] Vector3 _cameraLookingOnBattlefieldPosition;

    private Vector3 _defaultRotation;
    private Vector3 _defaultPosition;
    private Tweener _moveTween;          // tween for position (transform.DOMove)
    private Tweener _rotateTween;        // tween for rotation (transform.DORotate)
    private float _animDuration;

    void Awake()
    {
        if (_damagable == null)
        {
            // Falls back to the nearest Damagable on this object or one of its parents.
            _damagable = GetComponentInParent<Damagable>();
        }
        if (_damagable == null)
        {
            Debug.LogError($"HealthDisplay: Damagable не найден на {gameObject.name}!", this);
        }

        if (_cameraManager == null)
        {
            _cameraManager = FindAnyObjectByType<CameraManager>();
        }
        if (_cameraManager == null)
        {
            Debug.LogError("HealthDisplay: CameraManager не найден на сцене!", this);
        }

        // The default pose is captured in world space, matching the world-space DOMove and
        // DORotate targets. The inspector table pose is therefore in world coordinates as well.
        _defaultPosition = transform.position;
        _defaultRotation = transform.rotation.eulerAngles;

        _animDuration = FindAnyObjectByType<Unity.Cinemachine.CinemachineBrain>().DefaultBlend.BlendTime;
    }

    void Start()
    {
        UpdateHealth(0);    // Инициализация
    }

    void OnEnable()
    {
        GameEvents.OnUnitHealthChanged += OnUnitHealthChangedHandler;
        GameEvents.OnCameraChanged += UpdateRotationBasedOnCameraView;
        // Refreshes on every re-enable, because health events raised while the display was
        // disabled were not received.
        UpdateHealth(0);
    }

    void OnDisable()
    {
        GameEvents.OnUnitHealthChanged -= OnUnitHealthChangedHandler;
        GameEvents.OnCameraChanged -= UpdateRotationBasedOnCameraView;
    }

    private void OnUnitHealthChangedHandler(Damagable unit, int currentHealth, int maxHealth)
    {
        // The event's health values are ignored; UpdateHealth reads the Damagable directly.
        if (unit == _damagable)
        {
            UpdateHealth(0);  // Обновляем UI
        }
    }

    private void UpdateHealth(int delta)
    {
        if (_damagable == null)
        {
            return;
        }

        int currentHealth = _damagable.CurrentHealth;
        int maxHealth = _damagable.MaxHealth;

        // Текст (обновляем, если назначен)
        if (_healthText != null)
        {
            _healthText.text = currentHealth.ToString();
        }

        // Слайдер (обновляем, если назначен)
        if (_healthSlider != null)
        {
            // maxValue is set before value, so the value is clamped against the current maximum
            // and not the old one.
            _healthSlider.maxValue = maxHealth;
            _healthSlider.value = currentHealth;
        }
    }

    private void UpdateRotationBasedOnCameraView(CameraManager.CameraView cameraView)
    {
        // Killing the running tweens lets a view change mid-animation start from the current pose,
        // instead of two tweens driving the same transform.
        _moveTween?.Kill();  // Убиваем старый tween
        _rotateTween?.Kill();  // Убиваем старый tween
        // Any view other than Table returns the display to the pose captured in Awake.
        Vector3 targetRotation = (cameraView == CameraManager.CameraView.Table) ? _cameraLookingOnBattlefieldRotation : _defaultRotation;
        Vector3 targetPosition = (cameraView == CameraManager.CameraView.Table) ? _cameraLookingOnBattlefieldPosition : _defaultPosition;
        _moveTween = transform.DOMove(targetPosition, _animDuration).SetEase(Ease.OutQuad);
        _rotateTween = transform.DORotate(targetRotation, _animDuration).SetEase(Ease.OutQuad);
    }
}
