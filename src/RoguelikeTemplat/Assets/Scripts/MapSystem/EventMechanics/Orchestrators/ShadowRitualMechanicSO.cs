/*
 * Editor asset holding the tuning of a ritual node event: a success chance, stat deltas for
 * success and failure, stat bounds, dialogue ids and an optional slot prefab. It exposes them
 * through read-only properties and hands itself to each ShadowRitualEventHandler it creates.
 */
using UnityEngine;

/// <summary>
/// ScriptableObject механики ритуала, описывающий отдельные шансы, дельты и реплики.
/// </summary>
[CreateAssetMenu(
    fileName                                  = "ShadowRitualMechanic",
    menuName                                  = "MapSystem/Event Mechanics/Shadow Ritual")]
public sealed class ShadowRitualMechanicSO : NodeEventMechanicSO
{
    // ── Serialized ───────────────────────────────────────────────────────────
 
    [SerializeField, Range(0f, 1f)]
    private float _successChance = 0.66f;
 
    /// <summary>
    /// The defaults give +1 on success and -1 on failure.
    /// </summary>
    [SerializeField]
    private int _successDelta = 1;
 
    [SerializeField]
    private int _failureDelta = -1;

    /// <summary>
    /// Min(0) only clamps values typed into the inspector. Both stat bounds default to 0.
    /// </summary>
    [SerializeField, Min(0)]
    private int _minimumStat;

    [Tooltip("0 означает отсутствие верхнего ограничения.")]
    [SerializeField, Min(0)]
    private int _maximumStat;
 
    /// <summary>
    /// Both dialogue ids default to null until they are set on the asset.
    /// </summary>
    [SerializeField]
    private string _successDialogueId;
 
    [SerializeField]
    private string _failureDialogueId;
 
    /// <summary>
    /// Left null when no selection visual is wanted.
    /// </summary>
    [Header("Selection Visual")]
    [Tooltip("Необязательный prefab, создаваемый внутри слота выбранной карты до завершения ритуала.")]
    [SerializeField]
    private GameObject _selectionSlotPrefab;

    // ── Public read (for the handler) ────────────────────────────────────────
    public float SuccessChance => _successChance;
    /// <summary>
    /// The getters let the handler read the serialized values without being able to change them.
    /// </summary>
    public int SuccessDelta => _successDelta;
    public int FailureDelta => _failureDelta;
    public int MinimumStat => _minimumStat;
    public int MaximumStat => _maximumStat;
    public string SuccessDialogueId => _successDialogueId;
    public string FailureDialogueId => _failureDialogueId;
    public GameObject SelectionSlotPrefab => _selectionSlotPrefab;
 
    /// <inheritdoc />
    public override INodeEventHandler CreateHandler(NodeEventContext context)
    {
        // Passes this asset rather than single values, so the handler reads all of its settings
        // through the properties above.
        return new ShadowRitualEventHandler(context, this);
    }
}
