using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Сервис для работы со слотами на карте.
/// </summary>
public class SlotService : ISlotService
{
    /// <summary>
    /// The map is set once in the constructor and never replaced here. Every lookup reads its
    /// current cells, so occupancy changes made elsewhere show up at once.
    /// </summary>
    private SlotsMap _slotsMap;
    
    public SlotService(SlotsMap slotsMap)
    {
        _slotsMap = slotsMap;
    }
    
    public SlotsMap GetSlotsMap()
    {
        return _slotsMap;
    }
    
    /// <summary>
    /// Returns the slot of the first cell whose coordinates match. It returns null when there is no
    /// map or no cell has those coordinates, which is how callers detect a neighbour one step past
    /// the edge of the board.
    /// </summary>
    public Slot FindSlotByCoordinates(int column, int line)
    {
        if (_slotsMap == null) return null;
        
        foreach (var cell in _slotsMap.Map)
        {
            if (cell.Coordinates.Column == column && cell.Coordinates.Line == line)
            {
                return cell.SlotInCell;
            }
        }
        
        return null;
    }
    
    /// <summary>
    /// Reverse lookup that compares slots by reference; -1 means the slot is not on this map or
    /// there is no map. GetLineNumber works the same way for the line.
    /// </summary>
    public int GetColumnNumber(Slot slot)
    {
        if (_slotsMap == null) return -1;
        
        foreach (var cell in _slotsMap.Map)
        {
            if (cell.SlotInCell == slot)
            {
                return cell.Coordinates.Column;
            }
        }
        
        return -1;
    }
    
    public int GetLineNumber(Slot slot)
    {
        if (_slotsMap == null) return -1;
        
        foreach (var cell in _slotsMap.Map)
        {
            if (cell.SlotInCell == slot)
            {
                return cell.Coordinates.Line;
            }
        }
        
        return -1;
    }
    
    /// <summary>
    /// Only occupied slots are compared, so a card whose slot has been cleared counts as off the
    /// board and gives null.
    /// </summary>
    public Slot GetSlotOfCard(Card card)
    {
        if (_slotsMap == null || card == null) return null;
        
        foreach (var cell in _slotsMap.Map)
        {
            if (cell.SlotInCell.IsOccupied && cell.SlotInCell.CurrentCard == card)
            {
                return cell.SlotInCell;
            }
        }
        
        return null;
    }
    
    /// <summary>
    /// Возвращает список всех занятых слотов на карте.
    /// </summary>
    public List<Slot> GetOccupiedSlots()
    {
        // A new list is built on every call, so callers can change it without touching the map.
        List<Slot> occupiedSlots = new List<Slot>();
        
        if (_slotsMap == null) return occupiedSlots;
        
        foreach (var cell in _slotsMap.Map)
        {
            if (cell.SlotInCell.IsOccupied)
            {
                occupiedSlots.Add(cell.SlotInCell);
            }
        }
        
        return occupiedSlots;
    }
    
    /// <summary>
    /// Возвращает список всех карт указанной стороны (врага или игрока).
    /// </summary>
    public List<Card> GetCardsOfSide(BattleManager.Type side)
    {
        return GetCardsOnSideSlots(side);
    }
    
    /// <summary>
    /// Возвращает список всех карт на указанной стороне (слоты Player/Enemy).
    /// </summary>
    public List<Card> GetCardsOnSideSlots(BattleManager.Type side)
    {
        // The side comes from the slot's TypeOfSlot, not from the card's own TypeOfCard. Occupied
        // slots whose CurrentCard is null are skipped.
        List<Card> cardsOfSide = new List<Card>();
        
        if (_slotsMap == null) return cardsOfSide;
        
        foreach (var cell in _slotsMap.Map)
        {
            Slot slot = cell.SlotInCell;
            if (slot.TypeOfSlot == side && slot.IsOccupied)
            {
                Card card = slot.CurrentCard;
                if (card != null)
                {
                    cardsOfSide.Add(card);
                }
            }
        }
        
        return cardsOfSide;
    }
    
    /// <summary>
    /// Возвращает список всех врагов указанной стороны.
    /// </summary>
    public List<Card> GetEnemies(BattleManager.Type playerSide)
    {
        // Any side other than Player, including None, maps to Player; only Player maps to Enemy.
        BattleManager.Type enemySide = (playerSide != BattleManager.Type.Player) 
            ? BattleManager.Type.Player 
            : BattleManager.Type.Enemy;
        return GetCardsOnSideSlots(enemySide);
    }
    
    /// <summary>
    /// Возвращает список всех союзников указанной стороны.
    /// </summary>
    public List<Card> GetAllies(BattleManager.Type side)
    {
        return GetCardsOnSideSlots(side);
    }
    
    /// <summary>
    /// Возвращает врагов в указанной колонке для данной стороны.
    /// Для игрока враги находятся на линиях 2 и 1, для врага - на линиях 3 и 4.
    /// </summary>
    public List<Card> GetEnemiesInColumn(int column, BattleManager.Type playerSide)
    {
        List<Card> enemies = new List<Card>();
        BattleManager.Type enemySide = (playerSide != BattleManager.Type.Player) 
            ? BattleManager.Type.Player 
            : BattleManager.Type.Enemy;
        
        // Для игрока враги: линия 2 (передняя), линия 1 (задняя)
        // Для врага враги: линия 3 (передняя), линия 4 (задняя)
        int firstEnemyLine = (playerSide == BattleManager.Type.Player) ? 2 : 3;
        // Example: with playerSide Player and column 2, the code checks (2,2) and then (2,1). The
        // result is ordered front then back and holds zero to two cards.
        int secondEnemyLine = (playerSide == BattleManager.Type.Player) ? 1 : 4;
        
        Slot firstEnemySlot = FindSlotByCoordinates(column, firstEnemyLine);
        if (firstEnemySlot != null && firstEnemySlot.IsOccupied && firstEnemySlot.TypeOfSlot == enemySide)
        {
            Card card = firstEnemySlot.CurrentCard;
            // A card counts only if its slot belongs to the enemy side and the card's own type is
            // that side or None.
            if (card != null && (card.TypeOfCard == enemySide || card.TypeOfCard == BattleManager.Type.None))
            {
                enemies.Add(card);
            }
        }
        
        Slot secondEnemySlot = FindSlotByCoordinates(column, secondEnemyLine);
        if (secondEnemySlot != null && secondEnemySlot.IsOccupied && secondEnemySlot.TypeOfSlot == enemySide)
        {
            Card card = secondEnemySlot.CurrentCard;
            if (card != null && (card.TypeOfCard == enemySide || card.TypeOfCard == BattleManager.Type.None))
            {
                enemies.Add(card);
            }
        }
        
        return enemies;
    }
    
    /// <summary>
    /// Возвращает союзников в указанной колонке для данной стороны.
    /// Для игрока союзники находятся на линиях 3 и 4, для врага - на линиях 2 и 1.
    /// </summary>
    public List<Card> GetAlliesInColumn(int column, BattleManager.Type side)
    {
        List<Card> allies = new List<Card>();
        
        // Для игрока союзники: линия 3 (передняя), линия 4 (задняя)
        // Для врага союзники: линия 2 (передняя), линия 1 (задняя)
        int firstAllyLine = (side == BattleManager.Type.Player) ? 3 : 2;
        int secondAllyLine = (side == BattleManager.Type.Player) ? 4 : 1;
        
        Slot firstAllySlot = FindSlotByCoordinates(column, firstAllyLine);
        if (firstAllySlot != null && firstAllySlot.IsOccupied && firstAllySlot.TypeOfSlot == side)
        {
            Card card = firstAllySlot.CurrentCard;
            if (card != null && (card.TypeOfCard == side || card.TypeOfCard == BattleManager.Type.None))
            {
                allies.Add(card);
            }
        }
        
        Slot secondAllySlot = FindSlotByCoordinates(column, secondAllyLine);
        if (secondAllySlot != null && secondAllySlot.IsOccupied && secondAllySlot.TypeOfSlot == side)
        {
            Card card = secondAllySlot.CurrentCard;
            if (card != null && (card.TypeOfCard == side || card.TypeOfCard == BattleManager.Type.None))
            {
                allies.Add(card);
            }
        }
        
        return allies;
    }
    
    public bool IsValidNeighborSlot(Slot slot, BattleManager.Type side, int minLine, int maxLine)
    {
        if (slot == null) return false;
        if (slot.TypeOfSlot != side) return false;
        
        int line = GetLineNumber(slot);
        return line >= minLine && line <= maxLine;
    }
}
