/*
 * Plays character animator states in response to dialogue events. A requested cue starts its enter
 * state, or its loop state when no enter state is given, and remembers its exit state. When the
 * presentation stops, that exit state plays and IsExiting stays true until DialogueEvents reports
 * the exit completed; a cue without an exit state reports completion at once. Handlers are
 * attached only between OnEnable and OnDisable, and disabling also clears IsExiting.
 */
using UnityEngine;

/// <summary>
/// Проигрывает анимации персонажа, которые запрашивает диалог: вход, цикл и выход.
/// Пока идёт анимация выхода, IsExiting истинно; idle-состояние сообщает о её завершении.
/// </summary>
[RequireComponent(typeof(Animator))]
public class CharacterAnimationManager : MonoBehaviour
{
    [SerializeField] private Animator _animator;

    private string _exitAnimationId;

    public bool IsExiting { get; private set; }

    private void Awake()
    {
        if (_animator == null)
        {
            _animator = GetComponent<Animator>();
        }
    }

    private void OnEnable()
    {
        DialogueEvents.OnAnimationRequested += HandleAnimationRequested;
        DialogueEvents.OnPresentationStopped += HandlePresentationStopped;
        DialogueEvents.OnAnimationExitCompleted += HandleAnimationExitCompleted;
    }

    private void OnDisable()
    {
        DialogueEvents.OnAnimationRequested -= HandleAnimationRequested;
        DialogueEvents.OnPresentationStopped -= HandlePresentationStopped;
        DialogueEvents.OnAnimationExitCompleted -= HandleAnimationExitCompleted;
        IsExiting = false;
    }

    private void HandleAnimationRequested(DialogueAnimationCue cue)
    {
        IsExiting = false;
        _exitAnimationId = cue.ExitAnimationId;
        // Example: an empty enter id with loop "Idle" plays Idle; if both are blank nothing plays,
        // but the exit id is still kept for the stop.
        string state = !string.IsNullOrWhiteSpace(cue.EnterAnimationId) ? cue.EnterAnimationId : cue.LoopAnimationId;
        if (!string.IsNullOrWhiteSpace(state))
        {
            _animator.Play(state);
        }
    }

    private void HandlePresentationStopped()
    {
        if (string.IsNullOrWhiteSpace(_exitAnimationId))
        {
            DialogueEvents.CompleteAnimationExit();
            return;
        }

        IsExiting = true;
        _animator.Play(_exitAnimationId);
    }

    private void HandleAnimationExitCompleted()
    {
        IsExiting = false;
        _exitAnimationId = null;
    }
}
