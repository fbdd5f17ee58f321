/*
 * Holds the inspector-set array of map event definitions and picks one for a requested category.
 * GetEvent fills a candidate list in three widening passes, using the next pass only if the
 * previous one found nothing. The first pass takes events of the category that are not used in
 * this section and are not spent non-repeatable events. The second takes any repeatable event of
 * the category. The third takes any repeatable event at all. It then draws from the first
 * non-empty list using the supplied rng.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// ScriptableObject — пул событий.
/// </summary>
[CreateAssetMenu(fileName = "EventPool", menuName = "MapSystem/EventPool")]
public class EventPoolSO : ScriptableObject
{
    [Tooltip("Массив всех доступных событий.")]
    [SerializeField] private MapEventDef[] _events;
    
    public MapEventDef[] Events => _events;

    /// <summary>
    /// Получить событие заданной категории.
    /// </summary>
    public MapEventDef GetEvent(EventType category, HashSet<string> usedInSection,
        HashSet<string> usedNonRepeatable, Func<float> rng)
    {
        // Сначала ищем неиспользованные в секции и не израсходованные одноразовые события
        var candidates = new List<MapEventDef>();
        foreach (MapEventDef def in Events)
        {
            if (def == null)
            {
                continue;
            }

            if (def.Category != category)
            {
                continue;
            }

            // A null set skips this filter.
            if (usedInSection != null && usedInSection.Contains(def.EventId))
            {
                continue;
            }

            // Only non-repeatable ids are checked against the spent set, so a repeatable id
            // already in it still passes.
            if (!def.Repeatable && usedNonRepeatable != null && usedNonRepeatable.Contains(def.EventId))
            {
                continue;
            }

            candidates.Add(def);
        }

        if (candidates.Count == 0)
        {
            // Fallback: repeatable этой категории без учёта секции
            foreach (MapEventDef def in Events)
            {
                if (def == null || def.Category != category || !def.Repeatable)
                {
                    continue;
                }

                candidates.Add(def);
            }
        }

        // This pass ignores category, so the returned event may not match the requested one.
        if (candidates.Count == 0)
        {
            // Последний fallback: любой repeatable вообще
            foreach (MapEventDef def in Events)
            {
                if (def == null || !def.Repeatable)
                {
                    continue;
                }

                candidates.Add(def);
            }
        }

        if (candidates.Count == 0)
        {
            return null;
        }

        // Случайный выбор через rng
        var index = Mathf.FloorToInt(rng() * candidates.Count);
        // An rng value of 1 gives index == Count, which the clamp maps to the last candidate.
        // Example: with 3 candidates and rng 0.7, floor(2.1) = 2.
        return candidates[Mathf.Clamp(index, 0, candidates.Count - 1)];
    }
}
