/*
 * Turns mouse clicks and hover over the object's collider into UnityEvents, allowed only while the
 * flag is set, the component is enabled and the game is not paused.
 */
using UnityEngine;
using UnityEngine.Events;

/// <summary>
/// Кнопка-объект на сцене (рычаг, кнопки муллигана и добора): клик и наведение мышью по коллайдеру.
/// </summary>
[RequireComponent(typeof(Collider))]
public class InteractableButton : MonoBehaviour
{
    [SerializeField] private bool _interactable = true;

    public UnityEvent OnClick = new UnityEvent();
    public UnityEvent OnHoverEnter = new UnityEvent();
    public UnityEvent OnHoverExit = new UnityEvent();

    public bool Interactable
    {
        get => _interactable;
        set => _interactable = value;
    }

    private bool CanInteract => _interactable && enabled && !GamePauseEvents.IsPaused;

    private void OnMouseUpAsButton()
    {
        if (CanInteract)
            OnClick.Invoke();
    }

    private void OnMouseEnter()
    {
        if (CanInteract)
            OnHoverEnter.Invoke();
    }

    /// <summary>
    /// Exit is not gated, so a hover that began before a pause or disable still gets its matching
    /// exit.
    /// </summary>
    private void OnMouseExit()
    {
        OnHoverExit.Invoke();
    }
}
