/*
 * Serializable run-level deck data: a maximum size, the card instances held, and card runtime
 * modifiers.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public sealed class RunDeckState
{
    public int MaxDeckSize;
    public List<CardInstance> CardInstances = new List<CardInstance>();
    public List<CardRuntimeModifier> CardModifiers = new List<CardRuntimeModifier>();
}
