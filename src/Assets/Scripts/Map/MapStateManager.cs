/*
 * Tracks the player's progress over one generated map. TryClickNode makes an available node
 * current and moves the marker onto it. The completion methods mark that node completed, open its
 * locked successors and block whatever can no longer be reached. Each operation changes the node
 * data first and collects the changed nodes, then raises the MapEvents notifications, so listeners
 * see final states. Node content is requested after those notifications, and a completed boss
 * raises location complete.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

/// <summary>
/// Состояние прохождения карты: выбор узла, завершение боя или события.
/// Сначала меняет данные узлов, потом сообщает об изменениях через MapEvents.
/// </summary>
public class MapStateManager
{
    private readonly LocationMapData _map;

    /// <summary>Запрошен контент узла: ID узла, тип узла, имя EventType (пусто у боёв).</summary>
    public event Action<string, NodeType, string> OnNodeContentRequested;

    /// <summary>Узел, на котором стоит игрок (последний выбранный).</summary>
    public string CurrentNodeId { get; private set; }

    public MapStateManager(LocationMapData map)
    {
        _map = map;
        // Takes the marker from the map data, so a manager built over a freshly reset map starts
        // on the start node.
        CurrentNodeId = FindActiveNode()?.Id;
    }

    /// <summary>Сброс к начальному состоянию карты.</summary>
    public void ResetProgress()
    {
        if (_map == null)
            return;

        // If the map has no start node, CurrentNodeId becomes null.
        CurrentNodeId = _map.ResetStates()?.Id;

        // Every node is announced, not only the changed ones, and all state notifications go out
        // before any active notification.
        foreach (var node in _map.Nodes)
            MapEvents.InvokeNodeStateChanged(node.Id, node.State);

        foreach (var node in _map.Nodes)
            MapEvents.InvokeNodeActiveChanged(node.Id, node.IsActive);
    }

    public bool CanSelectNode(string nodeId)
    {
        var node = _map?.FindNode(nodeId);
        // Only AVAILABLE nodes can be selected; CURRENT, COMPLETED, LOCKED and BLOCKED nodes
        // cannot.
        return node != null && node.State == NodeState.AVAILABLE;
    }

    /// <summary>
    /// Выбор доступного узла: он становится текущим, маркер переходит на него,
    /// недостижимые из него альтернативы закрываются. Затем запрашивается контент.
    /// </summary>
    public bool TryClickNode(string nodeId)
    {
        if (!CanSelectNode(nodeId))
            return false;

        var node = _map.FindNode(nodeId);
        var previous = FindActiveNode();
        var changed = new List<MapNodeData>();

        node.State = NodeState.CURRENT;
        changed.Add(node);
        // Blocking runs from the chosen node, so sibling choices in the same row become BLOCKED at
        // selection time, before completion.
        BlockUnreachable(node, changed);

        if (previous != null)
            previous.IsActive = false;
        node.IsActive = true;
        CurrentNodeId = node.Id;

        RaiseStateChanged(changed);
        // previous equals node when a lost boss is selected again, because the marker never left
        // it; no deactivation is sent then.
        if (previous != null && previous != node)
            MapEvents.InvokeNodeActiveChanged(previous.Id, false);
        MapEvents.InvokeNodeActiveChanged(node.Id, true);

        // Content is requested only after the map state and the notifications are settled;
        // EventTypeName is not set on start, battle or boss nodes.
        OnNodeContentRequested?.Invoke(node.Id, node.Type, node.EventTypeName);
        return true;
    }

    /// <summary>Бой текущего узла завершён.</summary>
    public void OnBattleWon()
    {
        CompleteCurrent(true);
    }

    /// <summary>Бой текущего узла проигран: босс снова доступен (второй шанс), обычный бой пройден.</summary>
    public void OnBattleLost()
    {
        var node = _map?.FindNode(CurrentNodeId);
        // Only a boss that is still CURRENT returns to AVAILABLE; any other case goes to
        // CompleteCurrent as a win, including its warnings.
        if (node == null || node.Type != NodeType.BOSS || node.State != NodeState.CURRENT)
        {
            CompleteCurrent(true);
            return;
        }

        // Nothing is unlocked or blocked, and the boss keeps IsActive, so TryClickNode can select
        // it again.
        node.State = NodeState.AVAILABLE;
        RaiseStateChanged(new List<MapNodeData> { node });
    }

    /// <summary>Событие текущего узла завершено.</summary>
    public void OnEventCompleted()
    {
        CompleteCurrent(false);
    }

    /// <summary>Номер боя из ID вида "b3" (с 1); 0 для остальных узлов.</summary>
    public static int ParseBattleNumber(string nodeId)
    {
        // For example, "b3" gives 3 and "b12" gives 12, while "boss", "b", "start" and "b-1" give
        // 0, because NumberStyles.None rejects signs and spaces.
        if (string.IsNullOrEmpty(nodeId) || nodeId.Length < 2 || nodeId[0] != 'b')
            return 0;

        return int.TryParse(nodeId.Substring(1), NumberStyles.None, CultureInfo.InvariantCulture, out int number)
            ? number
            : 0;
    }

    // ========================
    // HELPERS
    // ========================

    private void CompleteCurrent(bool battle)
    {
        var node = _map?.FindNode(CurrentNodeId);
        // A second completion call finds the node COMPLETED and only logs a warning.
        if (node == null || node.State != NodeState.CURRENT)
        {
            Debug.LogWarning($"[MapStateManager] Нет текущего узла для завершения ('{CurrentNodeId}').");
            return;
        }

        bool isBattle = node.Type == NodeType.BATTLE || node.Type == NodeType.BOSS;
        // Battle completion applies only to BATTLE or BOSS nodes and event completion only to the
        // others, so a mismatched call changes nothing.
        if (isBattle != battle)
        {
            Debug.LogWarning($"[MapStateManager] Узел '{node.Id}' ({node.Type}) не завершается как {(battle ? "бой" : "событие")}.");
            return;
        }

        var changed = new List<MapNodeData>();
        node.State = NodeState.COMPLETED;
        changed.Add(node);

        foreach (var nextId in node.NextNodeIds)
        {
            var next = _map.FindNode(nextId);
            // Only LOCKED successors open; BLOCKED or COMPLETED successors keep their state.
            if (next != null && next.State == NodeState.LOCKED)
            {
                next.State = NodeState.AVAILABLE;
                changed.Add(next);
            }
        }

        // The completed node's successors are reachable from it, so they stay AVAILABLE while
        // other open branches become BLOCKED.
        BlockUnreachable(node, changed);
        RaiseStateChanged(changed);

        if (node.Type == NodeType.BOSS)
            MapEvents.InvokeLocationComplete();
    }

    /// <summary>Закрывает непройденные узлы, до которых из from уже не дойти.</summary>
    private void BlockUnreachable(MapNodeData from, List<MapNodeData> changed)
    {
        // Breadth-first walk over NextNodeIds; the HashSet enqueues each node once, even where
        // cross links merge paths.
        var reachable = new HashSet<string> { from.Id };
        var queue = new Queue<MapNodeData>();
        queue.Enqueue(from);

        while (queue.Count > 0)
        {
            foreach (var nextId in queue.Dequeue().NextNodeIds)
            {
                var next = _map.FindNode(nextId);
                if (next != null && reachable.Add(next.Id))
                    queue.Enqueue(next);
            }
        }

        foreach (var node in _map.Nodes)
        {
            // COMPLETED, CURRENT and already BLOCKED nodes are left as they are.
            if ((node.State == NodeState.LOCKED || node.State == NodeState.AVAILABLE) &&
                !reachable.Contains(node.Id))
            {
                node.State = NodeState.BLOCKED;
                changed.Add(node);
            }
        }
    }

    private MapNodeData FindActiveNode()
    {
        if (_map == null)
            return null;

        foreach (var node in _map.Nodes)
        {
            if (node.IsActive)
                return node;
        }

        return null;
    }

    private static void RaiseStateChanged(List<MapNodeData> changed)
    {
        foreach (var node in changed)
            MapEvents.InvokeNodeStateChanged(node.Id, node.State);
    }
}
