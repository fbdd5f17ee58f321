/*
 * Asset describing one map event: id, display name, description, category, scene name and a
 * uniqueness flag. Repeatable prefers the flag of a linked runtime definition and otherwise falls
 * back to the negation of the unique flag.
 */
using UnityEngine;

/// <summary>
/// ScriptableObject — описание события.
/// </summary>
[CreateAssetMenu(fileName = "MapEventDef", menuName = "MapSystem/MapEventDef")]
public class MapEventDef : ScriptableObject
{
    [Tooltip("Уникальный идентификатор события.")]
    [SerializeField] private string _eventId;

    [Tooltip("Отображаемое название события.")]
    [SerializeField] private string _displayName;

    [Tooltip("Описание события.")]
    [TextArea(2, 4)]
    [SerializeField] private string _description;

    [Tooltip("Категория события.")]
    [SerializeField] private EventType _category;

    [Tooltip("Имя сцены для события.")]
    [SerializeField] private string _sceneName;

    [Tooltip("Является ли событие уникальным (не повторяется).")]
    [SerializeField] private bool _isUnique;

    [Tooltip("Runtime-определение является источником истины для Repeatable.")]
    [SerializeField] private NodeEventDefinitionSO _runtimeDefinition;

    public string EventId => _eventId;
    public string DisplayName => _displayName;
    public string Description => _description;
    public EventType Category => _category;
    public string SceneName => _sceneName;
    public bool IsUnique => _isUnique;
    /// <summary>
    /// Example: with no runtime definition and _isUnique true, Repeatable is false. Once a
    /// definition is linked, _isUnique no longer affects this value.
    /// </summary>
    public bool Repeatable => _runtimeDefinition != null ? _runtimeDefinition.Repeatable : !_isUnique;
}
