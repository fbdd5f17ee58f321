/*
 * Plays AudioManager's hover and click sounds for the Button on this GameObject, in response to
 * pointer events as well as keyboard and gamepad selection and submit. The sounds are held back
 * while the button isn't interactable, and while the game is paused unless the button sits under
 * an EscapeMenuView.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

[DisallowMultipleComponent]
internal sealed class UIButtonSfx :
    MonoBehaviour,
    IPointerEnterHandler,
    IPointerExitHandler,
    IPointerDownHandler,
    ISelectHandler,
    ISubmitHandler
{
    private Button _button;
    private bool _isPointerInside;
    private bool _belongsToEscapeMenu;

    private void Awake()
    {
        _button = GetComponent<Button>();
        // Includes inactive parents. The result is cached once, so reparenting later isn't seen.
        _belongsToEscapeMenu = GetComponentInParent<EscapeMenuView>(true) != null;
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        _isPointerInside = true;

        if (CanPlayInteractionSound())
        {
            AudioManager.Instance?.PlayUiHoverSound();
        }
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        _isPointerInside = false;
    }

    public void OnPointerDown(PointerEventData eventData)
    {
        // Only the left button clicks, so right and middle presses make no sound.
        if (eventData.button != PointerEventData.InputButton.Left)
        {
            return;
        }

        if (CanPlayInteractionSound())
        {
            AudioManager.Instance?.PlayUiClickSound();
        }
    }

    public void OnSelect(BaseEventData eventData)
    {
        // Avoids a second hover sound when the button is selected while the pointer is already
        // over it and OnPointerEnter has played one.
        if (_isPointerInside)
        {
            return;
        }

        if (CanPlayInteractionSound())
        {
            AudioManager.Instance?.PlayUiHoverSound();
        }
    }

    public void OnSubmit(BaseEventData eventData)
    {
        if (CanPlayInteractionSound())
        {
            AudioManager.Instance?.PlayUiClickSound();
        }
    }

    private bool CanPlayInteractionSound()
    {
        return IsInteractable() && (!GamePauseEvents.IsPaused || _belongsToEscapeMenu);
    }

    private bool IsInteractable()
    {
        return _button != null && _button.IsInteractable();
    }
}
