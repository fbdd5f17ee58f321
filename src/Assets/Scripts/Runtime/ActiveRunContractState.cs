using System;

/// <summary>Сохраняемое состояние активного контракта забега.</summary>
[Serializable]
public sealed class ActiveRunContractState
{
    public RunContractSO Definition;
    public int CurrentSouls;
    public bool Activated;
    public bool RewardPending;
}
