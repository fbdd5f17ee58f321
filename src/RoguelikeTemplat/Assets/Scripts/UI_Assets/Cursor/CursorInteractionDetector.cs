using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Простой класс, который обнаруживает, находится ли курсор над интерактивным объектом и
/// меняет состояние курсора в <see cref="CursorManager"/> соответственно.
/// Состояния можно настроить под проект.
/// </summary>
public class CursorInteractionDetector : MonoBehaviour
{
    [Header("Settings")]
    [Tooltip("Лейер объектов, которые считаются интерактивными (кнопки, карты и т.д.).")]
    [SerializeField] private LayerMask _interactiveLayerMask;

    [Tooltip("Лейер слотов (для карт улик таблицы).")]
    [SerializeField] private LayerMask _slotLayerMask;

    [Tooltip("Максимальная дистанция рейкаста.")]
    [SerializeField] private float _raycastDistance = 100f;

    [Header("State Names")]
    [Tooltip("Имя состояния для наведения на пустованный слот.")]
    [SerializeField] private string _slotStateName = "HoverSlot";

    [Tooltip("Имя состояния для наведения на интерактивный объект.")]
    [SerializeField] private string _interactiveStateName = "HoverInteractive";

    [Tooltip("Cursor state shown over a card already placed on the table.")]
    [SerializeField] private string _placedCardStateName = "HoverPlacedCard";

    [Tooltip("Имя состояния по умолчанию.")]
    [SerializeField] private string _defaultStateName = "Default";

    private string _currentState;
    private Camera _mainCamera;

    private void Start()
    {
        _mainCamera = Camera.main;
        if (_mainCamera == null)
        {
            Debug.LogError("CursorInteractionDetector: Не найдена Main Camera!");
        }
    }

    private void Update()
    {
        // Re-query when the cached camera was destroyed or disabled, so a replacement main camera
        // is picked up.
        if (_mainCamera == null || !_mainCamera.isActiveAndEnabled)
        {
            _mainCamera = Camera.main;
        }
        
        if (_mainCamera == null) return;

        DetectInteraction();
    }

    private void DetectInteraction()
    {
        // While paused no raycasts run and the cursor stays in the default state.
        if (GamePauseEvents.IsPaused)
        {
            SetState(_defaultStateName);
            return;
        }

        Ray ray = _mainCamera.ScreenPointToRay(Input.mousePosition);
        RaycastHit hit;

        // 1. Сначала проверяем слоты, так как у них может быть специальное состояние
        if (Physics.Raycast(ray, out hit, _raycastDistance, _slotLayerMask))
        {
            Slot slot = hit.collider.GetComponentInParent<Slot>();
            // An occupied slot does not end the checks; the ray falls through to placed cards and
            // interactive objects.
            if (slot != null && slot.IsAvailable)
            {
                SetState(_slotStateName);
                return;
            }
        }

        // 1.5. Show the placed-card cursor over a card already placed on the table.
        // The raycast uses no layer mask, so a placed card does not rely on its original slot layer.
        if (GameEvents.IsTableViewActive && Physics.Raycast(ray, out hit, _raycastDistance))
        {
            Card placedCard = hit.collider.GetComponentInParent<Card>();
            if (placedCard != null && placedCard.CurrentState == Card.State.Placed)
            {
                SetState(_placedCardStateName);
                return;
            }
        }

        // 2. Затем проверяем интерактивные объекты (кнопки и т.д.)
        if (Physics.Raycast(ray, out hit, _raycastDistance, _interactiveLayerMask))
        {
            // Проверяем наличие компонента InteractableButton
            InteractableButton button = hit.collider.GetComponent<InteractableButton>();
            // A button that exists but is not interactable skips both branches and ends in the
            // default state.
            if (button != null && button.Interactable)
            {
                SetState(_interactiveStateName);
                return;
            }
            // Если у объекта нет компонента интерактивности, все равно показываем интерактивный курсор,
            // так как объект в интерактивном слое
            if (button == null)
            {
                SetState(_interactiveStateName);
                return;
            }
        }

        // 3. Если ничего не нашли, возвращаем default
        SetState(_defaultStateName);
    }

    private void SetState(string newState)
    {
        // The state is recorded even when no CursorManager exists, so that state is not resent
        // once a manager appears.
        if (_currentState == newState) return;

        _currentState = newState;

        if (CursorManager.Instance != null)
        {
            CursorManager.Instance.SetState(_currentState);
        }
    }
}
