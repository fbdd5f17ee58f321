/*
 * Data types for choosing a dialogue line. DialogueContext describes the moment a dialogue trigger
 * fires. DialogueCondition tests one field of that context against a stored value.
 * DialogueLineData.Matches accepts a line only if its trigger list, optional demon filter and
 * every condition agree. Numeric fields are compared as floats. Enum fields are compared by their
 * name strings, and strings are compared case-insensitively with null treated as empty.
 * DialogueAnimationCue groups the animation ids for a line.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Animation identifiers are lookup keys for the presentation layer; direct references are deliberately unused.
/// </summary>
[Serializable]
public struct DialogueAnimationCue
{
    public string DemonId;
    public string DialogueLineId;
    public string EnterAnimationId;
    public string LoopAnimationId;
    public string ExitAnimationId;
    /// <summary>
    /// True when at least one of the three animation ids is non-blank; whitespace-only ids count as
    /// absent.
    /// </summary>
    public bool HasAnyAnimation =>
        !string.IsNullOrWhiteSpace(EnterAnimationId) ||
        !string.IsNullOrWhiteSpace(LoopAnimationId) ||
        !string.IsNullOrWhiteSpace(ExitAnimationId);
}

[Serializable]
public class DialogueContext
{
    public string DemonId;
    public DialogueTriggerType TriggerType;
    public bool IsBossBattle;
    public int IntensityLevel;
    public int DemonSouls;
    public int PlayerSouls;
    public int TurnNumber;
    public bool FirstMeetingThisRun;
    public string DemonRuleId;
    public DialogueActivePhase ActivePhase;
    public DialogueViewState ViewState;
    public int HintLevel;
    public DialogueExpectedAction ExpectedAction;
    public List<DialoguePayloadEntry> Payload = new List<DialoguePayloadEntry>();

    /// <summary>
    /// Payload is searched in order with a case-insensitive key match, so with duplicate keys the
    /// first entry wins; an absent key returns null.
    /// </summary>
    public string GetPayload(string key)
    {
        for (int i = 0; i < Payload.Count; i++)
            if (string.Equals(Payload[i].Key, key, StringComparison.OrdinalIgnoreCase))
                return Payload[i].Value;
        return null;
    }
    public DialogueContext Clone()
    {
        // MemberwiseClone copies fields one level deep; Payload gets a new list so adding or
        // removing entries on the copy leaves the original list unchanged.
        var copy = (DialogueContext)MemberwiseClone();
        copy.Payload = new List<DialoguePayloadEntry>(Payload);
        return copy;
    }
}

[Serializable]
public class DialogueCondition
{
    public DialogueConditionField Field;
    public DialogueComparison Comparison;
    public float NumberValue;
    public bool BoolValue;
    public string StringValue;
    public DialogueActivePhase ActivePhaseValue;
    public DialogueViewState ViewStateValue;
    public DialogueExpectedAction ExpectedActionValue;
    public string PayloadKey;

    public bool Evaluate(DialogueContext context)
    {
        // A null context or an unhandled Field value never matches.
        if (context == null) return false;
        switch (Field)
        {
            case DialogueConditionField.IsBossBattle: return Compare(context.IsBossBattle, BoolValue);
            // Integer context values are widened to float and compared with NumberValue.
            case DialogueConditionField.IntensityLevel: return Compare(context.IntensityLevel, NumberValue);
            case DialogueConditionField.DemonSouls: return Compare(context.DemonSouls, NumberValue);
            case DialogueConditionField.PlayerSouls: return Compare(context.PlayerSouls, NumberValue);
            case DialogueConditionField.TurnNumber: return Compare(context.TurnNumber, NumberValue);
            case DialogueConditionField.FirstMeetingThisRun: return Compare(context.FirstMeetingThisRun, BoolValue);
            case DialogueConditionField.DemonRuleId: return Compare(context.DemonRuleId, StringValue);
            case DialogueConditionField.ActivePhase:
                // Enums go through the string overload, which only tells NotEquals from equality,
                // so Less or Greater on these fields act as Equals.
                return Compare(context.ActivePhase.ToString(), ActivePhaseValue.ToString());
            case DialogueConditionField.ViewState:
                return Compare(context.ViewState.ToString(), ViewStateValue.ToString());
            case DialogueConditionField.HintLevel: return Compare(context.HintLevel, NumberValue);
            case DialogueConditionField.ExpectedAction:
                return Compare(context.ExpectedAction.ToString(), ExpectedActionValue.ToString());
            case DialogueConditionField.Payload:
                // An absent payload key yields null, which is compared as empty, so Equals with an
                // empty StringValue matches a missing key.
                return Compare(context.GetPayload(PayloadKey), StringValue);
            default: return false;
        }
    }

    private bool Compare(float left, float right)
    {
        switch (Comparison)
        {
            // Approximately allows a small float tolerance, so Equals and NotEquals do not depend
            // on exact float representation.
            case DialogueComparison.Equals: return Mathf.Approximately(left, right);
            case DialogueComparison.NotEquals: return !Mathf.Approximately(left, right);
            case DialogueComparison.Less: return left < right;
            case DialogueComparison.LessOrEqual: return left <= right;
            case DialogueComparison.Greater: return left > right;
            case DialogueComparison.GreaterOrEqual: return left >= right;
            default: return false;
        }
    }
    private bool Compare(bool left, bool right)
    {
        // Only NotEquals inverts the result; every other comparison, including Less and Greater,
        // is treated as equality for booleans.
        return Comparison == DialogueComparison.NotEquals ? left != right : left == right;
    }
    private bool Compare(string left, string right)
    {
        // Null on either side becomes empty, so null and "" compare equal.
        bool equals = string.Equals(
            left ?? string.Empty,
            right ?? string.Empty,
            StringComparison.OrdinalIgnoreCase);
        return Comparison == DialogueComparison.NotEquals ? !equals : equals;
    }
}

[Serializable]
public class DialogueLineData
{
    public string Id;
    public string DebugName;
    public string GroupId;
    public string DemonId;
    public List<DialogueTriggerType> Triggers = new List<DialogueTriggerType>();
    public List<DialogueCondition> Conditions = new List<DialogueCondition>();
    public string TextKey;
    [TextArea(2, 6)] public string PrototypeText;
    public DialogueEmotion Emotion;
    public string VoiceStyle;
    [Header("Animation IDs")]
    [Tooltip("One-shot animation played when the line appears.")]
    public string EnterAnimationId;
    [Tooltip("Looping animation used while the line is being presented.")]
    public string LoopAnimationId;
    [Tooltip("One-shot animation played when the line closes or is interrupted.")]
    public string ExitAnimationId;
    public DialoguePriority Priority;
    public DialogueDeliveryPolicy DeliveryPolicy;
    [Min(0f)] public float Weight = 1f;
    [Min(0f)] public float CooldownSeconds;
    public DialogueOneShotScope OneShotScope;
    public bool Interruptible = true;
    public List<string> SemanticTags = new List<string>();
    public DialoguePurpose Purpose;

    /// <summary>
    /// The trigger type must be listed, so an empty Triggers list never matches; a blank DemonId
    /// matches any demon; null conditions are skipped and all other conditions must pass.
    /// </summary>
    public bool Matches(DialogueContext context)
    {
        if (context == null || !Triggers.Contains(context.TriggerType)) return false;
        if (!string.IsNullOrEmpty(DemonId) && !string.Equals(DemonId, context.DemonId, StringComparison.OrdinalIgnoreCase)) return false;
        foreach (var condition in Conditions)
            if (condition != null && !condition.Evaluate(context)) return false;
        return true;
    }
}
