/*
 * Declares the service contracts that the battle, map, run and dialogue code use to talk to each
 * other. Long-running work is handed back in two ways: attacks and tag processing return
 * IEnumerator sequences the caller can step through as Unity coroutines, while the win-battle
 * event and the turn animations report the end through an Action callback. Slot queries take a
 * BattleManager.Type side and answer with slots or cards on the board. Several systems expose
 * IsReady, so a caller can check a system before starting a battle, contract or event through it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Data;
using UnityEngine.UI;

namespace Data
{
    // --- 1. ForcePlay ---
    public interface IAttackService
    {
        /// <summary>
        /// Returns an IEnumerator, so a caller can run the attack as a Unity coroutine and continue
        /// only after the sequence has finished.
        /// </summary>
        IEnumerator PerformAttackForCard(Card attacker, Slot attackerSlot);
        Damagable FindTarget(Card attacker, Slot attackerSlot);
    }
    
    // --- 2. CardsConstructor ---   
    public interface ICardFactory
    {
        Card CreateCard(CardDataSO data, Transform parent);
    }
    
    // --- 3. Slots ---
    public interface ISlotService
    {
        SlotsMap GetSlotsMap();
        Slot FindSlotByCoordinates(int column, int line);
        int GetColumnNumber(Slot slot);
        int GetLineNumber(Slot slot);
        Slot GetSlotOfCard(Card card);
        List<Slot> GetOccupiedSlots();
        List<Card> GetCardsOfSide(BattleManager.Type side);
        List<Card> GetEnemies(BattleManager.Type playerSide);
        List<Card> GetAllies(BattleManager.Type side);
        List<Card> GetEnemiesInColumn(int column, BattleManager.Type playerSide);
        List<Card> GetAlliesInColumn(int column, BattleManager.Type side);
        bool IsValidNeighborSlot(Slot slot, BattleManager.Type side, int minLine, int maxLine);
        List<Card> GetCardsOnSideSlots(BattleManager.Type side);
    }
    
    // --- 4. TargetPreviewService God Object ---
    public interface ITargetPreviewService
    {
        void PreviewTargets(Card selectedCard, Slot targetSlot);
        void ClearPreview();
    }
    
    // --- 5. DeathService God Object ---
    public interface IDeathService
    {
        void ProcessDeaths();
        void ProcessDelayedDeathForCard(Card card);
    }
    
    // --- 6. Environment ---
    public interface IEnvironmentSystem
    {
        void LoadEnvironment(string environmentId);
        public event Action OnEnvironmentLoaded;
    }
    
    // --- 7. Combat ---
    public interface ICombatSystem
    {
        /// <summary>
        /// The caller passes the battle index. Boss battles have their own entry point with no
        /// index.
        /// </summary>
        void StartBattle(int battleIndex );
        void StartBossBattle();
        bool IsReady { get; }
    }
    
    // --- 8. Contract ---
    public interface IContractSystem
    {
        void OpenContract(string contractId);
        bool IsReady { get; }
    }

    // --- 9. Event ---
    public interface IEventSystem
    {
        void StartEvent(string eventId, string sourceNodeId);
        bool IsReady { get; }
    }

    /// <summary>
    /// Completion is reported through the completed callback rather than a return value. The caller
    /// resumes its own flow inside that callback.
    /// </summary>
    public interface IWinBattleEvent
    {
        bool IsReady { get; }
        void Begin(Action completed);
    }

    // --- 10 DEV TOOLS ---

    public interface IMapDevTools
    {
        void SetSeed(int seed);
        void SetEventCount(int count);
        void SetSectionTemplate(int sectionIndex, SectionTemplate template);
        void SetSectionRecipe(int sectionIndex, int recipeIndex);
        void ForceRegenerate();
    }

    public interface IBattleSession
    {
        void TakeLifecycleOwnership();
        void StartNewBattle(int battleIndex, bool isBossBattle, int battleSeed);
    }

    public interface ITurnStartPresentation
    {
        /// <summary>
        /// Both animations signal their end through onCompleted, so code that must run after the
        /// animation belongs in the callback and not after the call.
        /// </summary>
        void PlayTurnStartAnimation(Action onCompleted);
        void PlayTurnReturnAnimation(Action onCompleted);
    }
    
    public interface IBattleBrain
    {
        bool IsBrainActive { get; }
        void SetBrainActive(bool active);
        void ResetBrain();
    }

    public interface IEventContractService
    {
        /// <summary>
        /// Each of these bool results tells the caller whether the request succeeded, so the caller
        /// can branch on it.
        /// </summary>
        bool Acquire(RunContractSO contract);
        bool TryUseSecondChance(bool isBossBattle);
        void HandleBattleCompleted(BattleResult result);
        bool TryConsumeBurningSoulsReward();
    }

    public interface IDialogueSystem
    {
        void StartDialogue(string dialogueId);
        
        bool IsPlaying { get; }
        bool BlocksGameplayInput { get; }
        bool HasPendingPresentation { get; }
        DialoguePresentationMode PresentationMode { get; }
        
        public event System.Action<string> OnDialogueCompleted;
        /// <summary>
        /// The global:: prefix resolves these parameter types to declarations outside any
        /// namespace, so they are not Data.DialogueLineData or Data.DialogueContext.
        /// </summary>
        public event System.Action<global::DialogueLineData, global::DialogueContext> OnLineCompleted;
    }

    public interface IDialogueContextProvider
    {
        void Enrich(global::DialogueContext context);
    }

    public interface IRunManager
    {
        event System.Action<int, int> SinfulnessChanged;

        int CurrentSeed { get; }
        int CurrentLocationIndex { get; }
        bool IsFirstLocation { get; }

        int CurrentSinfulness { get; }
        int MaxSinfulness { get; }

        void OnLocationCompleted();

        bool LoseSin();
        void RestoreSin(int amount);
        void LoseAllSin();
    }

    public interface INodeEventHandler
    {
        void Start();
    }

    public interface IEscapeDismissible
    {
        /// <summary>
        /// IsOpen lets a caller check whether the element is showing before calling Close.
        /// </summary>
        bool IsOpen { get; }
        void Close();
    }

    // --- 11 Tags & Rules ---
    public interface ITagService
    {
        IEnumerator ProcessTags(TagTrigger trigger); 
        /// <summary>
        /// side is nullable, so null is an accepted argument alongside the BattleManager.Type
        /// values.
        /// </summary>
        IEnumerator ProcessTags(TagTrigger trigger, BattleManager.Type? side);
        /// <summary>
        /// targetCard and sourceCard default to null, so triggers that involve no second card can
        /// omit them.
        /// </summary>
        IEnumerator ProcessTagsForCard(Card card, TagTrigger trigger, Card targetCard = null, Card sourceCard = null);
    }
}
