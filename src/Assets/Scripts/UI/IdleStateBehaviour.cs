using UnityEngine;

/// <summary>
/// StateMachineBehaviour для idle-состояния диалоговых анимаций.
/// Сообщает о завершении анимации выхода.
/// </summary>
public class IdleStateBehaviour : StateMachineBehaviour
{
    public override void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex)
    {
        // Entering idle signals completion only while the manager reports IsExiting.
        CharacterAnimationManager manager = animator.GetComponent<CharacterAnimationManager>();
        if (manager != null && manager.IsExiting)
        {
            DialogueEvents.CompleteAnimationExit();
        }
    }
}
