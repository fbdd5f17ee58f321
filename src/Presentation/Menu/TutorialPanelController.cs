/*
 * Shows and hides a panel. Open activates it, moves it to the front of its siblings and registers
 * it with EscapeDismissRegistry. Close clears the flag, unregisters the panel and deactivates it;
 * it runs from the back button, from Escape in Update or from a direct call. Open does nothing
 * while the panel is already open.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Панель обучения в меню и в паузе. Закрывается кнопкой «Назад» или Escape, как панель авторов.
/// </summary>
[DisallowMultipleComponent]
public sealed class TutorialPanelController : MonoBehaviour, IEscapeDismissible
{
    [SerializeField] private Button _backButton;

    private bool _isOpen;

    public bool IsOpen => _isOpen;

    private void Awake()
    {
        if (_backButton != null)
        {
            _backButton.onClick.AddListener(Close);
        }
    }

    private void OnDestroy()
    {
        if (_backButton != null)
        {
            _backButton.onClick.RemoveListener(Close);
        }

        // Also unregisters on destruction, so the registry is not left holding a destroyed panel.
        EscapeDismissRegistry.Unregister(this);
    }

    public void Open()
    {
        if (_isOpen)
        {
            return;
        }

        _isOpen = true;
        gameObject.SetActive(true);
        transform.SetAsLastSibling();
        EscapeDismissRegistry.Register(this);
    }

    public void Close()
    {
        _isOpen = false;
        EscapeDismissRegistry.Unregister(this);
        if (gameObject.activeSelf)
        {
            gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        if (_isOpen && Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
        {
            Close();
        }
    }
}
