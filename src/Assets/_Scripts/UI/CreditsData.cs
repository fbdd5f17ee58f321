/*
 * Holds an ordered, editor-authored list of nickname and role pairs as a ScriptableObject asset.
 * The list is exposed read-only, so consumers can show the credits without altering them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "CreditsData", menuName = "RAID/UI/Credits Data")]
public sealed class CreditsData : ScriptableObject
{
    [Serializable]
    public sealed class Entry
    {
        [SerializeField] private string _nickname;
        [SerializeField, TextArea(1, 3)] private string _role;

        public string Nickname => _nickname;
        public string Role => _role;
    }

    [SerializeField] private List<Entry> _entries = new List<Entry>();

    public IReadOnlyList<Entry> Entries => _entries;
}
