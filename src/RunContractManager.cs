/*
 * Tracks the contracts the player holds during a run and turns them into the player's starting
 * health for each battle. Each contract keeps a soul counter and two flags. A battle or boss node
 * arms a waiting Burning Soul at a boss and then sets start health. While a Burning Soul is armed,
 * each turn start deals 1 damage. HandleBattleCompleted advances counters and settles the Burning
 * Soul, and TryUseSecondChance and TryConsumeBurningSoulsReward spend one-off effects.
 * CaptureState and RestoreState copy the list to and from plain records, and every change raises
 * ActiveContractsChanged.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runtime state of active run contracts. It never writes into RunContractSO assets and can be serialized by the save backend.
/// </summary>
public sealed class RunContractManager : MonoBehaviour, IEventContractService
{
    /// <summary>
    /// Activated depends on the effect. For SecondChance it means already used; for BurningSouls it
    /// means armed for the current boss; for None and SoulBag it means the contract shapes start
    /// health.
    /// </summary>
    private sealed class ActiveContract
    {
        public RunContractSO Definition;
        public int CurrentSouls;
        public bool Activated;
        public bool RewardPending;
    }

    [Tooltip("Юнит игрока, чьё стартовое здоровье на бой настраивают активные контракты.")]
    [SerializeField] private UnitDamagable _player;
    /// <summary>
    /// Base start health before contracts adjust it.
    /// </summary>
    [Min(1), SerializeField] private int _baseStartingSouls = 10;

    private readonly List<ActiveContract> _active = new();
    public event Action ActiveContractsChanged;

    private void OnEnable()
    {
        LocationEvents.OnNodeContentStarted += HandleNodeContentStarted;
        GameEvents.OnTurnStarted += HandleTurnStarted;
    }

    private void OnDisable()
    {
        LocationEvents.OnNodeContentStarted -= HandleNodeContentStarted;
        GameEvents.OnTurnStarted -= HandleTurnStarted;
    }

    public bool Acquire(RunContractSO contract)
    {
        if (!CanAcquire(contract)) return false;
        // Acquiring a contract with the same id adds no duplicate. It resets that entry's counter
        // to the initial value and leaves its flags as they are.
        var existing = _active.Find(x => x.Definition.ContractId == contract.ContractId);
        if (existing != null)
        {
            existing.CurrentSouls = contract.InitialSouls;
            ActiveContractsChanged?.Invoke();
            return true;
        }
        // Burning soul acts on the currently active boss. A contract acquired at a Boss reward is intentionally deferred to the next boss.
        bool activateOnAcquire = contract.Effect != RunContractEffect.SecondChance
            && contract.Effect != RunContractEffect.BurningSouls;
        // SecondChance starts unused. Every effect other than SecondChance and BurningSouls shapes
        // start health from the next battle node on.
        _active.Add(new ActiveContract
        {
            Definition = contract,
            CurrentSouls = contract.InitialSouls,
            Activated = activateOnAcquire,
        });
        ActiveContractsChanged?.Invoke();
        return true;
    }

    public bool CanAcquire(RunContractSO contract)
    {
        if (contract == null) return false;
        // None and SoulBag exclude each other: at most one contract of either kind can be held.
        // Any other effect is always accepted.
        if (contract.Effect == RunContractEffect.None || contract.Effect == RunContractEffect.SoulBag)
            return !_active.Exists(x => x.Definition.Effect == RunContractEffect.None || x.Definition.Effect == RunContractEffect.SoulBag);
        return true;
    }

    public bool TryUseSecondChance(bool isBossBattle)
    {
        var contract = _active.Find(x => x.Definition.Effect == RunContractEffect.SecondChance);
        // Refused when none is held, when it is already used, or in a boss battle the contract
        // does not cover.
        if (contract == null || contract.Activated || (isBossBattle && !contract.Definition.WorksOnBossLoss)) return false;
        // A used Second Chance is spent for the whole run.
        contract.Activated = true;
        // Using it also resets its counter to the initial value.
        contract.CurrentSouls = contract.Definition.InitialSouls;
        ActiveContractsChanged?.Invoke();
        return true;
    }

    public void HandleBattleCompleted(BattleResult result)
    {
        // SoulBag advances after every battle whatever the result; a None contract advances only
        // if activated.
        var soulBag = _active.Find(x => x.Definition.Effect == RunContractEffect.SoulBag);
        if (soulBag != null) Advance(soulBag);
        var trial = _active.Find(x => x.Definition.Effect == RunContractEffect.None && x.Activated);
        if (trial != null) Advance(trial);
        // The Burning Soul is spent by the boss battle itself. Victory grants a reward instead of returning the soul.
        var burning = _active.Find(x => x.Definition.Effect == RunContractEffect.BurningSouls && x.Activated);
        if (burning != null)
        {
            burning.Activated = false;
            burning.RewardPending = result == BattleResult.Won;
            // A loss removes the burning contract outright. A win keeps it, flagged as pending,
            // until TryConsumeBurningSoulsReward removes it.
            if (!burning.RewardPending) _active.Remove(burning);
        }
        ActiveContractsChanged?.Invoke();
    }

    public bool TryConsumeBurningSoulsReward()
    {
        var burning = _active.Find(x => x.Definition.Effect == RunContractEffect.BurningSouls && x.RewardPending);
        if (burning == null) return false;
        _active.Remove(burning);
        ActiveContractsChanged?.Invoke();
        return true;
    }

    public void GetActiveDefinitions(List<RunContractSO> destination)
    {
        // The caller's list is cleared and refilled, and entries without a definition are skipped.
        if (destination == null) throw new ArgumentNullException(nameof(destination));
        destination.Clear();
        foreach (var item in _active) if (item.Definition != null) destination.Add(item.Definition);
    }

    public List<ActiveRunContractState> CaptureState()
    {
        // The records are new objects, but Definition still points at the same asset.
        var state = new List<ActiveRunContractState>(_active.Count);
        foreach (var item in _active)
        {
            state.Add(new ActiveRunContractState
            {
                Definition = item.Definition,
                CurrentSouls = item.CurrentSouls,
                Activated = item.Activated,
                RewardPending = item.RewardPending,
            });
        }
        return state;
    }

    public void RestoreState(IEnumerable<ActiveRunContractState> state)
    {
        // Restoring replaces the whole list. Null records or records without a definition are
        // dropped.
        _active.Clear();
        if (state != null)
        {
            foreach (var item in state)
            {
                if (item?.Definition == null) continue;
                _active.Add(new ActiveContract
                {
                    Definition = item.Definition,
                    CurrentSouls = item.CurrentSouls,
                    Activated = item.Activated,
                    RewardPending = item.RewardPending
                });
            }
        }
        ActiveContractsChanged?.Invoke();
    }

    private void HandleNodeContentStarted(NodeContentRequest request)
    {
        // Only battle and boss nodes reach here; other node types leave start health alone.
        if (request.ContentType != NodeContentType.Battle && request.ContentType != NodeContentType.Boss) return;
        // Only an idle burning contract, one neither armed nor waiting on a reward, is armed, and
        // only at a boss node.
        var burning = _active.Find(x => x.Definition.Effect == RunContractEffect.BurningSouls && !x.Activated && !x.RewardPending);
        if (burning != null && request.ContentType == NodeContentType.Boss) burning.Activated = true;
        ApplyStartingSouls();
    }

    private void HandleTurnStarted()
    {
        if (!MapEvents.IsBattleActive || _player == null) return;
        if (_active.Find(x => x.Definition.Effect == RunContractEffect.BurningSouls && x.Activated) != null)
            _player.TakeDamage(1);
    }

    private void ApplyStartingSouls()
    {
        if (_player == null) return;
        // With base 10, an active None contract at 6 gives min(10, 6) = 6. A SoulBag at 14 gives
        // max(10, 14) = 14.
        int health = _baseStartingSouls;
        foreach (var contract in _active)
        {
            if (!contract.Activated) continue;
            if (contract.Definition.Effect == RunContractEffect.None)
                health = Mathf.Min(health, contract.CurrentSouls);
            else if (contract.Definition.Effect == RunContractEffect.SoulBag)
                health = Mathf.Max(health, contract.CurrentSouls);
        }
        _player.ConfigureNextBattleStartHealth(health);
    }

    private void Advance(ActiveContract contract)
    {
        contract.CurrentSouls += contract.Definition.SoulsChangePerBattle;
        // The direction follows the sign of the change. At +2 per battle, threshold 10 and 8
        // souls, the counter hits 10 and the contract ends. At -1 per battle, threshold 3, the
        // counter goes from 4 to 3 and it ends. A change of zero counts as upward.
        bool reached = contract.Definition.SoulsChangePerBattle >= 0
            ? contract.CurrentSouls >= contract.Definition.EndThreshold
            : contract.CurrentSouls <= contract.Definition.EndThreshold;
        // A finished contract leaves the list and no longer shapes start health.
        if (reached) _active.Remove(contract);
    }
}
