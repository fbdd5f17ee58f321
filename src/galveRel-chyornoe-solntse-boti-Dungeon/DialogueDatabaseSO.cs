/*
 * Editor-authored asset that groups dialogue lines under a database id and a demon id, together
 * with the bubble view prefab used for them. The lines are exposed only through a read-only list
 * view.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "DialogueDB_New", menuName = "Dialogue/Dialogue Database")]
public class DialogueDatabaseSO : ScriptableObject
{
    [SerializeField] private string _databaseId;
    [SerializeField] private string _demonId;
    [SerializeField] private DialogueBubbleView _bubblePrefab;
    [SerializeField] private List<DialogueLineData> _lines = new List<DialogueLineData>();

    public string DatabaseId => _databaseId;
    public string DemonId => _demonId;
    public DialogueBubbleView BubblePrefab => _bubblePrefab;
    public IReadOnlyList<DialogueLineData> Lines => _lines;
}
