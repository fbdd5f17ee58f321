/*
 * Arming cancels any earlier run, then starts a realtime timer that raises two tutorial-hint
 * events, at levels 1 and 2, carrying the phase, view and expected action captured at arming.
 * Stopping cancels the pending timer, whether called directly or on disable.
 */
using System.Collections;
using UnityEngine;

/// <summary>按间隔触发两轮轻文本提示。</summary>
public class DialogueHintEmitter : MonoBehaviour
{
    [SerializeField, Min(1f)] private float _hintDelaySeconds = 8f;
    private Coroutine _timer;
    private DialogueActivePhase _phase;
    private DialogueViewState _view;
    private DialogueExpectedAction _expected;
    private int _nextHintLevel;

    public void Arm(DialogueActivePhase phase, DialogueViewState view, DialogueExpectedAction expected)
    {
        // Cancelling first keeps a re-arm from leaving two routines raising hints.
        StopTimer();
        _phase = phase;
        _view = view;
        _expected = expected;
        _nextHintLevel = 1;
        _timer = StartCoroutine(HintRoutine());
    }

    private IEnumerator HintRoutine()
    {
        while (_nextHintLevel <= 2)
        {
            // Realtime waits ignore timeScale, so hints still arrive while paused; with the
            // default 8 seconds they fire 8 and 16 seconds after arming.
            yield return new WaitForSecondsRealtime(_hintDelaySeconds);
            DialogueEvents.Raise(new DialogueContext
            {
                TriggerType = DialogueTriggerType.TutorialHint,
                ActivePhase = _phase,
                ViewState = _view,
                ExpectedAction = _expected,
                HintLevel = _nextHintLevel
            });
            _nextHintLevel++;
        }
        _timer = null;
    }

    public void StopHints()
    {
        StopTimer();
        _nextHintLevel = 0;
    }

    private void OnDisable() => StopHints();

    private void StopTimer()
    {
        if (_timer != null) StopCoroutine(_timer);
        _timer = null;
    }
}
