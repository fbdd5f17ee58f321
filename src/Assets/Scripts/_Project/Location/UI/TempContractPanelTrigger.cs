/*
 * Turns a 3D object with an InteractableButton into a toggle for the contract panel. It can limit
 * that toggle to the table camera view or to time outside battle. It caches the renderers and
 * colliders under its visual root together with their starting enabled states. RefreshInteraction
 * then re-derives button, visibility and collider state from the current table-view and battle
 * flags whenever one of those events fires. Starting a battle or boss fight also closes the panel.
 */
using UnityEngine;

[DisallowMultipleComponent]
[RequireComponent(typeof(InteractableButton))]
public sealed class TempContractPanelTrigger : MonoBehaviour
{
    [SerializeField] private TempContractPanel _panel;
    [SerializeField] private InteractableButton _button;
    [Tooltip("Корень 3D-визуала. Если не задан, используется этот объект со всеми дочерними Renderer.")]
    [SerializeField] private Transform _visualRoot;
    [Tooltip("Если включено, объект открывает панель только в режиме камеры стола.")]
    [SerializeField] private bool _requireTableView;
    [Tooltip("Если включено, объект недоступен во время боя.")]
    [SerializeField] private bool _outsideBattleOnly = false;
    [Tooltip("Скрывать 3D-визуал объекта во время боя, не отключая компонент-триггер.")]
    [SerializeField] private bool _hideVisualDuringBattle = false;

    private Renderer[] _renderers;
    /// <summary>
    /// Parallel to _renderers by index; hiding and showing never re-enables a renderer that started
    /// disabled. _colliderInitialStates works the same way for _colliders.
    /// </summary>
    private bool[] _rendererInitialStates;
    private Collider[] _colliders;
    private bool[] _colliderInitialStates;
    /// <summary>
    /// When the button starts disabled, RefreshInteraction never enables it.
    /// </summary>
    private bool _buttonInitialEnabled;

    private void Awake()
    {
        if (_button == null)
            _button = GetComponent<InteractableButton>();
        _buttonInitialEnabled = _button != null && _button.enabled;

        CachePresentationComponents();

        if (_button != null)
            _button.OnClick.AddListener(TogglePanel);
    }

    private void OnEnable()
    {
        GameEvents.OnTableViewChanged += HandleTableViewChanged;
        MapEvents.OnBattleStarted += HandleBattleStarted;
        MapEvents.OnBossStarted += HandleBossStarted;
        MapEvents.OnBattleWon += HandleBattleEnded;
        MapEvents.OnBattleLost += HandleBattleEnded;
        MapEvents.OnBattleConceded += HandleBattleEnded;
        // Syncs with the current table-view and battle state, because events raised while this
        // component was disabled were missed.
        RefreshInteraction();
    }

    private void OnDisable()
    {
        GameEvents.OnTableViewChanged -= HandleTableViewChanged;
        MapEvents.OnBattleStarted -= HandleBattleStarted;
        MapEvents.OnBossStarted -= HandleBossStarted;
        MapEvents.OnBattleWon -= HandleBattleEnded;
        MapEvents.OnBattleLost -= HandleBattleEnded;
        MapEvents.OnBattleConceded -= HandleBattleEnded;
    }

    private void OnDestroy()
    {
        if (_button != null)
            _button.OnClick.RemoveListener(TogglePanel);
    }

    private void TogglePanel()
    {
        if (_panel == null)
            return;

        if (_panel.IsOpen)
            _panel.Close();
        else
            _panel.Open();
    }

    private void HandleTableViewChanged(bool _)
    {
        RefreshInteraction();
    }

    private void HandleBattleStarted(int _)
    {
        // The panel is closed when any battle or boss fight starts, whatever the trigger's own
        // settings.
        _panel?.Close();
        RefreshInteraction();
    }

    private void HandleBossStarted()
    {
        _panel?.Close();
        RefreshInteraction();
    }

    private void HandleBattleEnded()
    {
        RefreshInteraction();
    }

    private void RefreshInteraction()
    {
        bool battleActive = MapEvents.IsBattleActive;
        // Only counts when _outsideBattleOnly is set; it then disables the button, its
        // interactable flag and the colliders.
        bool disabledInBattle = _outsideBattleOnly && battleActive;

        if (_button != null)
        {
            _button.enabled = _buttonInitialEnabled && !disabledInBattle;
            // With _requireTableView the button is clickable only while the table view is active;
            // outside battle restrictions, this is the only state that changes with the view.
            _button.Interactable = !disabledInBattle
                && (!_requireTableView || GameEvents.IsTableViewActive);
        }

        // Hiding the visual depends only on _hideVisualDuringBattle, so the object can vanish
        // while staying clickable, or stay visible while disabled.
        SetVisualVisible(!_hideVisualDuringBattle || !battleActive);
        SetCollidersEnabled(!disabledInBattle);
    }

    private void CachePresentationComponents()
    {
        Transform root = _visualRoot != null ? _visualRoot : transform;
        // Includes inactive children, and the trigger object itself when no visual root is set.
        _renderers = root.GetComponentsInChildren<Renderer>(true);
        _rendererInitialStates = new bool[_renderers.Length];
        for (int i = 0; i < _renderers.Length; i++)
            _rendererInitialStates[i] = _renderers[i] != null && _renderers[i].enabled;

        _colliders = root.GetComponentsInChildren<Collider>(true);
        _colliderInitialStates = new bool[_colliders.Length];
        for (int i = 0; i < _colliders.Length; i++)
            _colliderInitialStates[i] = _colliders[i] != null && _colliders[i].enabled;
    }

    private void SetVisualVisible(bool visible)
    {
        // Rebuilds the cache lazily if it is missing before the states are applied.
        if (_renderers == null || _rendererInitialStates == null)
            CachePresentationComponents();

        for (int i = 0; i < _renderers.Length; i++)
        {
            if (_renderers[i] != null)
                _renderers[i].enabled = visible && _rendererInitialStates[i];
        }
    }

    private void SetCollidersEnabled(bool enabled)
    {
        if (_colliders == null || _colliderInitialStates == null)
            CachePresentationComponents();

        for (int i = 0; i < _colliders.Length; i++)
        {
            if (_colliders[i] != null)
                _colliders[i].enabled = enabled && _colliderInitialStates[i];
        }
    }
}
