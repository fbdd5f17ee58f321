/*
 * Builds a LocationMapData from a seed. The map has a vertical spine of start, battles and boss on
 * the centre line, with event sections between them, each laid out from a fixed template of rows
 * and in-section links. Generate first draws the event count and the section templates, then
 * alternates battles and sections, stacking each element above the previous top edge with gaps
 * from MapConfigSO, and finally links the last exits to the boss. Events come from EventPoolSO,
 * filtered by two used-ID sets held on the instance, so one generator must not run two Generate
 * calls at once. All random draws go through one SeededRandom in a fixed order.
 */
using System;
using System.Collections.Generic;

/// <summary>
/// Генератор карты локации.
/// Хребет: старт → бой → секция → бой → … → последняя секция → босс, всё на CenterX.
/// Секция — ряды событий на SectionLeftX/SectionRightX; выбор одной ветки закрывает другие.
/// Вся случайность — из SeededRandom(seed): один сид даёт одну карту.
/// </summary>
public class LocationMapGenerator
{
    /// <summary>
    /// Section slots get this ID when the pool yields nothing and PlaceholderEvent has no usable
    /// EventId.
    /// </summary>
    private const string PlaceholderEventId = "placeholder";
    private const string StartId = "start";
    private const string BossId = "boss";

    private readonly MapConfigSO _config;
    private readonly EventPoolSO _pool;
    /// <summary>
    /// Built once per generator from the config's boss preparation type, which the V4 recipes
    /// depend on.
    /// </summary>
    private readonly Dictionary<SectionTemplate, SectionLayout> _layouts;

    // События, уже выбранные в текущей секции и одноразовые за всю карту
    private readonly HashSet<string> _usedInSection = new HashSet<string>();
    private readonly HashSet<string> _usedNonRepeatable = new HashSet<string>();

    /// <summary>Событие-заглушка, если пул не дал события.</summary>
    public MapEventDef PlaceholderEvent { get; set; }

    public LocationMapGenerator(MapConfigSO config, EventPoolSO pool)
    {
        _config = config;
        _pool = pool;
        _layouts = BuildLayouts(config.BossPreparationType);
    }

    /// <summary>
    /// Генерирует карту. isFirstRun пока не влияет на генерацию.
    /// </summary>
    public LocationMapData Generate(int seed, bool isFirstRun)
    {
        var random = new SeededRandom(seed);
        // A single delegate is shared by every helper, so each draw advances the same sequence.
        Func<float> rng = random.NextFloat;

        // Clearing here limits the non-repeatable bookkeeping to one map.
        _usedInSection.Clear();
        _usedNonRepeatable.Clear();

        var map = new LocationMapData { TotalWidth = _config.MapWidth };

        // Negative config counts are treated as zero; with both at zero the map is only the start
        // linked to the boss.
        int battleCount = Math.Max(0, _config.BattleCount);
        int sectionCount = Math.Max(0, _config.SectionCount);
        // The event count and the templates are drawn before any node is placed, so they always
        // consume the first random values.
        SectionTemplate[] templates = PickTemplates(sectionCount, PickEventCount(rng), rng);

        // Старт у нижнего края; top — верхний край последнего элемента
        float startRadius = _config.StartNodeRadius;
        MapNodeData start = AddNode(map, StartId, NodeType.START, _config.CenterX,
            _config.Padding + startRadius, startRadius, -1);
        // top tracks the upper edge of the last placed element, and each new node's centre is top
        // + gap + radius; for example, Padding 50 and start radius 30 give start Y = 80 and top =
        // 110.
        float top = start.Y + startRadius;
        var exits = new List<MapNodeData> { start };
        bool afterStart = true;

        // Loops over the larger count so surplus battles or sections still appear; for example, 3
        // battles and 2 sections give b1, s0, b2, s1, b3, then the boss.
        int steps = Math.Max(battleCount, sectionCount);
        for (int i = 0; i < steps; i++)
        {
            if (i < battleCount)
            {
                float radius = _config.BattleNodeRadius;
                // StartBattleGap applies only to the battle placed directly above the start; after
                // any battle or section the flag is false.
                float gap = afterStart ? _config.StartBattleGap : _config.SectionBattleGap;
                MapNodeData battle = AddNode(map, $"b{i + 1}", NodeType.BATTLE, _config.CenterX,
                    top + gap + radius, radius, i);
                Link(map, exits, battle);
                // A battle collapses all previous exits into one, so every branch of the section
                // below converges on it.
                exits = new List<MapNodeData> { battle };
                top = battle.Y + radius;
                afterStart = false;
            }

            if (i < sectionCount)
            {
                // BuildSection advances top and returns its last row as the new exits.
                exits = BuildSection(map, i, templates[i], exits, ref top, rng);
                afterStart = false;
            }
        }

        float bossRadius = _config.BossNodeRadius;
        MapNodeData boss = AddNode(map, BossId, NodeType.BOSS, _config.CenterX,
            top + _config.SectionBossGap + bossRadius, bossRadius, steps);
        Link(map, exits, boss);

        // Adding Padding above the boss mirrors the Padding below the start.
        map.TotalHeight = boss.Y + bossRadius + _config.Padding;
        // EventCount is the sum of the sections' row counts, which need not equal the count drawn
        // by PickEventCount.
        foreach (var section in map.Sections)
            map.EventCount += section.VisitedCount;

        // ResetStates marks the start completed and active and makes its successors available.
        map.ResetStates();
        return map;
    }

    // ========================
    // СЕКЦИИ
    // ========================

    /// <summary>
    /// Строит секцию над top: ряды снизу вверх, рёбра от входа к первому ряду,
    /// внутри по шаблону. Возвращает узлы последнего ряда (выходы).
    /// </summary>
    private List<MapNodeData> BuildSection(LocationMapData map, int index, SectionTemplate template,
        List<MapNodeData> entries, ref float top, Func<float> rng)
    {
        SectionLayout layout = _layouts[template];
        // One draw picks a recipe uniformly among the template's recipes.
        EventRecipe recipe = layout.Recipes[PickIndex(rng, layout.Recipes.Length)];

        var section = new LocationSectionData
        {
            Index = index,
            Template = template,
            VisitedCount = layout.Rows.Length
        };
        map.Sections.Add(section);
        // Per-section clearing means the pool is told to exclude only the events already picked in
        // this section.
        _usedInSection.Clear();

        float radius = _config.NormalNodeRadius;
        var byLetter = new Dictionary<string, MapNodeData>();
        List<MapNodeData> row = null;

        for (int r = 0; r < layout.Rows.Length; r++)
        {
            // The first row sits BattleSectionGap above the previous element, and later rows sit
            // SectionInternalGap above the row below.
            float gap = r == 0 ? _config.BattleSectionGap : _config.SectionInternalGap;
            float y = top + gap + radius;
            row = new List<MapNodeData>();

            string[] letters = layout.Rows[r];
            for (int c = 0; c < letters.Length; c++)
            {
                string letter = letters[c];
                // Column 0 goes to SectionLeftX and any later column to SectionRightX; every
                // layout row has two letters.
                float x = c == 0 ? _config.SectionLeftX : _config.SectionRightX;

                // The node type follows the event actually assigned, falling back to the recipe's
                // type.
                EventType category = AssignEvent(section, letter, RecipeType(recipe, letter), rng);
                // IDs look like s0_a; letters are unique within a section, so byLetter can resolve
                // the layout's links.
                MapNodeData node = AddNode(map, $"s{index}_{letter}", ToNodeType(category), x, y, radius, index);
                node.EventTypeName = category.ToString();

                byLetter[letter] = node;
                row.Add(node);
            }

            // Only the first row links to the entries; later rows are connected by layout.Links.
            if (r == 0)
            {
                foreach (var node in row)
                    Link(map, entries, node);
            }

            top = y + radius;
        }

        foreach (string[] pair in layout.Links)
            map.AddEdge(byLetter[pair[0]], byLetter[pair[1]]);

        // With no rows, the entries are passed through, so the next battle links to the previous
        // exits.
        return row ?? entries;
    }

    /// <summary>
    /// Назначает событие слоту и возвращает его категорию.
    /// Нет события в пуле — заглушка с типом из рецепта.
    /// </summary>
    private EventType AssignEvent(LocationSectionData section, string letter, EventType type, Func<float> rng)
    {
        MapEventDef def = null;

        // With no pool or no pool events, the slot gets a placeholder.
        if (_pool != null && _pool.Events != null)
            def = _pool.GetEvent(type, _usedInSection, _usedNonRepeatable, rng);

        if (def != null)
        {
            // Recorded before the next slot is filled, so later GetEvent calls receive the ID in
            // the exclusion sets.
            _usedInSection.Add(def.EventId);
            if (!def.Repeatable)
                _usedNonRepeatable.Add(def.EventId);

            section.AssignedEventIds[letter] = def.EventId;
            return def.Category;
        }

        string placeholderId = PlaceholderEvent != null && !string.IsNullOrEmpty(PlaceholderEvent.EventId)
            ? PlaceholderEvent.EventId
            : PlaceholderEventId;
        // Placeholders are not recorded in the used sets, so several slots can share the
        // placeholder ID.
        section.AssignedEventIds[letter] = placeholderId;
        // Returning the recipe type lets the node still show the intended category.
        return type;
    }

    private static EventType RecipeType(EventRecipe recipe, string letter)
    {
        // A letter missing from the recipe, or one beyond its type list, falls back to SPECIAL.
        int i = Array.IndexOf(recipe.Slots, letter);
        return i >= 0 && i < recipe.EventTypes.Length ? recipe.EventTypes[i] : EventType.SPECIAL;
    }

    // ========================
    // ВЫБОР ШАБЛОНОВ
    // ========================

    /// <summary>5, 6 или 7 событий по шансам конфига.</summary>
    private int PickEventCount(Func<float> rng)
    {
        float c5 = Math.Max(0f, _config.Chance5Events);
        float c6 = Math.Max(0f, _config.Chance6Events);
        float c7 = Math.Max(0f, _config.Chance7Events);
        float total = c5 + c6 + c7;
        // Negative chances count as zero; for example, chances 1, 2 and 1 give a total of 4, and a
        // draw of 0.3 gives roll 1.2, which falls in the 6 band (1 ≤ 1.2 < 3).
        float roll = rng() * total;

        // With all chances at zero, 6 is returned; the random value has still been consumed above,
        // so later draws keep their positions.
        if (total <= 0f)
            return 6;

        if (roll < c5)
            return 5;
        if (roll < c5 + c6)
            return 6;
        // A roll equal to the total also lands here and gives 7.
        return 7;
    }

    /// <summary>
    /// Первая секция — V1, последняя — V4 (если так в конфиге).
    /// Остальные — V1 (1 событие) или V3/V6 (2 события), чтобы сумма VisitedCount
    /// по возможности равнялась числу событий.
    /// </summary>
    private SectionTemplate[] PickTemplates(int count, int eventCount, Func<float> rng)
    {
        var templates = new SectionTemplate[count];
        var fixedSlots = new bool[count];

        // With a single section and both flags set, V4 overwrites V1.
        if (count > 0 && _config.EnforceFirstSectionV1)
        {
            templates[0] = SectionTemplate.V1;
            fixedSlots[0] = true;
        }

        if (count > 0 && _config.EnforceLastSectionV4)
        {
            templates[count - 1] = SectionTemplate.V4;
            fixedSlots[count - 1] = true;
        }

        // fixedEvents counts one event per row of each fixed template.
        int fixedEvents = 0;
        var free = new List<int>();
        for (int i = 0; i < count; i++)
        {
            if (fixedSlots[i])
                fixedEvents += _layouts[templates[i]].Rows.Length;
            else
                free.Add(i);
        }

        // Перемешиваем свободные секции: первые deepCount из них — глубокие
        for (int i = free.Count - 1; i > 0; i--)
        {
            // Fisher–Yates shuffle: j is drawn from 0..i.
            int j = PickIndex(rng, i + 1);
            (free[i], free[j]) = (free[j], free[i]);
        }

        // Each free section gives one event and a deep one gives an extra one; for example, 6
        // events over 5 sections with V1 first and V4 last gives fixed 1 + 2 = 3, 3 free sections
        // and 6 - 3 - 3 = 0 deep sections, while 7 events would make one section deep.
        int deepCount = Math.Clamp(eventCount - fixedEvents - free.Count, 0, free.Count);
        for (int k = 0; k < free.Count; k++)
        {
            if (k < deepCount)
                templates[free[k]] = rng() < 0.5f ? SectionTemplate.V3 : SectionTemplate.V6;
            else
                templates[free[k]] = SectionTemplate.V1;
        }

        return templates;
    }

    // ========================
    // ШАБЛОНЫ СЕКЦИЙ
    // ========================

    /// <summary>
    /// Раскладка шаблона: ряды слотов снизу вверх ([0] — левый, [1] — правый),
    /// рёбра внутри секции и рецепты типов событий.
    /// </summary>
    private sealed class SectionLayout
    {
        /// <summary>
        /// Rows[r] lists slot letters left to right; Links are [from, to] letter pairs, added after
        /// all rows exist.
        /// </summary>
        public string[][] Rows;
        public string[][] Links;
        public EventRecipe[] Recipes;
    }

    private static Dictionary<SectionTemplate, SectionLayout> BuildLayouts(EventType bossPreparation)
    {
        const EventType D = EventType.DECK_EDIT;
        const EventType C = EventType.CONTRACT;
        const EventType R = EventType.RISK_REWARD;
        const EventType S = EventType.SPECIAL;
        EventType P = bossPreparation;

        // Для V4: в первом ряду — три других типа попарно, чтобы не дублировать подготовку
        var others = new List<EventType>();
        // others keeps every EventType except P, in enum declaration order; the V4 recipes read
        // others[0..2] in rotating pairs.
        foreach (EventType type in Enum.GetValues(typeof(EventType)))
        {
            if (type != P)
                others.Add(type);
        }

        string[][] oneRow = { new[] { "a", "b" } };
        string[][] twoRows = { new[] { "a", "b" }, new[] { "c", "d" } };
        string[][] lanes = { new[] { "a", "c" }, new[] { "b", "d" } };
        string[][] cross = { new[] { "a", "c" }, new[] { "a", "d" }, new[] { "b", "c" }, new[] { "b", "d" } };

        return new Dictionary<SectionTemplate, SectionLayout>
        {
            // V1: одна развилка a | b, одно событие
            [SectionTemplate.V1] = new SectionLayout
            {
                Rows = oneRow,
                Links = new string[0][],
                Recipes = new[] { Recipe(D, C), Recipe(D, R), Recipe(C, R), Recipe(R, S) }
            },
            // V3: две дорожки a→c и b→d, два события
            [SectionTemplate.V3] = new SectionLayout
            {
                Rows = twoRows,
                Links = lanes,
                Recipes = new[] { Recipe(D, C, R, S), Recipe(R, D, S, C), Recipe(C, R, D, D) }
            },
            // V4: две дорожки, во втором ряду — подготовка к боссу
            [SectionTemplate.V4] = new SectionLayout
            {
                Rows = twoRows,
                Links = lanes,
                Recipes = new[]
                {
                    Recipe(others[0], others[1], P, P),
                    Recipe(others[1], others[2], P, P),
                    Recipe(others[2], others[0], P, P)
                }
            },
            // V6: две развилки подряд, из любого нижнего события в любое верхнее
            [SectionTemplate.V6] = new SectionLayout
            {
                Rows = twoRows,
                Links = cross,
                Recipes = new[] { Recipe(D, R, C, S), Recipe(C, D, R, R), Recipe(R, C, S, D) }
            }
        };
    }

    /// <summary>
    /// Letters are assigned by position, so Recipe(D, C, R, S) maps a→D, b→C, c→R and d→S.
    /// </summary>
    private static EventRecipe Recipe(params EventType[] types)
    {
        var slots = new string[types.Length];
        for (int i = 0; i < types.Length; i++)
            slots[i] = ((char)('a' + i)).ToString();

        return new EventRecipe { Slots = slots, EventTypes = types };
    }

    // ========================
    // HELPERS
    // ========================

    private static MapNodeData AddNode(LocationMapData map, string id, NodeType type,
        float x, float y, float radius, int sectionIndex)
    {
        var node = new MapNodeData
        {
            Id = id,
            Type = type,
            X = x,
            Y = y,
            Radius = radius,
            SectionIndex = sectionIndex
        };
        map.Nodes.Add(node);
        return node;
    }

    private static void Link(LocationMapData map, List<MapNodeData> from, MapNodeData to)
    {
        // Adds one edge from every node in from to the target; an empty list adds none.
        foreach (var node in from)
            map.AddEdge(node, to);
    }

    private static NodeType ToNodeType(EventType category)
    {
        // Relies on matching member names; an EventType with no NodeType of the same name becomes
        // SPECIAL.
        return Enum.TryParse(category.ToString(), out NodeType type) ? type : NodeType.SPECIAL;
    }

    /// <summary>Индекс 0..count-1 (NextFloat может вернуть ровно 1).</summary>
    private static int PickIndex(Func<float> rng, int count)
    {
        // For example, with count 3 a draw of 0.99 gives 2, and a draw of exactly 1.0 would give
        // 3, which the clamp turns into 2.
        int index = (int)Math.Floor(rng() * count);
        return Math.Clamp(index, 0, count - 1);
    }
}
