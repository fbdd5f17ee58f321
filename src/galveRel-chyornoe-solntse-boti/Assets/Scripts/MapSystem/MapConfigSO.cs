/*
 * Inspector-tuned parameters for building and laying out the map. They cover battle and section
 * counts, the chances of generating 5, 6 or 7 events, and X positions for the center line and the
 * section slots. They also set the gaps between the start, battle, section and boss rows, node
 * radii per node kind, rules for the first and last section, and the total map width. Values are
 * exposed only through getters, and nothing here validates them or checks that the three chances
 * add up.
 */
using UnityEngine;

/// <summary>
/// ScriptableObject — конфигурация карты.
/// </summary>
[CreateAssetMenu(fileName = "MapConfig", menuName = "MapSystem/MapConfig")]
public class MapConfigSO : ScriptableObject
{
    // ========== Structure ==========
    [Header("Structure")]
    [Tooltip("Количество боёв на карте.")]
    [SerializeField] private int _battleCount = 4;

    /// <summary>
    /// With the defaults there are four battles and four sections.
    /// </summary>
    [Tooltip("Количество секций на карте.")]
    [SerializeField] private int _sectionCount = 4;

    // ========== Probabilities ==========
    [Header("Event Count Chances")]
    [Tooltip("Вероятность генерации 5 событий.")]
    [Range(0f, 1f)]
    [SerializeField] private float _chance5Events = 0.25f;

    /// <summary>
    /// Range only limits each slider to 0–1 in the inspector. The defaults 0.25, 0.50 and 0.25 sum
    /// to 1.
    /// </summary>
    [Tooltip("Вероятность генерации 6 событий.")]
    [Range(0f, 1f)]
    [SerializeField] private float _chance6Events = 0.50f;

    [Tooltip("Вероятность генерации 7 событий.")]
    [Range(0f, 1f)]
    [SerializeField] private float _chance7Events = 0.25f;

    // ========== Layout X ==========
    [Header("Layout — X Positions")]
    [Tooltip("Центральная позиция X карты (старт, бои, босс — все на одной оси, путь линеен).")]
    [SerializeField] private float _centerX = 400f;

    /// <summary>
    /// With the defaults, the left and right slots sit 90 units either side of the center: 400 − 90
    /// = 310 and 400 + 90 = 490.
    /// </summary>
    [Tooltip("Позиция X левого слота секции.")]
    [SerializeField] private float _sectionLeftX = 310f;

    [Tooltip("Позиция X правого слота секции.")]
    [SerializeField] private float _sectionRightX = 490f;

    // ========== Gaps ==========
    [Header("Layout — Gaps")]
    [Tooltip("Отступ между стартом и первым боём.")]
    [SerializeField] private float _startBattleGap = 55f;

    /// <summary>
    /// Battle-to-section and section-to-battle gaps are separate fields, so the two sides of a
    /// section can differ. Both default to 50.
    /// </summary>
    [Tooltip("Отступ между боем и секцией.")]
    [SerializeField] private float _battleSectionGap = 50f;

    [Tooltip("Отступ между секцией и боем.")]
    [SerializeField] private float _sectionBattleGap = 50f;

    /// <summary>
    /// Default 68 is larger than the 50 gaps around a section, so rows inside a section are spaced
    /// wider than the links to the battles.
    /// </summary>
    [Tooltip("Внутренний отступ секции (между рядами).")]
    [SerializeField] private float _sectionInternalGap = 68f;

    [Tooltip("Отступ между последней секцией и боссом.")]
    [SerializeField] private float _sectionBossGap = 55f;

    [Tooltip("Боковой отступ карты.")]
    [SerializeField] private float _padding = 50f;

    // ========== Node Sizes ==========
    [Header("Node Sizes")]
    [Tooltip("Радиус обычного узла.")]
    [SerializeField] private float _normalNodeRadius = 22f;

    /// <summary>
    /// Default radii rank boss 30, battle 26, normal 22 and start 18.
    /// </summary>
    [Tooltip("Радиус узла босса.")]
    [SerializeField] private float _bossNodeRadius = 30f;

    [Tooltip("Радиус стартового узла.")]
    [SerializeField] private float _startNodeRadius = 18f;

    [Tooltip("Радиус узла боя.")]
    [SerializeField] private float _battleNodeRadius = 26f;

    // ========== Special Rules ==========
    [Header("Rules")]
    [Tooltip("Принудительно использовать V1 для первой секции.")]
    [SerializeField] private bool _enforceFirstSectionV1 = true;

    /// <summary>
    /// This flag is independent of the first-section flag, and both default to true.
    /// </summary>
    [Tooltip("Принудительно использовать V4 для последней секции.")]
    [SerializeField] private bool _enforceLastSectionV4 = true;

    /// <summary>
    /// No initializer is given, so this holds the enum's zero value until it is set in the
    /// inspector.
    /// </summary>
    [Tooltip("Тип события для подготовки к боссу (в V4).")]
    [SerializeField] private EventType _bossPreparationType;
    
    /// <summary>
    /// Default 800 is twice the default center X of 400, so the center line sits at mid-width.
    /// </summary>
    [Tooltip("Общая ширина карты (для UI ScrollRect).")]
    [SerializeField] private float _mapWidth = 800f;
    
    /// <summary>
    /// There are no setters, so every value comes from the serialized asset.
    /// </summary>
    public int BattleCount => _battleCount;
    public int SectionCount => _sectionCount;
    public float Chance5Events => _chance5Events;
    public float Chance6Events => _chance6Events;
    public float Chance7Events => _chance7Events;
    public float CenterX => _centerX;
    public float SectionLeftX => _sectionLeftX;
    public float SectionRightX => _sectionRightX;
    public float StartBattleGap => _startBattleGap;
    public float BattleSectionGap => _battleSectionGap;
    public float SectionBattleGap => _sectionBattleGap;
    public float SectionInternalGap => _sectionInternalGap;
    public float SectionBossGap => _sectionBossGap;
    public float Padding => _padding;
    public float NormalNodeRadius => _normalNodeRadius;
    public float BossNodeRadius => _bossNodeRadius;
    public float StartNodeRadius => _startNodeRadius;
    public float BattleNodeRadius => _battleNodeRadius;
    public bool EnforceFirstSectionV1 => _enforceFirstSectionV1;
    public bool EnforceLastSectionV4 => _enforceLastSectionV4;
    public EventType BossPreparationType => _bossPreparationType;
    public float MapWidth => _mapWidth;
}
