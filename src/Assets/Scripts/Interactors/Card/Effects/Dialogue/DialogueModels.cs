/*
 * Defines the enums and the mutable context object that describe a dialogue request: why it fires,
 * its tone, its priority, its one-shot scope, how it is presented and what the player is expected
 * to do. DialogueContext fixes only the trigger at construction. All other details are settable
 * afterwards, and every int field starts at -1 as an unset marker. Extra data travels in an
 * ordered key/value Payload list with case-sensitive ordinal keys, plus a tag list kept free of
 * duplicates. Float and double values are stored as invariant-culture strings, so the text reads
 * back the same whatever the machine's locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Data
{
    public enum DialoguePurpose
    {
        Flavor,
        Tutorial,
        Story,
        Reaction,
        Warning,
        Reward,
        Failure
    }

    public enum DialogueEmotion
    {
        Neutral,
        Calm,
        Mocking,
        Angry,
        Friendly,
        Threatening,
        Flirty,
        Sarcastic,
        MouthStatic,
        Thoughtful,
        Happy,
        Gloom,
        Flattered,
        Amazed,
        Mad
    }

    public enum DialoguePriority
    {
        Low,
        Normal,
        High,
        Critical
    }

    public enum DialogueOneShotScope
    {
        None,
        PerBattle,
        PerRun
    }

    public enum DialoguePresentationMode
    {
        Suppressed,
        ReactionWindow,
        Interactive
    }

    public enum DialogueDeliveryPolicy
    {
        Disposable,
        Preserve,
        MustPlay
    }

    public enum DialogueExpectedAction
    {
        None,
        ResolveMulligan,
        ChooseDrawSource,
        InspectHand,
        SelectCard,
        PlaceCard,
        EndActivePhase,
        ResolveConcession,
        ChoosePath,
        ChooseEvent
    }

    public enum DialogueTriggerType
    {
        BattleStart,
        PlayerDrawMain,
        PlayerDrawSoul,
        CardPlayed,
        CreatureDeath,
        SoulRewardGained,
        DemonSoulsLow,
        PlayerSoulsLow,
        ModuleAdvance,
        PlayerIdle,
        ConcedeOffered,
        ConcedeRejected,
        BattleWon,
        BattleLost,
        BattleConceded,
        LocationEnter,
        DemonRuleActivated,
        SectionEnter,
        BossIntro,
        BossPhaseChange,
        KeyGranted,
        TutorialHint,
        CardDamaged,
        EventChoice,
        RunStart,
        SmallTalk
    }

    public enum DialogueViewState
    {
        Default,
        Hand,
        Board
    }

    [Serializable]
    public struct DialoguePayloadEntry
    {
        public string Key;
        public string Value;
    }

    public class DialogueContext
    {
        public DialogueContext(DialogueTriggerType trigger)
        {
            Trigger = trigger;
        }

        public DialogueTriggerType Trigger { get; }
        /// <summary>
        /// -1 marks the value as unset, which keeps 0 free as a real value.
        /// </summary>
        public int BattleIndex { get; set; } = -1;
        public bool IsBossBattle { get; set; }
        public DialogueViewState CurrentDialogueView { get; set; } = DialogueViewState.Default;

        /// <summary>
        /// CurrentView is an alias. Reading or writing it goes straight to CurrentDialogueView, so
        /// the two can never differ.
        /// </summary>
        public DialogueViewState CurrentView
        {
            get => CurrentDialogueView;
            set => CurrentDialogueView = value;
        }
        public NodeEventPresentation? EventPresentation { get; set; }
        public string TutorialStepId { get; set; }
        public string EventType { get; set; }
        public string EventId { get; set; }
        public string RunAct { get; set; }
        public string LocationId { get; set; }
        public string NodeId { get; set; }
        public string SectionId { get; set; }
        public string ModuleId { get; set; }
        public string ModulePurpose { get; set; }
        public string BossPhaseKey { get; set; }
        public string RewardRarity { get; set; }
        public string FailureReason { get; set; }
        public int Count { get; set; } = -1;
        public int Value { get; set; } = -1;
        public int Threshold { get; set; } = -1;
        public int PreviousValue { get; set; } = -1;
        public int CurrentValue { get; set; } = -1;
        public int ModuleSequenceIndex { get; set; } = -1;
        /// <summary>
        /// The property is getter-only but the list is mutable. Callers can change its entries but
        /// never replace the list, and it starts empty.
        /// </summary>
        public List<DialoguePayloadEntry> Payload { get; } = new();
        public List<string> PayloadTags { get; } = new();

        /// <summary>
        /// Linear scan that returns the first entry whose key matches exactly, ordinal and
        /// case-sensitive. Blank or whitespace keys and missing keys all return null, so a stored
        /// null value looks the same as an absent key.
        /// </summary>
        public string GetPayloadValue(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
                return null;

            foreach (DialoguePayloadEntry entry in Payload)
            {
                if (string.Equals(entry.Key, key, StringComparison.Ordinal))
                    return entry.Value;
            }

            return null;
        }

        /// <summary>
        /// Upserts an entry. The first entry with this key is replaced in place, keeping its
        /// position; otherwise a new entry is appended. Whitespace-only keys are silently ignored.
        /// For example, setting "hp" to "5" and then to "7" leaves a single entry "hp" = "7".
        /// </summary>
        public void SetPayloadValue(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key))
                return;

            for (int i = 0; i < Payload.Count; i++)
            {
                if (!string.Equals(Payload[i].Key, key, StringComparison.Ordinal))
                    continue;

                // DialoguePayloadEntry is a struct, so Payload[i] yields a copy. Assigning a new
                // entry back to the index is what changes the stored element.
                Payload[i] = new DialoguePayloadEntry
                {
                    Key = key,
                    Value = value
                };
                return;
            }

            Payload.Add(new DialoguePayloadEntry
            {
                Key = key,
                Value = value
            });
        }

        public void AddPayloadTag(string tag)
        {
            // Contains uses default string equality, which is ordinal and case-sensitive, so
            // "Boss" and "boss" are kept as two separate tags.
            if (string.IsNullOrWhiteSpace(tag) || PayloadTags.Contains(tag))
                return;

            PayloadTags.Add(tag);
        }

        /// <summary>
        /// The invariant culture always writes "." as the decimal separator. For example, 1.5 is
        /// stored as "1.5" even on a locale that formats it as "1,5".
        /// </summary>
        public void SetPayloadFloat(string key, float value)
        {
            SetPayloadValue(key, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// A missing key gives null, and float.TryParse fails on null. In that case, or on
        /// non-numeric text, this returns false with value set to 0.
        /// </summary>
        public bool TryGetPayloadFloat(string key, out float value)
        {
            string raw = GetPayloadValue(key);
            return float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        public void SetPayloadDouble(string key, double value)
        {
            SetPayloadValue(key, value.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Uses the same format and failure rules as the float pair, at double precision.
        /// </summary>
        public bool TryGetPayloadDouble(string key, out double value)
        {
            string raw = GetPayloadValue(key);
            return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }
    }
}
