/*
 * Runs one tooltip window that follows the mouse cursor in screen space and animates in and out
 * with DOTween scale and fade sequences. Awake sets the singleton, hides the window and caches the
 * default size, the parent rect and the root canvas, so it has to run before any ShowTooltip call.
 * While visible, LateUpdate moves the window each frame and hides it on a left click. Placement
 * converts the cursor point into the parent rect's world space, then measures the window's screen
 * bounds and shifts it back inside the padded screen edges.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;

// Полностью динамичный контроллер всплывающих подсказок (синглтон)
// Тултип позиционируется относительно курсора мыши в экранных координатах.
public class TooltipController : MonoBehaviour
{
    /// <summary>
    /// Set in Awake by the first instance; any later instance destroys its own GameObject instead.
    /// </summary>
    public static TooltipController Instance { get; private set; }

    [Header("UI References")]
    [UnityEngine.Tooltip("Корневой GameObject окна подсказки.")]
    [SerializeField] private GameObject _tooltipWindow;
    
    [UnityEngine.Tooltip("Текстовый компонент для отображения текста подсказки.")]
    [SerializeField] private TMP_Text _tooltipText;

    [UnityEngine.Tooltip("RectTransform окна подсказки (для управления размером и позицией).")]
    [SerializeField] private RectTransform _tooltipRect;

    [UnityEngine.Tooltip("CanvasGroup окна подсказки для управления прозрачностью (опционально).")]
    [SerializeField] private CanvasGroup _tooltipCanvasGroup;

    [Header("Settings")]
    [UnityEngine.Tooltip("Отступ тултипа от курсора по X и Y в экранных пикселях.")]
    [SerializeField] private Vector2 _screenOffset = new Vector2(16f, 16f);

    [UnityEngine.Tooltip("Минимальный отступ от краёв экрана (в пикселях).")]
    [SerializeField] private float _screenPadding = 8f;
    
    [Header("Animation")]
    [UnityEngine.Tooltip("Длительность анимации появления/исчезновения.")]
    [SerializeField] private float _animDuration = 0.15f;
    
    [UnityEngine.Tooltip("Начальный масштаб для анимации появления.")]
    [SerializeField] private float _startScale = 0.8f;
    
    [UnityEngine.Tooltip("Тип анимации для появления/исчезновения.")]
    [SerializeField] private Ease _animationEase = Ease.OutBack;

    /// <summary>
    /// Restored on every show so a previously resized window starts from the same size; falls back
    /// to 200x60 when no rect is found.
    /// </summary>
    private Vector2 _defaultSize;
    private Tween _showTween;
    private Tween _hideTween;
    /// <summary>
    /// True from the start of the show animation until a hide begins; it gates cursor following in
    /// LateUpdate and makes HideTooltip a no-op when already hidden.
    /// </summary>
    private bool _isVisible;
    private RectTransform _tooltipParentRect;
    private Canvas _canvas;
    /// <summary>
    /// Reused four-corner buffer so bounds checks each frame do not allocate.
    /// </summary>
    private readonly Vector3[] _worldCorners = new Vector3[4];

    private void Awake()
    {
        if (Instance != null && Instance != this)
        {
            Debug.LogWarning("TooltipController already exists, destroying duplicate.", this);
            Destroy(gameObject);
            return;
        }
        Instance = this;

        // Скрываем тултип при старте
        if (_tooltipWindow != null)
        {
            _tooltipWindow.SetActive(false);
            
            if (_tooltipCanvasGroup == null)
                _tooltipCanvasGroup = _tooltipWindow.GetComponent<CanvasGroup>();
            
            if (_tooltipCanvasGroup == null)
                _tooltipCanvasGroup = _tooltipWindow.AddComponent<CanvasGroup>();
            
            // Alpha starts at zero so the first show fades in from transparent.
            _tooltipCanvasGroup.alpha = 0f;
        }

        if (_tooltipRect == null && _tooltipWindow != null)
            _tooltipRect = _tooltipWindow.GetComponent<RectTransform>();

        if (_tooltipRect != null)
        {
            _defaultSize = _tooltipRect.sizeDelta;
            // A zero pivot makes the rect's position its bottom-left corner, so the cursor offset
            // places that corner beside the cursor.
            _tooltipRect.pivot = Vector2.zero;
            _tooltipParentRect = _tooltipRect.parent as RectTransform;
            // The root canvas decides the render mode and camera in GetCanvasCamera; this stays
            // null if no parent canvas exists.
            _canvas = _tooltipRect.GetComponentInParent<Canvas>()?.rootCanvas;
        }
        else
        {
            _defaultSize = new Vector2(200f, 60f);
        }
    }

    private void LateUpdate()
    {
        // During the hide animation _isVisible is already false, so the window stops following the
        // cursor while it fades.
        if (!_isVisible || _tooltipWindow == null || !_tooltipWindow.activeSelf)
            return;

        if (Input.GetMouseButtonDown(0))
        {
            HideTooltip();
            return;
        }

        UpdateTooltipPosition();
    }

    // Устаревший метод - позиция теперь определяется внутри ShowTooltip относительно текущего курсора
    public void ShowTooltip(Vector3 worldPosition, string text)
    {
        ShowTooltip(text);
    }

    // Показывает подсказку с анимацией появления
    public void ShowTooltip(string text)
    {
        if (_tooltipWindow == null || _tooltipText == null || _tooltipRect == null)
        {
            Debug.LogError("TooltipController: UI элементы не назначены!", this);
            return;
        }

        // Killing both tweens lets a show interrupt a running hide; otherwise that hide's
        // OnComplete would deactivate the window after it reappears.
        _showTween?.Kill();
        _hideTween?.Kill();

        _tooltipText.text = text;
        _tooltipRect.sizeDelta = _defaultSize;

        if (!_tooltipWindow.activeSelf)
            _tooltipWindow.SetActive(true);

        // Forces layout for the new text before positioning, so the bounds correction measures the
        // updated window.
        Canvas.ForceUpdateCanvases();
        UpdateTooltipPosition();

        // With the defaults, scale goes from 0.8 to 1 over 0.15 s, and the OutBack ease briefly
        // overshoots past 1.
        _tooltipRect.localScale = Vector3.one * _startScale;
        _tooltipCanvasGroup.alpha = 0f;

        // SetUpdate(true) runs the sequence on unscaled time, so it still plays when
        // Time.timeScale is zero.
        _showTween = DOTween.Sequence()
            .SetUpdate(true)
            .Join(_tooltipRect.DOScale(1f, _animDuration).SetEase(_animationEase))
            .Join(_tooltipCanvasGroup.DOFade(1f, _animDuration).SetEase(Ease.OutQuad))
            .OnComplete(() => {
                _isVisible = true;
            });
            
        // Set at once rather than only on completion, so the window follows the cursor during the
        // appear animation and a hide can interrupt it.
        _isVisible = true;
    }

    // Скрывает подсказку с анимацией
    public void HideTooltip()
    {
        if (_tooltipWindow == null || !_isVisible)
            return;

        _showTween?.Kill();
        _hideTween?.Kill();
        _isVisible = false;

        _hideTween = DOTween.Sequence()
            .SetUpdate(true)
            .Join(_tooltipRect.DOScale(_startScale, _animDuration).SetEase(Ease.InQuad))
            .Join(_tooltipCanvasGroup.DOFade(0f, _animDuration).SetEase(Ease.InQuad))
            .OnComplete(() => {
                // Deactivation waits for the fade to finish; a show before then kills this
                // sequence, so the callback never runs.
                _tooltipWindow.SetActive(false);
                _isVisible = false;
            });
    }

    // Позиционирует левый нижний угол тултипа относительно курсора и корректирует его на пределы экрана.
    private void UpdateTooltipPosition()
    {
        if (_tooltipRect == null || _tooltipParentRect == null)
            return;

        // Example: a cursor at (500, 300) with offset (16, 16) puts the bottom-left corner at
        // (516, 316).
        Vector2 screenPosition = (Vector2)Input.mousePosition + _screenOffset;
        SetTooltipScreenPosition(screenPosition);

        // Bounds are measured after the first placement and include the current animated scale,
        // because the world corners reflect localScale.
        Vector2 correction = CalculateScreenBoundsCorrection();
        if (correction.sqrMagnitude > 0f)
            SetTooltipScreenPosition(screenPosition + correction);
    }

    // Переводит точку экрана в позицию UI-тултипа через родительский Canvas-прямоугольник.
    private void SetTooltipScreenPosition(Vector2 screenPosition)
    {
        Camera canvasCamera = GetCanvasCamera();
        // If the conversion fails, the window keeps its previous position.
        if (RectTransformUtility.ScreenPointToWorldPointInRectangle(_tooltipParentRect, screenPosition, canvasCamera, out Vector3 worldPosition))
            _tooltipRect.position = worldPosition;
    }

    // Вычисляет смещение, если тултип выходит за видимую область экрана.
    private Vector2 CalculateScreenBoundsCorrection()
    {
        Camera canvasCamera = GetCanvasCamera();
        _tooltipRect.GetWorldCorners(_worldCorners);

        // The min/max over all four corners gives the axis-aligned screen box of the window.
        Vector2 firstCorner = RectTransformUtility.WorldToScreenPoint(canvasCamera, _worldCorners[0]);
        float minX = firstCorner.x;
        float maxX = firstCorner.x;
        float minY = firstCorner.y;
        float maxY = firstCorner.y;

        for (int i = 1; i < _worldCorners.Length; i++)
        {
            Vector2 screenCorner = RectTransformUtility.WorldToScreenPoint(canvasCamera, _worldCorners[i]);
            minX = Mathf.Min(minX, screenCorner.x);
            maxX = Mathf.Max(maxX, screenCorner.x);
            minY = Mathf.Min(minY, screenCorner.y);
            maxY = Mathf.Max(maxY, screenCorner.y);
        }

        Vector2 correction = Vector2.zero;
        float maxAllowedX = Screen.width - _screenPadding;
        float maxAllowedY = Screen.height - _screenPadding;

        // The left edge wins over the right: a window wider than the padded screen is only pushed
        // right. Example: width 1920, padding 8 and maxX 1950 give 1912 - 1950 = -38.
        if (minX < _screenPadding)
            correction.x = _screenPadding - minX;
        else if (maxX > maxAllowedX)
            correction.x = maxAllowedX - maxX;

        if (minY < _screenPadding)
            correction.y = _screenPadding - minY;
        else if (maxY > maxAllowedY)
            correction.y = maxAllowedY - maxY;

        return correction;
    }

    // Для Screen Space - Camera передаём настроенную камеру UI, для Overlay-координаты переводятся без камеры.
    private Camera GetCanvasCamera()
    {
        // No cached canvas is treated like Overlay, so screen points convert without a camera.
        if (_canvas == null || _canvas.renderMode == RenderMode.ScreenSpaceOverlay)
            return null;

        return _canvas.worldCamera;
    }
}
