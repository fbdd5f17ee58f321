/*
 * Serializable dialogue line: text key, speaking creature, emotion, delay, optional duration
 * override.
 */
using System;
using UnityEngine;

namespace Data
{
    [Serializable]
    public class DialogueLineData
    {
        public string TextKey;
        public CreatureDataSO Creature;
        public Emotion Emotion;
        public float Delay;
        public float DurationOverride = -1f;
    }
}
