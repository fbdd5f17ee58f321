using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Data
{
    public static class DataExtensions
    {
        /// <summary>
        /// Returns the first avatar whose Emotion matches, so duplicates after it are never chosen.
        /// CreatureAvatars must hold at least one entry, because Last() throws on an empty
        /// sequence.
        /// </summary>
        public static CreatureAvatar GetAvatarByEmotion(this CreatureDataSO creature, Emotion emotion)
        {
            foreach (var emo in creature.CreatureAvatars)
            {
                if (emo.Emotion == emotion)
                {
                    return emo;
                }
            }

            // When no emotion matches, the last avatar is used as the fallback.
            return creature.CreatureAvatars.Last();
        }
    }

    public enum TargetingTypes
    {
        ALL,
        HIGHEST,
        LOWEST,
        RANDOM
    }
    public enum CardStat
    {
        Health,
        Damage
    }
    public enum TurnSide
    {
        Player,
        Enemy
    }

    public enum DoubleStatTarget
    {
        Health,
        Damage,
        Armor
    }
    
    public enum RitualStat
    {
        Health,
        Damage
    }
    
    // --- Цель для бронирования ---
    public enum ShieldTarget
    {
        /// <summary>
        /// Unity serializes enum fields by their integer value, so inserting or reordering members
        /// here shifts what saved assets resolve to. These three target enums keep the same member
        /// order.
        /// </summary>
        Self,       // На владельца эффекта
        Owner,      // На владельца тега (дубликат Self, элегантнее в Dictionary)
        ColumnAlly, // На всех союзников в той же колонке
        RandomAlly, // На одного случайного союзника
        AllAllies,  // На всех союзников
        Target      // На таргет атаки
    }
    
    // --- Цель для исцеления ---
    public enum HealTarget
    {
        Self,       // На владельца эффекта
        Owner,      // На владельца тега (дубликат Self, элегантнее в Dictionary)
        ColumnAlly, // На всех союзников в той же колонке
        RandomAlly, // На одного случайного союзника
        AllAllies,  // На всех союзников
        Target      // На таргет атаки
    }
    
    // --- Цель для блокировки соулреворда ---
    public enum SoulRewardBlockTarget
    {
        Self,       // На владельца эффекта
        Owner,      // На владельца тега (дубликат Self, элегантнее в Dictionary)
        ColumnAlly, // На всех союзников в той же колонке
        RandomAlly, // На одного случайного союзника
        AllAllies,  // На всех союзников
        Target      // На таргет атаки
    }
    
    // --- Тип цели для заклинания ---
    public enum SpellTargetType
    {
        Any,         // Любая карта
        PlayerOnly,  // Только карты игрока (DrawSide.Player)
        EnemyOnly    // Только карты врага (DrawSide.Enemy)
    }

    public enum MoveAxis
    {
        Horizontal,
        Vertical,
        Both
    }
    
    public enum MovePreference
    {
        Random, // Случайное направление (текущее поведение)
        Left,   // Предпочитает левое направление
        Right,  // Предпочитает правое направление
        Up,     // Предпочитает направление вверх
        Down    // Предпочитает направление вниз
    }

    public enum EdgeVisualState
    {
        INACTIVE,
        ACTIVE,
        PATH,
        BLOCKED
    }

    public enum EventType
    {
        DECK_EDIT,
        CONTRACT,
        RISK_REWARD,
        SPECIAL
    }

    public enum LocationFlowState
    {
        LoadingLocation,
        LocationIntro,
        Map,
        NodeContent,
        NodeResult,
        LocationComplete,
        RunFailed
    }

    public enum ModulePrimaryType
    {
        Aggressive,
        Balanced,
        Defensive
    }

    /// <summary>
    /// InspectorName changes only the Inspector label. The serialized value is still the member's
    /// ordinal.
    /// </summary>
    public enum ModuleSelectionMode
    {
        [InspectorName("Обычная (пороги по ходу)")]
        LegacyTurnThresholds,
        [InspectorName("Прогрессивная (по номеру боя)")]
        Progressive,
        [InspectorName("Randomizer R3 (Module DB)")]
        RandomizerR3
    }

    public enum ModuleStartStatus
    {
        Start,
        NotStart
    }

    /// <summary>
    /// Value type: assigning it copies every field, and default leaves the strings null and both
    /// indices 0.
    /// </summary>
    public struct NodeContentRequest
    {
        public string NodeId;
        public NodeContentType ContentType;
        public int BattleIndex;
        public int SectionIndex;
        public EventType? EventType;
        public string EventId;
        public string ActiveKeyContractID;
    }

    public struct NodeContentResult
    {
        public NodeContentRequest Request;
        public NodeContentType ContentType;
        /// <summary>
        /// Nullable, so a result can carry no battle outcome at all.
        /// </summary>
        public BattleResult? BattleResult;
    }

    public enum NodeContentType
    {
        Battle,
        Event,
        Boss,
        BossPreparation
    }

    public enum NodeEventPresentation
    {
        Table,
        Intermission
    }

    public enum NodeState
    {
        LOCKED,
        AVAILABLE,
        CURRENT,
        COMPLETED,
        BLOCKED
    }

    public enum NodeType
    {
        START,
        BATTLE,
        BOSS,
        DECK_EDIT,
        CONTRACT,
        RISK_REWARD,
        SPECIAL
    }

    /// <summary>
    /// None is declared last, so default(RunContractEffect) and an unset field are SecondChance,
    /// not None.
    /// </summary>
    public enum RunContractEffect
    {
        SecondChance,
        SoulBag,
        GhostPocket,
        StuffedPockets,
        BurningSouls,
        None
    }

    public enum SectionTemplate
    {
        V1,
        V3,
        V4,
        V6
    }

    [System.Serializable]
    public struct SlotCellData
    {
        [Tooltip("Координаты слота на поле.")]
        public SlotCoordinates Coordinates;
        [Tooltip("Ссылка на компонент Slot.")]
        public Slot SlotInCell;
    }

    [System.Serializable]
    public struct SlotCoordinates
    {
        public int Column;
        public int Line;
    }

    public enum TagTrigger
    {
        OnDeath,
        OnTurnStart,
        OnTurnEnd,
        OnSpellCast,
        OnEntrance,
        OnAttack,
        OnKill,
        OnDamaged,
        AlwaysExecute
    }
}
