using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Host
{
    /// <summary>The objects one part of the game scene hands to the parts built after it, as the scene file links them.</summary>
    public sealed class GameSceneRefs
    {
        public InputActionAsset Controls;
        public CameraManager CameraManager;
        public UnitDamagable PlayerHealth;
        public UnitDamagable DemonHealth;
        public GameObject Demon;
        public HandManager Hand;
        public DeckManager Deck;
        public LeverController Lever;
        public GameObject CardPrefab;
        public BattleSessionController Session;
        public BattleConcessionController Concession;
        /// <summary>The run contracts that events hand out: second chance, burning souls, soul trial, soul bag.</summary>
        public RunContractSO SecondChance, BurningSouls, SoulTrial, SoulBag;
        /// <summary>Shown in battle, hidden on the map (SceneTransitionController).</summary>
        public readonly List<GameObject> BattleObjects = new List<GameObject>();
        public DialogueManager Dialogue;
        public RunManager Run;
        public RunContractManager Contracts;
        public WinBattleEvent WinBattle;
        /// <summary>The map's event pool; the node-event part fills it with one MapEventDef per event.</summary>
        public EventPoolSO EventPool;
    }
}
