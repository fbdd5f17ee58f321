using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Компонент, содержащий координатную сетку слотов юнитов.
/// Данные задаются в инспекторе.
/// </summary>
public class SlotsMap : MonoBehaviour
{
    [Header("Slot Cells")]
    [Tooltip("Массив данных о слотах (координаты + ссылка на Slot).")]
    [SerializeField] private SlotCellData[] _map;

    /// <summary>Карта ячеек — искать слот по координатам через FindSlot(column, line).</summary>
    public IReadOnlyList<SlotCellData> Map => _map;

    /// <summary>Найти Slot по 2D-координатам (column, line).</summary>
    public Slot FindSlot(int column, int line)
    {
        // Linear scan where the first cell with matching coordinates wins. Null means no cell
        // exists at that position.
        foreach (SlotCellData cell in _map)
        {
            if (cell.Coordinates.Column == column && cell.Coordinates.Line == line)
                return cell.SlotInCell;
        }
        return null;
    }

    /// <summary>Получить все занятые слоты.</summary>
    public List<Slot> GetOccupiedSlots()
    {
        var result = new List<Slot>();
        foreach (SlotCellData cell in _map)
        {
            // Assumes every cell has a Slot assigned in the inspector, since SlotInCell is read
            // without a check.
            if (cell.SlotInCell.IsOccupied)
                result.Add(cell.SlotInCell);
        }
        return result;
    }
}
