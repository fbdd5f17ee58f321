using System.Collections.Generic;

/// <summary>
/// Данные сгенерированной карты локации: узлы, рёбра и секции.
/// Координаты узлов — в пространстве от левого нижнего угла карты, Y растёт вверх.
/// </summary>
public class LocationMapData
{
    public List<MapNodeData> Nodes { get; } = new List<MapNodeData>();
    public List<MapEdgeData> Edges { get; } = new List<MapEdgeData>();
    public List<LocationSectionData> Sections { get; } = new List<LocationSectionData>();

    /// <summary>Сколько событий игрок проходит за локацию (сумма VisitedCount секций).</summary>
    public int EventCount { get; set; }

    public float TotalHeight { get; set; }
    public float TotalWidth { get; set; }

    /// <summary>Узел по ID или null.</summary>
    public MapNodeData FindNode(string id)
    {
        if (string.IsNullOrEmpty(id))
            return null;

        foreach (var node in Nodes)
        {
            if (node.Id == id)
                return node;
        }

        return null;
    }

    /// <summary>Добавляет ребро снизу вверх и запоминает преемника у исходного узла.</summary>
    public MapEdgeData AddEdge(MapNodeData from, MapNodeData to)
    {
        var edge = new MapEdgeData
        {
            Id = $"{from.Id}->{to.Id}",
            FromNodeId = from.Id,
            ToNodeId = to.Id
        };

        Edges.Add(edge);
        from.NextNodeIds.Add(to.Id);
        return edge;
    }

    /// <summary>
    /// Начальное состояние: старт пройден и активен (на нём маркер),
    /// следующие за ним узлы доступны, остальные закрыты.
    /// </summary>
    public MapNodeData ResetStates()
    {
        MapNodeData start = null;

        foreach (var node in Nodes)
        {
            node.State = NodeState.LOCKED;
            node.IsActive = false;

            if (start == null && node.Type == NodeType.START)
                start = node;
        }

        if (start == null)
            return null;

        start.State = NodeState.COMPLETED;
        start.IsActive = true;

        foreach (var nextId in start.NextNodeIds)
        {
            var next = FindNode(nextId);
            if (next != null)
                next.State = NodeState.AVAILABLE;
        }

        return start;
    }
}

/// <summary>
/// Секция карты: шаблон и назначенные события по буквам слотов (a/b/c/d).
/// </summary>
public class LocationSectionData
{
    public int Index { get; set; }
    public SectionTemplate Template { get; set; }

    /// <summary>Сколько событий секции проходит игрок.</summary>
    public int VisitedCount { get; set; }

    /// <summary>Буква слота → ID события.</summary>
    public IDictionary<string, string> AssignedEventIds { get; } = new Dictionary<string, string>();
}

/// <summary>
/// Узел карты.
/// </summary>
public class MapNodeData
{
    public string Id { get; set; }
    public float X { get; set; }
    public float Y { get; set; }
    public float Radius { get; set; }
    public NodeType Type { get; set; }
    public NodeState State { get; set; }

    /// <summary>На узле стоит маркер игрока.</summary>
    public bool IsActive { get; set; }

    /// <summary>Индекс секции: у события — его секция, у боя — секция, которую он открывает, у босса — число секций, у старта -1.</summary>
    public int SectionIndex { get; set; } = -1;

    /// <summary>Имя EventType события узла; пусто у старта, боёв и босса.</summary>
    public string EventTypeName { get; set; }

    /// <summary>ID узлов, в которые ведут рёбра из этого узла.</summary>
    public List<string> NextNodeIds { get; } = new List<string>();

    public MapNodeView View { get; set; }
}

/// <summary>
/// Ребро карты: от нижнего узла к верхнему.
/// </summary>
public class MapEdgeData
{
    public string Id { get; set; }
    public string FromNodeId { get; set; }
    public string ToNodeId { get; set; }
    public MapEdgeView View { get; set; }
}
