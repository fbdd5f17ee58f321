/*
 * Runs the enemy bot's turns in a battle by playing "modules", each a list of turn groups, one
 * group per call of PerformBotTurnCoroutine. Each call first retries queued pending turns. When
 * the current module is used up, it derives an intensity and selects a new TurnsModule from the
 * pool for that intensity, then plays the next group. Card turns take a main slot, or a reserve
 * slot if the main one is occupied, and fly in with a DOTween animation. Spell turns hit either
 * the card an earlier turn of the same module placed (found by ActionId) or the first allowed card
 * among listed coordinates. PrepareForBattle sets the battle number, boss flag and seed before a
 * battle, and ResetForNewBattle clears per-battle state.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using DG.Tweening;

/// <summary>
/// Ìåíåäćĺđ AI áîňŕ.
/// Čńďîëüçóĺň îáîáůĺííóţ ńčńňĺěó MODULE.
/// </summary>
public class BotManager : MonoBehaviour, IBattleBrain
{
    #region Modules

    [Header("Modules")]

    [SerializeField]
    private List<TurnsModule> _modulesIntensity1;

    [SerializeField]
    private List<TurnsModule> _modulesIntensity2;

    [SerializeField]
    private List<TurnsModule> _modulesIntensity3;
    #endregion

    #region Constants

    [Header("Module Selection")]
    [Tooltip("Legacy: старые пороги по ходу. Progressive: простая схема по боям. Randomizer R3: seeded-выбор по правилам Module DB R3.")]
    [SerializeField] private ModuleSelectionMode _moduleSelectionMode = ModuleSelectionMode.Progressive;

    [Header("Legacy Turn Thresholds")]
    [SerializeField, Min(0)]
    private int _thresholdIntensity2 = 3;

    [SerializeField, Min(0)]
    private int _thresholdIntensity3 = 6;

    [System.Serializable]
    private struct BattleIntensitySchedule
    {
        /// <summary>
        /// First battle this row covers. TryGetSchedule picks the row with the highest BattleNumber
        /// not above the current battle, so the battle-4 row also serves battles 5, 6 and later.
        /// </summary>
        [Min(1)] public int BattleNumber;
        [Range(1, 3)] public int FirstModule;
        [Range(1, 3)] public int SecondModule;
        [Range(1, 3)] public int ThirdModule;
        [Range(1, 3)] public int FourthAndFollowingModules;

        /// <summary>
        /// Maps the number of modules already chosen this battle to an intensity. Negative indexes
        /// clamp to 0, and index 3 and above all use FourthAndFollowingModules. For example, the
        /// progressive battle-2 row yields 1, 2, 2, 2, 2….
        /// </summary>
        public int Resolve(int moduleIndex)
        {
            switch (Mathf.Max(0, moduleIndex))
            {
                case 0: return FirstModule;
                case 1: return SecondModule;
                case 2: return ThirdModule;
                default: return FourthAndFollowingModules;
            }
        }
    }

    [Header("Progressive Schedule")]
    [SerializeField]
    private BattleIntensitySchedule[] _progressiveSchedule = new BattleIntensitySchedule[]
    {
        new BattleIntensitySchedule { BattleNumber = 1, FirstModule = 1, SecondModule = 1, ThirdModule = 2, FourthAndFollowingModules = 2 },
        new BattleIntensitySchedule { BattleNumber = 2, FirstModule = 1, SecondModule = 2, ThirdModule = 2, FourthAndFollowingModules = 2 },
        new BattleIntensitySchedule { BattleNumber = 3, FirstModule = 1, SecondModule = 2, ThirdModule = 3, FourthAndFollowingModules = 3 },
        new BattleIntensitySchedule { BattleNumber = 4, FirstModule = 2, SecondModule = 2, ThirdModule = 3, FourthAndFollowingModules = 3 }
    };

    [Header("Randomizer R3 - Intensity Schedule")]
    [SerializeField]
    private BattleIntensitySchedule[] _randomizerSchedule = new BattleIntensitySchedule[]
    {
        new BattleIntensitySchedule { BattleNumber = 1, FirstModule = 1, SecondModule = 1, ThirdModule = 2, FourthAndFollowingModules = 2 },
        new BattleIntensitySchedule { BattleNumber = 2, FirstModule = 1, SecondModule = 2, ThirdModule = 2, FourthAndFollowingModules = 3 },
        new BattleIntensitySchedule { BattleNumber = 3, FirstModule = 1, SecondModule = 2, ThirdModule = 3, FourthAndFollowingModules = 3 },
        new BattleIntensitySchedule { BattleNumber = 4, FirstModule = 2, SecondModule = 2, ThirdModule = 3, FourthAndFollowingModules = 3 }
    };

    [Header("Boss - Intensity Schedule")]
    [SerializeField]
    private BattleIntensitySchedule _bossIntensitySchedule = new BattleIntensitySchedule
    {
        BattleNumber = 1,
        FirstModule = 2,
        SecondModule = 3,
        ThirdModule = 3,
        FourthAndFollowingModules = 3
    };

    [System.Serializable]
    private struct ModuleTypeWeights
    {
        [Min(0f)] public float Aggressive;
        [Min(0f)] public float Balanced;
        [Min(0f)] public float Defensive;

        /// <summary>
        /// Any type other than Aggressive or Balanced reads the Defensive value.
        /// </summary>
        public float Get(ModulePrimaryType type)
        {
            switch (type)
            {
                case ModulePrimaryType.Aggressive: return Aggressive;
                case ModulePrimaryType.Balanced: return Balanced;
                default: return Defensive;
            }
        }

        /// <summary>
        /// Only the three named types are written. Any other value leaves the struct unchanged.
        /// </summary>
        public void Set(ModulePrimaryType type, float value)
        {
            switch (type)
            {
                case ModulePrimaryType.Aggressive: Aggressive = value; break;
                case ModulePrimaryType.Balanced: Balanced = value; break;
                case ModulePrimaryType.Defensive: Defensive = value; break;
            }
        }

        public float Total
        {
            // Used as the range the type roll is scaled to, and as the check that at least one
            // type can still be rolled.
            get { return Aggressive + Balanced + Defensive; }
        }

        public override string ToString()
        {
            return $"aggressive={Aggressive:0.###}, balanced={Balanced:0.###}, defensive={Defensive:0.###}";
        }
    }

    [System.Serializable]
    private struct BattleTypeWeightProfile
    {
        [Min(1)] public int BattleNumber;
        public ModuleTypeWeights FirstModule;
        public ModuleTypeWeights FollowingModules;
    }

    [Header("Randomizer R3 - Battle Type Weights")]
    [SerializeField]
    private BattleTypeWeightProfile[] _randomizerTypeWeights = new BattleTypeWeightProfile[]
    {
        new BattleTypeWeightProfile
        {
            BattleNumber = 1,
            FirstModule = new ModuleTypeWeights { Aggressive = 15, Balanced = 55, Defensive = 30 },
            FollowingModules = new ModuleTypeWeights { Aggressive = 35, Balanced = 45, Defensive = 20 }
        },
        new BattleTypeWeightProfile
        {
            BattleNumber = 2,
            FirstModule = new ModuleTypeWeights { Aggressive = 35, Balanced = 50, Defensive = 15 },
            FollowingModules = new ModuleTypeWeights { Aggressive = 45, Balanced = 40, Defensive = 15 }
        },
        new BattleTypeWeightProfile
        {
            BattleNumber = 3,
            FirstModule = new ModuleTypeWeights { Aggressive = 55, Balanced = 40, Defensive = 5 },
            FollowingModules = new ModuleTypeWeights { Aggressive = 55, Balanced = 35, Defensive = 10 }
        },
        new BattleTypeWeightProfile
        {
            BattleNumber = 4,
            FirstModule = new ModuleTypeWeights { Aggressive = 75, Balanced = 20, Defensive = 5 },
            FollowingModules = new ModuleTypeWeights { Aggressive = 65, Balanced = 30, Defensive = 5 }
        }
    };

    [Header("Randomizer R3 - Transition Modifiers")]
    [Tooltip("Множители после aggressive-модуля.")]
    [SerializeField]
    private ModuleTypeWeights _afterAggressive = new ModuleTypeWeights { Aggressive = 0.6f, Balanced = 1.2f, Defensive = 1.0f };

    [Tooltip("Множители после balanced-модуля.")]
    [SerializeField]
    private ModuleTypeWeights _afterBalanced = new ModuleTypeWeights { Aggressive = 1.2f, Balanced = 0.9f, Defensive = 0.9f };

    [Tooltip("Множители после defensive-модуля. Defensive = 0 дополнительно закрепляет hard filter.")]
    [SerializeField]
    private ModuleTypeWeights _afterDefensive = new ModuleTypeWeights { Aggressive = 1.4f, Balanced = 1.0f, Defensive = 0.0f };

    #endregion

    #region Configuration

    [Header("Placement Animation")]

    [Tooltip("Длительность анимации размещения карты бота.")]
    [SerializeField]
    private float _cardPlacementDuration = 0.3f;

    [Tooltip("Задержка между размещением карт бота.")]
    [SerializeField]
    private float _delayBetweenPlacements = 0.15f;

    #endregion

    #region References

    [Header("References")]

    [SerializeField]
    private SlotsMap _slotsMap;

    [SerializeField]
    private TurnManager _turnManager;

    [SerializeField]
    private GameObject _cardPrefab;

    [SerializeField]
    private AutoBattleManager _autoBattleManager;

    /// <summary>
    /// Assigned as OwnerDamagable on every card the bot spawns, animated or not.
    /// </summary>
    [SerializeField]
    private UnitDamagable _botDamagable;

    #endregion

    #region State

    /// <summary>
    /// Module whose groups are being played. Null makes the next bot turn select a new module.
    /// </summary>
    private TurnsModule _currentModule;
    private TurnsModule _previousModule;
    private bool _brainActive = true;
    /// <summary>
    /// Index of the next group in ModuleTurns. Reaching the array length triggers a new selection.
    /// </summary>
    private int _currentGroupIndex = 0;
    private ICardFactory _cardFactory;
    private ISlotService _slotService;
    private bool _isBossBattle;
    private int _battleNumber = 1;
    private int _battleSeed;
    /// <summary>
    /// Counts successful selections this battle. It serves as the schedule index, picks Start or
    /// NotStart, and chooses first or following base weights.
    /// </summary>
    private int _selectedModulesThisBattle;
    /// <summary>
    /// Set on the first successful selection. Until then no transition multipliers or
    /// defensive-after-defensive filter apply.
    /// </summary>
    private bool _hasPreviousPrimaryType;
    private ModulePrimaryType _previousPrimaryType;
    /// <summary>
    /// Created in PrepareForBattle. ResetForNewBattle nulls it, and EnsureSeededRandom rebuilds it
    /// from _battleSeed when needed.
    /// </summary>
    private SeededRandom _seededRandom;

    /// <summary>
    /// Each entry is retried at the start of a bot turn and removed once it succeeds or fails its
    /// second retry.
    /// </summary>
    private readonly List<PendingTurn> _pendingTurns = new List<PendingTurn>();
    /// <summary>
    /// Maps ActionId to the card and slot that turn produced. It is cleared on every module
    /// selection, so spell targets resolve only within one module.
    /// </summary>
    private readonly Dictionary<string, ModuleActionResult> _moduleActionResults = new Dictionary<string, ModuleActionResult>();

    #endregion

    #region Unity Lifecycle

    /// <summary>
    /// Serialized references that are left empty fall back to a scene search, while the slot
    /// service comes from ServiceLocator. The card factory is built here with the serialized
    /// prefab.
    /// </summary>
    private void Awake()
    {
        if (_slotsMap == null)
        {
            _slotsMap = Object.FindAnyObjectByType<SlotsMap>();
        }

        if (_slotsMap == null)
        {
            Debug.LogError("BotManager: SlotsMap не найден!");
        }

        if (_autoBattleManager == null)
        {
            _autoBattleManager = Object.FindAnyObjectByType<AutoBattleManager>();
        }

        _slotService = ServiceLocator.Get<ISlotService>();
        if (_slotService == null)
        {
            Debug.LogError("BotManager: ISlotService не зарегистрирован!");
        }

        _cardFactory = new CardFactory(_cardPrefab);
    }

    #endregion

    #region IBattleBrain

    public bool IsBrainActive => _brainActive;

    /// <summary>
    /// Turning the brain off clears all per-battle state, while turning it back on restores
    /// nothing. Setting the same value again does nothing.
    /// </summary>
    public void SetBrainActive(bool active)
    {
        if (_brainActive != active)
        {
            if (!active)
            {
                ResetBrain();
            }
            _brainActive = active;
        }
    }

    public void ResetBrain()
    {
        ResetForNewBattle();
    }

    /// <summary>
    /// battleIndex is zero-based: index 0 becomes battle 1 and index 3 becomes battle 4. Boss
    /// battles always count as battle 1. The reset runs first because it nulls the generator that
    /// is then created from the composed seed.
    /// </summary>
    public void PrepareForBattle(int battleIndex, bool isBossBattle, int battleSeed)
    {
        _isBossBattle = isBossBattle;
        _battleNumber = isBossBattle ? 1 : Mathf.Max(1, battleIndex + 1);
        ResetForNewBattle();

        _battleSeed = ComposeBattleSeed(battleSeed, _battleNumber);
        _seededRandom = new SeededRandom(_battleSeed);
    }

    #endregion

    #region Turn Execution

    /// <summary>
    /// Plays exactly one group per call, in this order: retry pending turns, select a module if
    /// needed, play the group's turns, advance the index. An inactive brain or missing slot service
    /// ends the call at once.
    /// </summary>
    public IEnumerator PerformBotTurnCoroutine()
    {
        if (!_brainActive)
        {
            yield break;
        }

        if (_slotService == null)
        {
            Debug.LogError("BotManager: SlotService is null!");
            yield break;
        }

        // Retry старых ходов
        if (_pendingTurns.Count > 0)
        {
            // Walks backwards so RemoveAt does not shift entries not yet visited.
            for (int i = _pendingTurns.Count - 1; i >= 0; i--)
            {
                var pending = _pendingTurns[i];
                // Retries use the non-animated path, so cards placed here appear without the
                // flight tween.
                if (TryExecuteTurn(pending.turn))
                {
                    _pendingTurns.RemoveAt(i);
                }
                else
                {
                    // PendingTurn is a class, so this increment changes the stored entry. An entry
                    // is dropped on the retry that brings it to two failures.
                    pending.attempts++;
                    if (pending.attempts >= 2)
                    {
                        _pendingTurns.RemoveAt(i);
                    }
                }
            }
        }

        // Îďđĺäĺëčňü îáůóţ číňĺíńčâíîńňü ďî ęîëč÷ĺńňâó ő॥â
        if (_currentModule == null || _currentModule.ModuleTurns == null || _currentGroupIndex >= _currentModule.ModuleTurns.Length)
        {
            // Intensity is computed before SelectNewModule increments the module count, so the
            // first module of a battle resolves schedule index 0.
            int newIntensity = DetermineIntensity();
            SelectNewModule(newIntensity);
            _currentGroupIndex = 0;
        }

        // Ďđîâĺđęŕ, ÷ňî ěîäóëü âńĺ ĺů‗ â ďîđ˙äęĺ
        if (_currentModule == null || _currentModule.ModuleTurns == null || _currentModule.ModuleTurns.Length == 0)
        {
            // Reached when selection found nothing, or when the chosen module has no groups.
            // Because the group index is then not below the length, the next call selects again.
            Debug.LogWarning("BotManager: Нет доступных модулей.");
            yield break;
        }

        // Ďîëó÷ĺíčĺ ăđóďďű őîäîâ
        var group = _currentModule.ModuleTurns[_currentGroupIndex];

        // Čńďîëíĺíčĺ őîäîâ ń ŕíčěŕöčĺé
        if (group.Turns != null)
        {
            // Turns run one after another. A turn that cannot be placed is skipped, not queued for
            // retry.
            foreach (var turn in group.Turns)
            {
                yield return TryExecuteTurnAnimated(turn);
                yield return new WaitForSeconds(_delayBetweenPlacements);
            }
        }

        // Advances even if no turn in the group placed anything.
        _currentGroupIndex++;
    }

    /// <summary>
    /// Stops coroutines running on this component and clears module, pending and action state.
    /// Battle number, boss flag and battle seed are kept.
    /// </summary>
    public void ResetForNewBattle()
    {
        StopAllCoroutines();
        _pendingTurns.Clear();
        _moduleActionResults.Clear();
        _currentModule = null;
        _previousModule = null;
        _currentGroupIndex = 0;
        _selectedModulesThisBattle = 0;
        _hasPreviousPrimaryType = false;
        _seededRandom = null;
    }

    /// <summary>
    /// Uses the same slot choice as TryExecuteTurn but flies the card in before placing it. Spells
    /// go straight to TryExecuteSpell without animation, and a missing card ends the turn.
    /// </summary>
    private IEnumerator TryExecuteTurnAnimated(TurnsModule.Turn turn)
    {
        if (turn.CardToPut == null) 
        {
            yield break;
        }

        // Ńďĺëëű ďîęŕ ŕíčěčđóĺě ńňŕíäŕđňíî ÷ĺđĺç CardDataSO
        if (turn.CardToPut.cardType == CardType.Spell)
        {
            TryExecuteSpell(turn);
            yield break;
        }
        
        // If the main coordinates match no slot, the turn ends without trying the reserve slot.
        Slot mainSlot = _slotService.FindSlotByCoordinates(turn.MainCordsToPut.Column, turn.MainCordsToPut.Line);
        if (mainSlot == null)
        {
            yield break;
        }

        Slot targetSlot;
        
        if (!mainSlot.IsOccupied)
        {
            targetSlot = mainSlot;
        }
        else
        {
            // The reserve slot is consulted only when the main slot exists but is occupied.
            Slot reserveSlot = _slotService.FindSlotByCoordinates(turn.ReserveCordsToPut.Column, turn.ReserveCordsToPut.Line);
            if (reserveSlot != null && !reserveSlot.IsOccupied)
            {
                targetSlot = reserveSlot;
            }
            else
            {
                yield break; // Ĺńëč îńíîâíîé ńëîň çŕíÿň, đĺçĺđâíűé ňîćĺ — ďđîďóńęŕĺě ăđóďďó
            }
        }

        // Ńîçäŕęě ęŕđňó
        Card card = _cardFactory.CreateCard(turn.CardToPut, targetSlot.transform);

        // A factory failure ends the turn with nothing recorded.
        if (card == null)
        {
            yield break;
        }

        card.TypeOfCard = BattleManager.Type.Enemy;
        card.OwnerDamagable = _botDamagable;

        // Ŕíčěŕöč˙ ďîëĺňŕ
        var up = targetSlot.transform.position + Vector3.up * 2;
        // The card starts 2 units above the slot at half scale. The tweens bring it to the slot's
        // position, rotation and full scale.
        card.transform.position = up;
        card.transform.localScale = Vector3.one * .5f;
        
        var tweenPos = card.transform.DOMove(targetSlot.transform.position, _cardPlacementDuration).SetEase(Ease.OutQuad);
        var tweenRot = card.transform.DORotate(targetSlot.transform.rotation.eulerAngles, _cardPlacementDuration).SetEase(Ease.OutQuad);
        var tweenScale = card.transform.DOScale(Vector3.one, _cardPlacementDuration).SetEase(Ease.OutBack);
        
        // Join runs all three tweens in parallel. The coroutine waits for completion so the card
        // is attached to the slot only after it lands.
        yield return DOTween.Sequence().Join(tweenPos).Join(tweenScale).Join(tweenRot).WaitForCompletion();

        // Called without the second argument, unlike SpawnBotCard, which passes true.
        card.ForcePlaceOnSlot(targetSlot);

        // Recording the result lets a later spell turn in the same module target this card by
        // ActionId. A repeated ActionId overwrites the earlier entry.
        if (!string.IsNullOrWhiteSpace(turn.ActionId))
        {
            _moduleActionResults[turn.ActionId] = new ModuleActionResult(card, targetSlot);
        }
        
        Debug.Log($"Бот разместил карту {card.name} на слоте {targetSlot.name}");
    }

    /// <summary>
    /// Returns true only when a card or spell was placed, or a spell was deliberately skipped. The
    /// pending-turn retry relies on this value.
    /// </summary>
    private bool TryExecuteTurn(TurnsModule.Turn turn)
    {
        if (turn.CardToPut == null)
        {
            return false;
        }

        // Ńďĺëëű ďîęŕ ŕíčěčđóĺě ńňŕíäŕđňíî ÷ĺđĺç CardDataSO
        if (turn.CardToPut.cardType == CardType.Spell)
        {
            return TryExecuteSpell(turn);
        }

        Slot mainSlot = _slotService.FindSlotByCoordinates(turn.MainCordsToPut.Column, turn.MainCordsToPut.Line);
        if (mainSlot == null)
        {
            return false;
        }

        // Stays null when the main slot is occupied and the reserve slot is missing or also
        // occupied.
        Slot targetSlot = null;
        
        if (!mainSlot.IsOccupied)
        {
            targetSlot = mainSlot;
        }
        else
        {
            Slot reserveSlot = _slotService.FindSlotByCoordinates(turn.ReserveCordsToPut.Column, turn.ReserveCordsToPut.Line);
            if (reserveSlot != null && !reserveSlot.IsOccupied)
            {
                targetSlot = reserveSlot;
            }
        }

        if (targetSlot == null)
        {
            return false;
        }

        // Spawns with no animation, straight onto the slot.
        Card card = SpawnBotCard(turn.CardToPut, targetSlot);
        if (card == null) return false;

        if (!string.IsNullOrWhiteSpace(turn.ActionId))
        {
            _moduleActionResults[turn.ActionId] = new ModuleActionResult(card, targetSlot);
        }

        return true;
    }
    
    /// <summary>
    /// Has two targeting modes. With TargetActionId, the spell lands on the slot of that earlier
    /// action, but only if its card is still there and alive. Without it, SpellTargets are scanned
    /// in order and the spell is cast on the first eligible card.
    /// </summary>
    private bool TryExecuteSpell(TurnsModule.Turn turn)
    {
        if (!string.IsNullOrWhiteSpace(turn.TargetActionId))
        {
            // Requires a recorded action whose slot still holds that same card with health above
            // zero. The check on the slot's current card catches a card that was destroyed and
            // replaced.
            if (!_moduleActionResults.TryGetValue(turn.TargetActionId, out ModuleActionResult result) ||
                result.Card == null ||
                result.Slot == null ||
                result.Slot.CurrentCard != result.Card ||
                result.Card.Damagable.CurrentHealth <= 0)
            {
                // Returning true marks the turn as done, so a retry never recasts it.
                return true; // Architecture without fallback: killed monster means no useless spell.
            }

            return SpawnBotCard(turn.CardToPut, result.Slot) != null;
        }

        // No explicit target and no coordinates means nothing can be hit.
        if (turn.SpellTargets == null || turn.SpellTargets.Length == 0)
        {
            return false;
        }

        foreach(var cordinate in turn.SpellTargets)
        {
            Slot targetSlot = _slotService.FindSlotByCoordinates(cordinate.Column, cordinate.Line);
            // Missing or empty slots, absent cards and dead cards are skipped rather than ending
            // the scan.
            if (targetSlot == null) continue;
            if (!targetSlot.IsOccupied) continue;
            
            Card targetCard = targetSlot.CurrentCard;
            if (targetCard == null) continue;
            if (targetCard.Damagable.CurrentHealth <= 0) continue;  // ďđîďóńęŕĺě ěĺđňâűő

            // Cards of type None accept Any and EnemyOnly spells but not PlayerOnly ones.
            if (targetCard.TypeOfCard == BattleManager.Type.None)
            {
                if (turn.CardToPut.spellTargetType == SpellTargetType.Any ||
                    turn.CardToPut.spellTargetType == SpellTargetType.EnemyOnly)
                {
                    if (SpawnBotCard(turn.CardToPut, targetSlot) != null) return true;
                }
                continue;
            }

            // Any matches every side, while PlayerOnly and EnemyOnly each match only cards of that
            // side.
            bool allows = turn.CardToPut.spellTargetType == SpellTargetType.Any
                || (turn.CardToPut.spellTargetType == SpellTargetType.PlayerOnly && targetCard.TypeOfCard == BattleManager.Type.Player)
                || (turn.CardToPut.spellTargetType == SpellTargetType.EnemyOnly && targetCard.TypeOfCard == BattleManager.Type.Enemy);

            if (allows)
            {
                // If spawning fails, the scan moves on to the next coordinate.
                if (SpawnBotCard(turn.CardToPut, targetSlot) != null) return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Shared by retries and spells. The card is marked as the enemy's, given the bot as owner, and
    /// placed immediately with true as the second argument.
    /// </summary>
    private Card SpawnBotCard(CardDataSO cardData, Slot slot)
    {
        if (cardData == null) return null;

        Card card = _cardFactory.CreateCard(cardData, slot.transform);
        if (card == null) return null;

        card.TypeOfCard = BattleManager.Type.Enemy;
        card.OwnerDamagable = _botDamagable;

        card.ForcePlaceOnSlot(slot, true);
        return card;
    }

    #endregion

    #region Module Selection

    /// <summary>
    /// Boss battles use the boss schedule. Progressive falls through to turn thresholds when no
    /// schedule row exists, and RandomizerR3 instead logs an error and returns 1. Any other mode
    /// uses the thresholds directly.
    /// </summary>
    private int DetermineIntensity()
    {
        if (_isBossBattle)
        {
            return Mathf.Clamp(_bossIntensitySchedule.Resolve(_selectedModulesThisBattle), 1, 3);
        }

        switch (_moduleSelectionMode)
        {
            case ModuleSelectionMode.Progressive:
                if (TryGetSchedule(_progressiveSchedule, _battleNumber, out BattleIntensitySchedule progressive))
                {
                    // The clamp keeps values in 1..3 even if a serialized row holds something out
                    // of range.
                    return Mathf.Clamp(progressive.Resolve(_selectedModulesThisBattle), 1, 3);
                }
                break;

            case ModuleSelectionMode.RandomizerR3:
                if (TryGetSchedule(_randomizerSchedule, _battleNumber, out BattleIntensitySchedule randomizer))
                {
                    return Mathf.Clamp(randomizer.Resolve(_selectedModulesThisBattle), 1, 3);
                }

                Debug.LogError(
                    $"ModuleSelectionConfigurationError: отсутствует R3 schedule для боя {_battleNumber}.", this);
                return 1;
        }

        // Without a TurnManager the turn count counts as 0, which yields intensity 1.
        int turnCount = _turnManager != null ? _turnManager.TurnCount : 0;
        if (turnCount < _thresholdIntensity2)
        {
            return 1;
        }

        return turnCount < _thresholdIntensity3 ? 2 : 3;
    }

    /// <summary>
    /// Clears action results first, so spell references never reach into an earlier module. The
    /// seeded randomizer is used only outside boss battles. On failure only _currentModule is
    /// nulled, leaving the count and previous-module data unchanged for the next attempt.
    /// </summary>
    private void SelectNewModule(int intensity)
    {
        _moduleActionResults.Clear();

        TurnsModule selected = _moduleSelectionMode == ModuleSelectionMode.RandomizerR3 && !_isBossBattle
            ? SelectRandomizerModule(intensity)
            : SelectUniformModule(intensity);

        if (selected == null)
        {
            _currentModule = null;
            return;
        }

        _currentModule = selected;
        _currentGroupIndex = 0;
        // Counted only on success. The next schedule lookup and the Start/NotStart rule both
        // depend on this value.
        _selectedModulesThisBattle++;
        _previousModule = selected;
        _previousPrimaryType = selected.PrimaryType;
        _hasPreviousPrimaryType = true;
        // Fires only for a successful selection, passing the module and the intensity it was
        // chosen for.
        GameEvents.InvokeModuleAdvanced(_currentModule, intensity);

        Debug.Log(
            $"Бой {_battleNumber}: выбран модуль #{_selectedModulesThisBattle} " +
            $"интенсивности {intensity}: {_currentModule.ModuleId} " +
            $"({_currentModule.PrimaryType}, {_currentModule.StartStatus})",
            this);
    }

    /// <summary>
    /// Draws from UnityEngine.Random, whose integer Range excludes the upper bound, so this path
    /// does not depend on the battle seed.
    /// </summary>
    private TurnsModule SelectUniformModule(int intensity)
    {
        // Ďîëó÷ŕĺě ďóë ěîäóëĺé ďî číňĺíńčâíîńňč
        List<TurnsModule> pool = GetPool(intensity);

        // Âűáčđŕĺě ńëó÷ŕéíűé ěîäóëü
        if (pool == null || pool.Count == 0)
        {
            Debug.LogError($"Нет модулей интенсивности {intensity}!", this);
            return null;
        }

        return pool[Random.Range(0, pool.Count)];
    }

    /// <summary>
    /// Applies hard filters to build candidates, then builds type weights from the battle profile
    /// times the transition multipliers, zeroes types with no candidates, and rolls a type and then
    /// a module with the seeded generator. Each failure stage logs its inputs and returns null.
    /// </summary>
    private TurnsModule SelectRandomizerModule(int intensity)
    {
        List<TurnsModule> pool = GetPool(intensity);
        // Only a battle's first module must have Start status, and every later one must have
        // NotStart.
        ModuleStartStatus requiredStartStatus =
            _selectedModulesThisBattle == 0 ? ModuleStartStatus.Start : ModuleStartStatus.NotStart;

        // Hard filters are intentionally separate from weighted randomness.
        List<TurnsModule> candidates = new List<TurnsModule>();
        HashSet<string> availableIds = new HashSet<string>();
        if (pool != null)
        {
            foreach (TurnsModule module in pool)
            {
                // A module must declare the requested intensity itself, since sitting in that pool
                // is not enough. It also needs the required start status and a non-blank ModuleId.
                if (module == null ||
                    module.TurnIntensity != intensity ||
                    module.StartStatus != requiredStartStatus ||
                    string.IsNullOrWhiteSpace(module.ModuleId))
                {
                    continue;
                }

                // Blocks repeating the module chosen just before, compared by ModuleId.
                if (_previousModule != null && module.ModuleId == _previousModule.ModuleId)
                {
                    continue;
                }

                // Blocks two defensive modules in a row, whatever the transition weights say.
                if (_hasPreviousPrimaryType &&
                    _previousPrimaryType == ModulePrimaryType.Defensive &&
                    module.PrimaryType == ModulePrimaryType.Defensive)
                {
                    continue;
                }

                // If several modules share an ID, only the first in pool order becomes a
                // candidate.
                if (availableIds.Add(module.ModuleId))
                {
                    candidates.Add(module);
                }
            }
        }

        if (candidates.Count == 0)
        {
            Debug.LogError(
                $"ModuleSelectionConfigurationError: Battle={_battleNumber}, ModuleIndex={_selectedModulesThisBattle}, " +
                $"Intensity={intensity}, StartStatus={requiredStartStatus}, Previous={GetPreviousModuleId()}, " +
                $"PreviousType={GetPreviousTypeName()}. После Hard Filters нет кандидатов.",
                this);
            return null;
        }

        if (!TryGetTypeWeightProfile(_battleNumber, out BattleTypeWeightProfile typeProfile))
        {
            Debug.LogError(
                $"ModuleSelectionConfigurationError: отсутствуют Type Weights для боя {_battleNumber}.", this);
            return null;
        }

        ModuleTypeWeights baseWeights = _selectedModulesThisBattle == 0
            ? typeProfile.FirstModule
            : typeProfile.FollowingModules;
        // Before any module has been chosen, every multiplier is 1, leaving the base weights
        // unchanged.
        ModuleTypeWeights transition = _hasPreviousPrimaryType
            ? GetTransitionModifiers(_previousPrimaryType)
            : new ModuleTypeWeights { Aggressive = 1f, Balanced = 1f, Defensive = 1f };
        // Example for battle 3 following modules after a balanced one: 55×1.2=66, 35×0.9=31.5,
        // 10×0.9=9, for a total of 106.5.
        ModuleTypeWeights finalWeights = new ModuleTypeWeights
        {
            Aggressive = baseWeights.Aggressive * transition.Aggressive,
            Balanced = baseWeights.Balanced * transition.Balanced,
            Defensive = baseWeights.Defensive * transition.Defensive
        };

        // Zeroing types that have no candidates keeps the roll from landing on an empty type.
        foreach (ModulePrimaryType type in System.Enum.GetValues(typeof(ModulePrimaryType)))
        {
            if (!candidates.Exists(module => module.PrimaryType == type))
            {
                finalWeights.Set(type, 0f);
            }
        }

        if (finalWeights.Total <= 0f)
        {
            Debug.LogError(
                "ModuleSelectionConfigurationError: веса всех доступных типов равны нулю. " +
                $"Battle={_battleNumber}, ModuleIndex={_selectedModulesThisBattle}, " +
                $"Candidates={DescribeCandidates(candidates)}.",
                this);
            return null;
        }

        EnsureSeededRandom();
        // The generator state before the draws is captured for the log line below.
        uint stateBefore = _seededRandom.State;
        // Each selection makes two draws: this type roll, then the index within the chosen type.
        // The same seed and the same sequence of selections therefore repeat the same modules.
        float typeRoll = _seededRandom.NextFloat() * finalWeights.Total;
        ModulePrimaryType selectedType = RollType(typeRoll, finalWeights);
        List<TurnsModule> typeCandidates = candidates.FindAll(module => module.PrimaryType == selectedType);
        if (typeCandidates.Count == 0)
        {
            Debug.LogError("ModuleSelectionConfigurationError: выбранный тип не содержит кандидатов.", this);
            return null;
        }

        int candidateIndex = _seededRandom.NextInt(0, typeCandidates.Count);
        TurnsModule selected = typeCandidates[candidateIndex];

        Debug.Log(
            "[ModuleRandomizerR3] " +
            $"BattleIndex={_battleNumber}; ModuleIndex={_selectedModulesThisBattle}; " +
            $"RequiredIntensity={intensity}; RequiredStartStatus={requiredStartStatus}; " +
            $"PreviousModuleID={GetPreviousModuleId()}; PreviousPrimaryType={GetPreviousTypeName()}; " +
            $"Candidates=[{DescribeCandidates(candidates)}]; BaseTypeWeights=[{baseWeights}]; " +
            $"TransitionModifier=[{transition}]; FinalTypeWeights=[{finalWeights}]; " +
            $"SelectedPrimaryType={selectedType}; SelectedModuleID={selected.ModuleId}; " +
            $"RNGSeed={_battleSeed}; RNGStateBefore={stateBefore}; RNGStateAfter={_seededRandom.State}",
            this);
        return selected;
    }
    
    /// <summary>
    /// Returns the serialized list itself, and it may be null. Intensities other than 1 and 2 all
    /// map to the intensity-3 list.
    /// </summary>
    private List<TurnsModule> GetPool(int intensity)
    {
        switch (intensity)
        {
            case 1:
                return _modulesIntensity1;
            case 2:
                return _modulesIntensity2;
            default:
                return _modulesIntensity3;
        }
    }

    /// <summary>
    /// Walks cumulative weights in the order Aggressive, Balanced, Defensive. With 21/54/20, a roll
    /// of 60 gives Balanced (60−21=39&lt;54) and a roll of 80 gives Defensive (80−21=59≥54). When
    /// Defensive is 0, rolls below Total never reach it.
    /// </summary>
    private static ModulePrimaryType RollType(float roll, ModuleTypeWeights weights)
    {
        if (roll < weights.Aggressive)
        {
            return ModulePrimaryType.Aggressive;
        }

        roll -= weights.Aggressive;
        if (roll < weights.Balanced)
        {
            return ModulePrimaryType.Balanced;
        }

        return ModulePrimaryType.Defensive;
    }

    /// <summary>
    /// Any previous type other than Aggressive or Balanced uses the after-defensive multipliers.
    /// </summary>
    private ModuleTypeWeights GetTransitionModifiers(ModulePrimaryType previousType)
    {
        switch (previousType)
        {
            case ModulePrimaryType.Aggressive: return _afterAggressive;
            case ModulePrimaryType.Balanced: return _afterBalanced;
            default: return _afterDefensive;
        }
    }

    /// <summary>
    /// Picks the row with the highest BattleNumber not above the battle. If every row is higher,
    /// the row with the lowest BattleNumber is used, so a lookup on a non-empty array always
    /// succeeds.
    /// </summary>
    private bool TryGetTypeWeightProfile(int battleNumber, out BattleTypeWeightProfile result)
    {
        result = default;
        if (_randomizerTypeWeights == null || _randomizerTypeWeights.Length == 0)
        {
            return false;
        }

        bool found = false;
        int best = int.MinValue;
        foreach (BattleTypeWeightProfile profile in _randomizerTypeWeights)
        {
            if (profile.BattleNumber <= battleNumber && profile.BattleNumber > best)
            {
                result = profile;
                best = profile.BattleNumber;
                found = true;
            }
        }

        // A later battle is never allowed to be empty.
        return found || TryGetLowestTypeWeightProfile(out result);
    }

    /// <summary>
    /// Ties keep the first row found, because the comparison is strict.
    /// </summary>
    private bool TryGetLowestTypeWeightProfile(out BattleTypeWeightProfile result)
    {
        result = default;
        bool found = false;
        int lowest = int.MaxValue;
        foreach (BattleTypeWeightProfile profile in _randomizerTypeWeights)
        {
            if (profile.BattleNumber < lowest)
            {
                result = profile;
                lowest = profile.BattleNumber;
                found = true;
            }
        }

        return found;
    }

    /// <summary>
    /// Joins candidate IDs with commas, for the log lines only.
    /// </summary>
    private static string DescribeCandidates(List<TurnsModule> candidates)
    {
        List<string> ids = new List<string>(candidates.Count);
        foreach (TurnsModule candidate in candidates)
        {
            ids.Add(candidate.ModuleId);
        }

        return string.Join(", ", ids);
    }

    private string GetPreviousModuleId()
    {
        return _previousModule != null ? _previousModule.ModuleId : "none";
    }

    private string GetPreviousTypeName()
    {
        return _hasPreviousPrimaryType ? _previousPrimaryType.ToString() : "none";
    }

    /// <summary>
    /// Example: battle 6 with rows 1–4 resolves to row 4. If the only row were for battle 2, battle
    /// 1 would use it through the lowest-row pass. Among rows with equal BattleNumber, the first
    /// one wins.
    /// </summary>
    private static bool TryGetSchedule(
        BattleIntensitySchedule[] schedules,
        int battleNumber,
        out BattleIntensitySchedule result)
    {
        result = default;
        if (schedules == null || schedules.Length == 0)
        {
            return false;
        }

        bool found = false;
        int best = int.MinValue;
        foreach (BattleIntensitySchedule schedule in schedules)
        {
            if (schedule.BattleNumber <= battleNumber && schedule.BattleNumber > best)
            {
                result = schedule;
                best = schedule.BattleNumber;
                found = true;
            }
        }

        if (found)
        {
            return true;
        }

        int lowest = int.MaxValue;
        foreach (BattleIntensitySchedule schedule in schedules)
        {
            if (schedule.BattleNumber < lowest)
            {
                result = schedule;
                lowest = schedule.BattleNumber;
                found = true;
            }
        }

        return found;
    }

    /// <summary>
    /// Covers selections made after a reset but without a new PrepareForBattle. The generator is
    /// rebuilt from the last composed seed.
    /// </summary>
    private void EnsureSeededRandom()
    {
        if (_seededRandom == null)
        {
            _seededRandom = new SeededRandom(_battleSeed);
        }
    }

    /// <summary>
    /// XORs the source seed with the battle number times a constant and with a second constant.
    /// unchecked lets the multiplication and casts wrap instead of throwing, and one source seed
    /// gives each battle number its own value.
    /// </summary>
    private static int ComposeBattleSeed(int sourceSeed, int battleNumber)
    {
        unchecked
        {
            return sourceSeed ^ (battleNumber * unchecked((int)0x9E3779B9)) ^
                   unchecked((int)0xA341316C);
        }
    }

    #endregion
    
    #region Helper Classes

    /// <summary>
    /// Holds a queued turn and how many retries have failed.
    /// </summary>
    [System.Serializable]
    private class PendingTurn
    {
        public TurnsModule.Turn turn;
        public int attempts;
    }

    /// <summary>
    /// Snapshot of what a turn placed. It lets spell turns check whether that card still occupies
    /// the slot.
    /// </summary>
    private readonly struct ModuleActionResult
    {
        public readonly Card Card;
        public readonly Slot Slot;

        public ModuleActionResult(Card card, Slot slot)
        {
            Card = card;
            Slot = slot;
        }
    }

    #endregion
}
