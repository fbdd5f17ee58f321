/*
 * Static event hub that connects dialogue logic to presentation listeners without direct
 * references between them. Each Raise, Request or Set method forwards its arguments to the
 * matching event and does nothing when no one is subscribed. StopPresentation and
 * RequestPresentationFocus are the only calls that report back: StopPresentation says whether any
 * handler was attached, and RequestPresentationFocus says whether any handler claimed the request.
 */
using System;

public static class DialogueEvents
{
    public static event Action<DialogueContext> OnTrigger;
    public static event Action<DialogueEmotion> OnEmotionRequested;
    public static event Action<string> OnVoiceRequested;
    public static event Action<DialogueAnimationCue> OnAnimationRequested;
    public static event Action<bool> OnMouthMovementRequested;
    public static event Action OnPresentationStopped;
    public static event Action OnAnimationExitCompleted;
    public static event Action<bool> OnPresentationAvailabilityChanged;
    public static event Action<DialoguePresentationMode, bool> OnPresentationModeChanged;
    public static event Action<bool> OnReactivePresentationAvailabilityChanged;
    public static event Action<DialogueLineData, DialogueContext> OnLineCompleted;
    public static event Action<DialogueFocusRequest> OnPresentationFocusRequested;
    public static event Action OnPresentationFocusReleased;
    public static event Action<DialogueContext> OnDialogueStarted;
    public static event Action<DialogueContext> OnDialogueEnded;

    public static void Raise(DialogueContext context) => OnTrigger?.Invoke(context);
    public static void RequestEmotion(DialogueEmotion emotion) => OnEmotionRequested?.Invoke(emotion);
    public static void RequestVoice(string voiceStyle) => OnVoiceRequested?.Invoke(voiceStyle);
    public static void RequestAnimation(DialogueAnimationCue cue) => OnAnimationRequested?.Invoke(cue);
    public static void RequestMouthMovement(bool active) => OnMouthMovementRequested?.Invoke(active);
    public static void SetPresentationAvailable(bool available) => OnPresentationAvailabilityChanged?.Invoke(available);
    public static void SetReactivePresentationAvailable(bool available) => OnReactivePresentationAvailabilityChanged?.Invoke(available);
    public static void RaiseLineCompleted(DialogueLineData line, DialogueContext context) => OnLineCompleted?.Invoke(line, context);
    public static void ReleasePresentationFocus() => OnPresentationFocusReleased?.Invoke();
    public static void RaiseDialogueStarted(DialogueContext context) => OnDialogueStarted?.Invoke(context);
    public static void RaiseDialogueEnded(DialogueContext context) => OnDialogueEnded?.Invoke(context);

    public static bool StopPresentation()
    {
        // Returning false lets the caller know that no presentation listener was attached; true
        // only means at least one handler ran.
        if (OnPresentationStopped == null) return false;
        OnPresentationStopped();
        return true;
    }

    public static void CompleteAnimationExit() => OnAnimationExitCompleted?.Invoke();

    public static void SetPresentationMode(
        DialoguePresentationMode mode,
        bool discardTransient = false) =>
        OnPresentationModeChanged?.Invoke(mode, discardTransient);

    /// <summary>
    /// Every subscriber gets the same request object, and any of them can set Handled; the result
    /// is false when there are no subscribers or none of them set it.
    /// </summary>
    public static bool RequestPresentationFocus(DialogueContext context)
    {
        var request = new DialogueFocusRequest(context);
        OnPresentationFocusRequested?.Invoke(request);
        return request.Handled;
    }
}

/// <summary>
/// Mutable carrier for the focus request, so handlers can report back through Handled while the
/// request travels through the event.
/// </summary>
public sealed class DialogueFocusRequest
{
    public DialogueContext Context { get; }
    public bool Handled { get; set; }
    public DialogueFocusRequest(DialogueContext context) { Context = context; }
}
