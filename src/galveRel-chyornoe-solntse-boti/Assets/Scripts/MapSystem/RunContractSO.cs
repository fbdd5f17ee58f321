/*
 * Asset defining a run contract and referenced by the burning choice mechanic. It holds an id,
 * name and description, an effect kind, and a starting soul count. It also holds a per-battle soul
 * change, an end threshold that defaults to 10, and a flag for whether it applies on a boss loss.
 */
using UnityEngine;

[CreateAssetMenuAttribute(fileName = "RunContract", menuName = "MapSystem/Run Contract")]
public sealed class RunContractSO : ScriptableObject
{
    [SerializeField] private string _contractId;
    [SerializeField] private string _displayName;

    [TextArea(2, 5)]
    [SerializeField] private string _description;
    [SerializeField] private RunContractEffect _effect;
    [SerializeField] private int _initialSouls;
    [SerializeField] private int _soulsChangePerBattle;
    [SerializeField] private int _endThreshold = 10;
    [SerializeField] private bool _worksOnBossLoss;

    public string ContractId => _contractId;
    public string DisplayName => _displayName;
    public string Description => _description;
    public RunContractEffect Effect => _effect;
    public int InitialSouls => _initialSouls;
    public int SoulsChangePerBattle => _soulsChangePerBattle;
    public int EndThreshold => _endThreshold;
    public bool WorksOnBossLoss => _worksOnBossLoss;
}
