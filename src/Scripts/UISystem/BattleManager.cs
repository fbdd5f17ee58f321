using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Менеджер боя, обрабатывающий ввод для камеры и взаимодействие с картами.
/// </summary>
public class BattleManager : MonoBehaviour
{
    /// <summary>
    /// Тип стороны боя или отсутствие стороны.
    /// </summary>
    public enum Type
    {
        /// <summary>
        /// None marks a card that belongs to neither side. Spell targeting handles it separately.
        /// </summary>
        Player,
        Enemy,
        None
    }

    [Header("Selection Manager"), Tooltip("Менеджер выбора карт.")]
    [SerializeField] private SelectionManager _selectionManager;
    [Header("Mulligan Manager"), Tooltip("Менеджер муллигана.")]
    [SerializeField] private MulliganManager _mulliganManager;


    [Header("Input"), Tooltip("Asset с Input Actions.")]
    [SerializeField] private InputActionAsset _inputActionAsset;
    private InputAction _returnAction;
    private InputAction _forwardAction;
    private InputAction _escapeAction;

    /// <summary>
    /// Инициализирует ссылки и действия ввода при пробуждении компонента.
    /// </summary>
    private void Awake()
    {
        // Ищем SelectionManager, если не назначен
        if (_selectionManager == null)
        {
            // Only this reference falls back to a scene search. _mulliganManager must be assigned
            // in the inspector.
            _selectionManager = FindAnyObjectByType<SelectionManager>();
        }

        // Инициализация действий Input System
        if (_inputActionAsset != null)
        {
            // Paths use the "Map/Action" form. A missing Return action is logged as an error,
            // while the others only produce warnings.
            _returnAction = _inputActionAsset.FindAction("Gameplay/Return");
            _forwardAction = _inputActionAsset.FindAction("Gameplay/Forward");
            _escapeAction = _inputActionAsset.FindAction("Gameplay/Escape");

            if (_returnAction == null)
                Debug.LogError("Action 'Gameplay/Return' not found!");
            if (_forwardAction == null)
                Debug.LogWarning("Action 'Gameplay/Forward' not found!");
            if (_escapeAction == null)
            {
                Debug.LogWarning("Action Gameplay/Escape not found!");
                return;
            }
        }
        else
        {
            Debug.LogWarning("InputActionAsset not assigned.");
            return;
        }
    }

    /// <summary>
    /// Подписывает обработчики событий и включает действия ввода.
    /// </summary>
    private void OnEnable()
    {
        GameEvents.OnCardSelected += OnCardSelected;
        GameEvents.OnSlotClicked += OnSlotClicked;
        GameEvents.OnCardPlaced += OnCardPlaced;
        GameEvents.OnCardDied += OnCardDied;

        // Each action may be null if its lookup failed or the asset is missing, so each one is
        // guarded separately. Awake runs before OnEnable, so lookups are already done here.
        if (_returnAction != null)
        {
            _returnAction.performed += OnReturnPerformed;
            _returnAction.Enable();
        }

        if (_forwardAction != null)
        {
            _forwardAction.performed += OnForwardPerformed;
            _forwardAction.Enable();
        }

        if (_escapeAction != null)
        {
            _escapeAction.performed += CloseMulligan;
            _escapeAction.Enable();
        }
    }

    /// <summary>
    /// Отписывает обработчики событий и выключает действия ввода.
    /// </summary>
    private void OnDisable()
    {
        // Mirrors OnEnable exactly, so toggling the component never leaves handlers subscribed
        // twice.
        GameEvents.OnCardSelected -= OnCardSelected;
        GameEvents.OnSlotClicked -= OnSlotClicked;
        GameEvents.OnCardPlaced -= OnCardPlaced;
        GameEvents.OnCardDied -= OnCardDied;

        if (_returnAction != null)
        {
            _returnAction.performed -= OnReturnPerformed;
            _returnAction.Disable();
        }

        if (_forwardAction != null)
        {
            _forwardAction.performed -= OnForwardPerformed;
            _forwardAction.Disable();
        }

        if (_escapeAction != null)
        {
            _escapeAction.performed -= CloseMulligan;
            _escapeAction.Disable();
        }
    }

    /// <summary>
    /// Обрабатывает событие выбора карты, передавая выбранную карту в SelectionManager.
    /// </summary>
    private void OnCardSelected(Card card)
    {
        if (_selectionManager != null)
            _selectionManager.SelectCard(card);
        else
            Debug.LogError("SelectionManager is null!");
    }

    /// <summary>
    /// Обрабатывает событие клика по слоту, пытается разместить выбранную карту в слот.
    /// </summary>
    private void OnSlotClicked(Slot slot)
    {
        // Clicks on unavailable slots are ignored.
        if (_selectionManager != null && slot.IsAvailable)
            _selectionManager.TryPlaceCard(slot);
    }

    /// <summary>
    /// Обрабатывает событие размещения карты на поле (заглушка для расширения).
    /// </summary>
    private void OnCardPlaced(Card card) { }

    /// <summary>
    /// Обрабатывает событие смерти карты (заглушка для расширения).
    /// </summary>
    private void OnCardDied(Card card, Card killer) { }

    /// <summary>
    /// Универсальный обработчик возврата/переключения камеры.
    /// Определяет, была ли исполнена карта, и вызывает соответствующий метод-ускоритель.
    /// </summary>
    private void OnReturnPerformed(InputAction.CallbackContext context)
    {
        // The camera-switch event is raised even when there is no SelectionManager.
        GameEvents.InvokeCameraSwitchInput();

        if (_selectionManager == null) return;

        // Визуально считаем карту исполненной, если:
        // 1. SelectedCard != null (камера поехала обратно)
        // 2. IsReturnScheduled == true (камера уже на пути к фазе мемориза)
        if (_selectionManager.SelectedCard != null || _selectionManager.IsReturnScheduled)
        {
            _selectionManager.ForceReturnCamera();
        }
        else
        {
            _selectionManager.ForceMoveCameraBackward();
        }
    }

    /// <summary>
    /// Досрочно переводит камеру вперёд (к полю битвы), если она ещё не находится там.
    /// </summary>
    private void OnForwardPerformed(InputAction.CallbackContext context)
    {
        GameEvents.InvokeCameraSwitchInput();
        // Raised before the move, as in OnReturnPerformed.
        _selectionManager?.ForceMoveCameraForward();
    }

    private void CloseMulligan(InputAction.CallbackContext context)
    {
        _mulliganManager.EndMulligan(false);
    }
}
