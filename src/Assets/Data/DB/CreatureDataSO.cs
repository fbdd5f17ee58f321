using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Портрет существа для одной эмоции.</summary>
[Serializable]
public class CreatureAvatar
{
    public Emotion Emotion;
    public Sprite Avatar;
}

/// <summary>Существо, которое говорит в диалогах, с портретами по эмоциям.</summary>
[CreateAssetMenu(fileName = "New_Creature", menuName = "Dialogue/Creature")]
public class CreatureDataSO : ScriptableObject
{
    public List<CreatureAvatar> CreatureAvatars = new List<CreatureAvatar>();
}
