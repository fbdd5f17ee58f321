using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Синглтон-менеджер кастомного курсора в Canvas.
/// Управляет состояниями на основе спрайтов и переключением между 64x64 и 128x128 версиями
/// в зависимости от разрешения экрана.
/// </summary>
public class CursorManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first instance to wake; cleared only by that same instance in OnDestroy.
    /// </summary>
    public static CursorManager Instance { get; private set; }

    [Header("States Configuration")]
    [Tooltip("Список состояний курсора. Можно добавить свои состояния через инспектор.")]
    [SerializeField] private List<CursorStateData> _states = new List<CursorStateData>();

    [Header("References")]
    [Tooltip("Компонент Image для отображения курсора.")]
    [SerializeField] private Image _cursorImage;

    [Header("Settings")]
    [Tooltip("Множитель масштаба курсора (1 = оригинальный размер).")]
    [SerializeField] private float _scale = 1f;

    [Tooltip("Смещение пивота от левого верхнего угла спрайта курсора 64x64 (в пикселях). Например, (8,8) для центрированного курсора. Для 128x128 автоматически умножается на 2.")]
    [SerializeField] private Vector2 _pivotOffset = new Vector2(8f, 8f);

    [Tooltip("Состояние по умолчанию (должно существовать в списке).")]
    [SerializeField] private string _defaultState = "Default";
    
    [Tooltip("Sorting order that keeps the software cursor above all screen-space UI.")]
    [SerializeField] private int _sortingOrder = 32767;

    // Внутренний словарь для быстрого доступа
    private Dictionary<string, CursorStateData> _stateDict = new Dictionary<string, CursorStateData>();
    private string _currentStateName;
    private bool _useHighRes;
    private Canvas _parentCanvas;
    private bool _ownsCursor;
    private CursorStateData _currentStateData;
    private CursorStateData _pressedStateData;
    private bool _hasCurrentState;
    private bool _isPressedVisual;
    private int _lastScreenWidth;
    private int _lastScreenHeight;

    private void Awake()
    {
        // Синглтон с защитой от дубликатов
        if (Instance != null && Instance != this)
        {
            // A duplicate never sets _ownsCursor, so its own OnDestroy leaves Instance and system
            // cursor visibility untouched.
            Destroy(gameObject);
            return;
        }
        Instance = this;
        _ownsCursor = true;
        DontDestroyOnLoad(gameObject);

        // Сохраняем ссылку на родительский Canvas
        _parentCanvas = GetComponentInParent<Canvas>();
        if (_parentCanvas == null)
        {
            Debug.LogWarning("CursorManager: не найден родительский Canvas. Позиционирование может работать некорректно.");
        }
        else
        {
            // Курсор должен отображаться поверх любого UI
            _parentCanvas.overrideSorting = true;
            // 32767 is the highest sorting order Unity accepts, so no canvas can be drawn above
            // this one.
            _parentCanvas.sortingOrder = _sortingOrder;
            _parentCanvas.transform.localScale = Vector3.one;
        }

        // Курсор не должен перехватывать рейкасты UI
        if (_cursorImage != null)
        {
            _cursorImage.raycastTarget = false;
            _cursorImage.gameObject.SetActive(true);
        }

        // Собираем словарь состояний
        BuildStateDictionary();

        // Определяем начальный режим разрешения
        DetermineResolutionMode();

        // Устанавливаем состояние по умолчанию
        SetState(_defaultState);

        // Скрываем системный курсор
        Cursor.visible = false;

        // Инициализируем позицию
        UpdateCursorPosition();
    }

    private void LateUpdate()
    {
        RefreshResolutionMode();
        UpdatePressedVisual();
        UpdateCursorPosition();

        // Не даём системному курсору снова появиться
        if (_ownsCursor && Cursor.visible)
        {
            // Re-hidden every frame because other code or the platform may show the system cursor
            // again.
            Cursor.visible = false;
        }
    }

    private void OnApplicationFocus(bool hasFocus)
    {
        if (hasFocus && _ownsCursor)
        {
            Cursor.visible = false;
        }
    }

    private void OnDestroy()
    {
        if (!_ownsCursor)
        {
            return;
        }

        _ownsCursor = false;
        if (Instance == this)
        {
            Instance = null;
        }

        // Only the owning instance restores the system cursor, so destroying a duplicate cannot
        // make it reappear.
        Cursor.visible = true;
    }

    /// <summary>
    /// Names are unique: an empty name is dropped, and a repeated name keeps its first entry and
    /// logs a warning.
    /// </summary>
    private void BuildStateDictionary()
    {
        _stateDict.Clear();
        foreach (CursorStateData state in _states)
        {
            if (!string.IsNullOrEmpty(state.stateName) && !_stateDict.ContainsKey(state.stateName))
            {
                _stateDict.Add(state.stateName, state);
            }
            else if (_stateDict.ContainsKey(state.stateName))
            {
                Debug.LogWarning($"CursorManager: состояние '{state.stateName}' уже существует, пропущено.");
            }
        }

        if (_stateDict.Count == 0)
        {
            Debug.LogError("CursorManager: не сконфигурировано ни одного состояния курсора!");
        }
    }

    private void DetermineResolutionMode()
    {
        // Screen.dpi is 0 when unknown, so only size decides then; 2560x1440 uses 128px sprites,
        // while 1920x1080 at 96 dpi uses 64px.
        _useHighRes = Screen.dpi > 120f || Screen.width > 1920 || Screen.height > 1080;
        _lastScreenWidth = Screen.width;
        _lastScreenHeight = Screen.height;
    }

    private void RefreshResolutionMode()
    {
        // Only a size change re-evaluates the mode; a DPI change at the same size is not noticed.
        if (_lastScreenWidth == Screen.width && _lastScreenHeight == Screen.height)
        {
            return;
        }

        DetermineResolutionMode();

        if (_hasCurrentState)
        {
            // Reapplies whichever sprite is showing, so a resize during a press keeps the pressed
            // look at the new resolution.
            CursorStateData stateForDisplay = _isPressedVisual
                ? _pressedStateData
                : _currentStateData;
            ApplyState(stateForDisplay, _isPressedVisual);
        }
    }

    private void UpdatePressedVisual()
    {
        if (!_hasCurrentState)
        {
            return;
        }

        if (_isPressedVisual)
        {
            // The pressed look lasts until the left button is released, then shows the current
            // state, which may have changed during the press.
            if (!Input.GetMouseButton(0))
            {
                _isPressedVisual = false;
                ApplyState(_currentStateData, false);
            }

            return;
        }

        // Only the frame the button goes down starts a press, so holding it into a new state does
        // not switch that state to pressed.
        if (Input.GetMouseButtonDown(0))
        {
            BeginPressedVisual();
        }
    }

    private bool BeginPressedVisual()
    {
        // A state with no pressed sprite at the current resolution never enters pressed mode.
        if (!_hasCurrentState || GetPressedSprite(_currentStateData) == null)
        {
            return false;
        }

        // A snapshot of the state under the cursor at the click, so later SetState calls during
        // the press do not replace the pressed sprite.
        _pressedStateData = _currentStateData;
        _isPressedVisual = true;
        ApplyState(_pressedStateData, true);
        return true;
    }

    /// <summary>
    /// Установить текущее состояние курсора по имени.
    /// Если состояние не найдено – устанавливает состояние по умолчанию.
    /// </summary>
    public void SetState(string stateName)
    {
        if (string.IsNullOrEmpty(stateName))
        {
            Debug.LogWarning("CursorManager: попытка установить пустое состояние, игнорируем.");
            return;
        }

        // Compared against the requested name, so an unknown name is stored even though the
        // default is shown, and repeating it does not warn again.
        if (_currentStateName == stateName)
        {
            return;
        }

        // Catches a click in the same frame as a state change, so the press uses the state current
        // at the click before it is replaced.
        if (!_isPressedVisual && Input.GetMouseButtonDown(0))
        {
            BeginPressedVisual();
        }

        if (!_stateDict.TryGetValue(stateName, out CursorStateData stateData))
        {
            Debug.LogWarning($"CursorManager: состояние '{stateName}' не найдено, откатываюсь на Default.");
            if (!_stateDict.TryGetValue(_defaultState, out stateData))
            {
                Debug.LogError("CursorManager: состояние Default не найдено!");
                return;
            }
        }

        _currentStateName = stateName;
        _currentStateData = stateData;
        _hasCurrentState = true;

        // During a press the new state is only stored; it is shown on release.
        if (!_isPressedVisual)
        {
            ApplyState(stateData, false);
        }
    }

    private void ApplyState(CursorStateData stateData, bool usePressedSprite)
    {
        Sprite spriteToApply = usePressedSprite
            ? GetPressedSprite(stateData)
            : GetDefaultSprite(stateData);

        // A missing pressed sprite falls back to the normal sprite of the same state.
        if (spriteToApply == null && usePressedSprite)
        {
            spriteToApply = GetDefaultSprite(stateData);
        }

        if (spriteToApply != null)
        {
            // Назначаем спрайт
            _cursorImage.sprite = spriteToApply;

            // Устанавливаем родной размер спрайта (расчет на PixelPerfect)
            _cursorImage.SetNativeSize();

            // Вычисляем пивот в зависимости от разрешения
            Vector2 pivot = CalculatePivot(spriteToApply);
            _cursorImage.rectTransform.pivot = pivot;

            // Применяем масштаб
            ApplyScale();
        }
        else
        {
            Debug.LogWarning($"CursorManager: спрайт для состояния '{stateData.stateName}' не назначен.");
        }
    }

    private Sprite GetDefaultSprite(CursorStateData stateData)
    {
        return _useHighRes ? stateData.sprite128 : stateData.sprite64;
    }

    private Sprite GetPressedSprite(CursorStateData stateData)
    {
        return _useHighRes ? stateData.pressedSprite128 : stateData.pressedSprite64;
    }

    /// <summary>
    /// Вычисляет пивот в нормализованных координатах (0..1).
    /// Пивот рассчитывается так, чтобы клик происходил в точке _pivotOffset (в пикселях исходного спрайта 64x64),
    /// и при переключении на 128x128 спрайт позиция не сдвигалась.
    /// </summary>
    private Vector2 CalculatePivot(Sprite sprite)
    {
        // Рассчитываем смещение для текущего разрешения
        float scaleFactor = _useHighRes ? 2f : 1f;
        // Offset (8,8) on a 64px sprite gives pivot (0.125, 0.875); on 128px it becomes
        // (16,16)/128, which is the same pivot, so the hotspot does not move.
        Vector2 scaledOffset = _pivotOffset * scaleFactor;

        // _pivotOffset отсчитывается от левого верхнего угла спрайта.
        // Переводим пиксельное смещение от верхнего левого угла в нормализованные координаты rect текущего спрайта.
        float normX = scaledOffset.x / sprite.rect.width;
        // Unity pivots count Y from the bottom, while the offset counts from the top.
        float normY = 1f - (scaledOffset.y / sprite.rect.height); // Y вверху (1 - y)

        // An offset beyond the sprite pins the pivot to that edge.
        float clampedX = Mathf.Clamp01(normX);
        normY = Mathf.Clamp01(normY);

        return new Vector2(clampedX, normY);
    }

    /// <summary>
    /// Применяет масштаб к Image курсора.
    /// </summary>
    private void ApplyScale()
    {
        if (_cursorImage == null) return;

        // The Inspector value is applied as is; only SetScale enforces the 0.1 minimum.
        _cursorImage.rectTransform.localScale = Vector3.one * _scale;
    }

    /// <summary>
    /// Обновляет позицию курсора в каждом кадре.
    /// </summary>
    private void UpdateCursorPosition()
    {
        if (_cursorImage == null) return;

        // Позиция мыши относительно Canvas
        Vector2 localPoint;
        
        RectTransform parentRect = _cursorImage.rectTransform.parent as RectTransform;
        if (parentRect != null && _parentCanvas != null)
        {
            // For a Screen Space Overlay canvas worldCamera is null, which is the camera this
            // conversion expects for overlay.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                parentRect, 
                Input.mousePosition, 
                _parentCanvas.worldCamera, 
                out localPoint);

            _cursorImage.rectTransform.anchoredPosition = localPoint;
        }
        else
        {
            // Without a canvas, screen pixels are used directly as the anchored position.
            _cursorImage.rectTransform.anchoredPosition = Input.mousePosition;
        }
    }

    /// <summary>
    /// Установить масштаб кастомного курсора.
    /// </summary>
    /// <param name="scale">Множитель (1 = исходный размер).</param>
    public void SetScale(float scale)
    {
        // Zero or negative input becomes 0.1, so the cursor cannot vanish or flip.
        _scale = Mathf.Max(0.1f, scale);
        ApplyScale();
    }

    /// <summary>
    /// Получить текущий масштаб кастомного курсора.
    /// </summary>
    public float GetScale() => _scale;

    /// <summary>
    /// Показать или скрыть видимость Image курсора.
    /// </summary>
    public void SetVisualVisible(bool visible)
    {
        if (_cursorImage != null)
        {
            // Only the custom image is hidden; the system cursor stays hidden while this manager
            // owns it.
            _cursorImage.enabled = visible;
        }
    }
}
