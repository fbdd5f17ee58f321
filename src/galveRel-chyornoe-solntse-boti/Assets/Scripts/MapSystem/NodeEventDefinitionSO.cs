/*
 * Asset describing one node event for runtime. It holds a technical id, display name and category,
 * and the mechanic asset that builds the event's handler. It also holds a visual profile of view
 * prefabs, presentation data, decline and repeat flags, an optional 3D prefab and an intro
 * dialogue id.
 */
using UnityEngine;
[CreateAssetMenu(
    fileName = "NodeEvent",
    menuName = "MapSystem/Node Event Definition")]
public sealed class NodeEventDefinitionSO : ScriptableObject
{
    [Header("Identity")]
    [SerializeField]
    private string _technicalId;
    
    [SerializeField]
    private string _displayName;
    
    [SerializeField]
    private EventType _category;

    /// <summary>
    /// Behaviour comes from this asset's CreateHandler, and each mechanic subclass builds its own
    /// handler type.
    /// </summary>
    [Tooltip("Отдельный SO с параметрами конкретной механики события.")]
    [SerializeField]
    private NodeEventMechanicSO _mechanic;

    [Tooltip("Набор редактируемых prefab-компонентов для визуала события.")]
    [SerializeField]
    private NodeEventVisualProfileSO _visualProfile;

    [SerializeField]
    private NodeEventPresentation _presentation;

    [SerializeField]
    private bool _canDecline;

    /// <summary>
    /// Whenever this definition is linked in MapEventDef, MapEventDef.Repeatable returns this flag
    /// and ignores that asset's unique flag.
    /// </summary>
    [SerializeField]
    private bool _repeatable;

    [Header("World Presentation")]
    [Tooltip("Необязательный 3D prefab оформления, создаваемый на сценовом Event World Presentation Anchor на время события.")]
    [SerializeField]
    private GameObject _worldPresentationPrefab;
    
    [Header("Dialogue")]
    [SerializeField]
    private string _introDialogueId;
    /// <summary>
    /// NodeEventDatabaseSO.Find matches on this id, ignoring case.
    /// </summary>
    public string TechnicalId => _technicalId;
    public string DisplayName => _displayName;
    public EventType Category => _category;
    public NodeEventMechanicSO Mechanic => _mechanic;
    public NodeEventVisualProfileSO VisualProfile => _visualProfile;
    public NodeEventPresentation Presentation => _presentation;
    public bool CanDecline => _canDecline;
    public bool Repeatable => _repeatable;
    public GameObject WorldPresentationPrefab => _worldPresentationPrefab;
    public string IntroDialogueId => _introDialogueId;
}
