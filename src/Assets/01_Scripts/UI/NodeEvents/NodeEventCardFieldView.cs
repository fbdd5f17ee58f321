/*
 * Lays out card slots for a node event and decides which stay visible. Each direct child becomes
 * one row holding its leaf descendants. If none are found, the serialized list is used as a single
 * row. This happens in Awake or lazily on first use. Configure shows cardCount slots, either the
 * leading ones or by hiding from the last row inward. GetSlot indexes only the slots left active.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public sealed class NodeEventCardFieldView : MonoBehaviour
{
    [SerializeField] private RectTransform[] _slots;
    [Tooltip("Автоматически собирать leaf-слоты из дочерних рядов prefab. Сериализованный список остаётся fallback.")]
    [SerializeField] private bool _discoverSlotsFromChildren = true;
    [Tooltip("Показывать первые N слотов и скрывать оставшиеся. Подходит для поля наград демона: обычно 3, расширенно 5.")]
    [SerializeField] private bool _useLeadingSlotsOnly;

    private readonly List<RectTransform> _allSlots = new List<RectTransform>();
    private readonly List<RectTransform> _activeSlots = new List<RectTransform>();
    private readonly List<List<RectTransform>> _rows = new List<List<RectTransform>>();

    public int Capacity
    {
        get
        {
            EnsureResolved();
            return _allSlots.Count;
        }
    }

    private void Awake()
    {
        ResolveSlots();
    }

    public void Configure(int cardCount)
    {
        EnsureResolved();
        // Counts above capacity clamp down, so every slot shows. Everything is re-activated first,
        // so a smaller earlier count leaves nothing hidden.
        int visibleCount = Mathf.Clamp(cardCount, 0, _allSlots.Count);

        foreach (RectTransform slot in _allSlots)
            if (slot != null)
                slot.gameObject.SetActive(true);

        if (_useLeadingSlotsOnly)
        {
            for (int i = visibleCount; i < _allSlots.Count; i++)
                if (_allSlots[i] != null)
                    _allSlots[i].gameObject.SetActive(false);
        }
        else
        {
            int hiddenCount = _allSlots.Count - visibleCount;
            // Example: two rows of 3 with cardCount 4 hide two slots from the last row, its centre
            // and then its right slot. That leaves the full first row and the last row's left
            // slot.
            foreach (RectTransform slot in EnumerateHideOrder())
            {
                // Post-decrement, so exactly hiddenCount entries of the order are processed before
                // stopping.
                if (hiddenCount-- <= 0)
                    break;
                if (slot != null)
                    slot.gameObject.SetActive(false);
            }
        }

        _activeSlots.Clear();
        foreach (RectTransform slot in _allSlots)
            if (slot != null && slot.gameObject.activeSelf)
                _activeSlots.Add(slot);
    }

    public RectTransform GetSlot(int index)
    {
        EnsureResolved();
        // After Configure(0) no slot is active, so this falls back to the full list and returns
        // hidden slots. Out-of-range indexes give null.
        List<RectTransform> slots = _activeSlots.Count > 0 ? _activeSlots : _allSlots;
        return index >= 0 && index < slots.Count ? slots[index] : null;
    }

    public void RebuildLayout()
    {
        // Forcing the canvases, then each row, then the root, then the canvases again lets slot
        // positions reflect a new Configure in the same frame.
        Canvas.ForceUpdateCanvases();
        for (int i = 0; i < transform.childCount; i++)
            if (transform.GetChild(i) is RectTransform child)
                LayoutRebuilder.ForceRebuildLayoutImmediate(child);
        if (transform is RectTransform rect)
            LayoutRebuilder.ForceRebuildLayoutImmediate(rect);
        Canvas.ForceUpdateCanvases();
    }

    private void EnsureResolved()
    {
        // An empty result counts as unresolved, so a field with no slots rescans on every call.
        if (_allSlots.Count == 0)
            ResolveSlots();
    }

    private void ResolveSlots()
    {
        _allSlots.Clear();
        _activeSlots.Clear();
        _rows.Clear();

        if (_discoverSlotsFromChildren)
        {
            for (int rowIndex = 0; rowIndex < transform.childCount; rowIndex++)
            {
                Transform row = transform.GetChild(rowIndex);
                List<RectTransform> rowSlots = new List<RectTransform>();
                CollectLeafSlots(row, rowSlots);

                if (rowSlots.Count == 0)
                    continue;

                _rows.Add(rowSlots);
                _allSlots.AddRange(rowSlots);
            }
        }

        if (_allSlots.Count == 0 && _slots != null)
        {
            List<RectTransform> fallbackRow = new List<RectTransform>();
            foreach (RectTransform slot in _slots)
                if (slot != null)
                    fallbackRow.Add(slot);

            if (fallbackRow.Count > 0)
            {
                _rows.Add(fallbackRow);
                _allSlots.AddRange(fallbackRow);
            }
        }

        _activeSlots.AddRange(_allSlots);
    }

    private static void CollectLeafSlots(Transform parent, List<RectTransform> result)
    {
        // A childless RectTransform is a slot, so a direct child with no children of its own forms
        // a one-slot row.
        if (parent.childCount == 0)
        {
            if (parent is RectTransform rect)
                result.Add(rect);
            return;
        }

        for (int i = 0; i < parent.childCount; i++)
            CollectLeafSlots(parent.GetChild(i), result);
    }

    private IEnumerable<RectTransform> EnumerateHideOrder()
    {
        for (int rowIndex = _rows.Count - 1; rowIndex >= 0; rowIndex--)
        {
            List<RectTransform> row = _rows[rowIndex];
            if (row.Count == 0)
                continue;

            // For an even row the centre leans left: a row of 4 gives centre 1 and the order 1, 2,
            // 0, 3.
            int center = (row.Count - 1) / 2;
            yield return row[center];

            for (int distance = 1; distance < row.Count; distance++)
            {
                int right = center + distance;
                if (right < row.Count)
                    yield return row[right];

                int left = center - distance;
                if (left >= 0)
                    yield return row[left];
            }
        }
    }
}
