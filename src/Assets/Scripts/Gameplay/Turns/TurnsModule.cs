/*
 * A ScriptableObject asset that describes one scripted demon module. It holds an ID, primary type
 * and start status, an ordered array of module turns whose Turn entries are the demon's actions,
 * and an intensity. It is pure data and contains no logic.
 */
using UnityEngine;

[CreateAssetMenu(fileName = "New_Module", menuName = "Battle/Turns Module")]
public class TurnsModule : ScriptableObject
{
    [Header("Identity")]
    [SerializeField] private string _moduleId;
    [SerializeField] private ModulePrimaryType _primaryType;
    [SerializeField] private ModuleStartStatus _startStatus;

    public string ModuleId => _moduleId;
    public ModulePrimaryType PrimaryType => _primaryType;
    public ModuleStartStatus StartStatus => _startStatus;

    [Tooltip("Ходы T0/T1/T2. Каждый блок выполняется атомарно и в заданном порядке.")]
    [Header("Turns")]
    public ModuleTurn[] ModuleTurns;

    /// <summary>
    /// One entry per module turn. Its Turns array is the ordered group of actions that the tooltip
    /// says runs as one block.
    /// </summary>
    [System.Serializable]
    public struct ModuleTurn
    {
        [Tooltip("Атомарный набор действий демона на этом ходе модуля.")]
        public Turn[] Turns;
    }

    [System.Serializable]
    public struct Turn
    {
        [Tooltip("Стабильный ID действия внутри модуля (например, A1).")]
        public string ActionId;
        [Tooltip("Карта или заклинание, которое разыгрывает демон.")]
        public CardDataSO CardToPut;
        [Tooltip("Основная позиция карты на поле.")]
        public SlotCoordinates MainCordsToPut;
        [Tooltip("Резервная позиция, если основная занята.")]
        public SlotCoordinates ReserveCordsToPut;
        [Tooltip("Фиксированная цепочка целей заклинания в порядке проверки.")]
        public SlotCoordinates[] SpellTargets;
        [Tooltip("Action ID ранее созданного экземпляра карты. Если указан, заклинание не выполняет ретаргет.")]
        public string TargetActionId;
    }

    /// <summary>
    /// Range limits only Inspector input. Code that assigns this public field can still set any
    /// int.
    /// </summary>
    [Tooltip("Интенсивность модуля (1-3).")]
    [Range(1, 3)]
    public int TurnIntensity;
}
