/*
 * Holds the run's seed, location index, first-location flag and sinfulness counter. Every
 * sinfulness change goes through SetSinfulness, which clamps the value to 0..max and raises
 * SinfulnessChanged only when the value actually changes. BeginRun resets progress for a new seed.
 * The negative execution order runs this Awake before components with the default order.
 */
using System;
using UnityEngine;

/// <summary>
/// Persistent per run state: location progress, seed and the player's sinfulness.
/// </summary>
[DefaultExecutionOrder(-100)]
public sealed class RunManager : MonoBehaviour, IRunManager
{
    [Header("Run")]
    [SerializeField] private int _currentSeed;
    [SerializeField, Min(0)] private int _currentLocationIndex = 0;
    [SerializeField] private bool _isFirstLocation = true;

    [Header("Sinfulness")]
    [SerializeField, Min(1)] private int _maxSinfulness = 2;
    [SerializeField, Min(0)] private int _startingSinfulness = 2;

    /// <summary>(current, max).</summary>
    public event Action<int, int> SinfulnessChanged;

    private int _currentSinfulness;

    public int CurrentSeed => _currentSeed;
    public int CurrentLocationIndex => _currentLocationIndex;
    public bool IsFirstLocation => _isFirstLocation;
    public int CurrentSinfulness => _currentSinfulness;
    public int MaxSinfulness => _maxSinfulness;

    private void Awake()
    {
        // Max is kept at 1 or more, and the starting value is clamped into range; for example,
        // start 5 with max 2 gives 2.
        _maxSinfulness = Mathf.Max(1, _maxSinfulness);
        _currentSinfulness = Mathf.Clamp(_startingSinfulness, 0, _maxSinfulness);
    }

    private void Start()
    {
        // The first notification is sent in Start, after other objects' Awake and OnEnable, so
        // listeners that subscribed there receive it.
        NotifySinfulnessChanged();
    }

    public void OnLocationCompleted()
    {
        // The index has no upper bound here.
        _currentLocationIndex++;
        _isFirstLocation = false;
    }

    /// <summary>
    /// Removes one point of sinfulness.
    /// </summary>
    /// <returns>True if any sinfulness is left.</returns>
    public bool LoseSin()
    {
        SetSinfulness(_currentSinfulness - 1);
        // For example, 2 → 1 returns true and 1 → 0 returns false. At 0 the value stays 0, with no
        // event, and the call returns false.
        return _currentSinfulness > 0;
    }

    /// <summary>Sets sinfulness to zero.</summary>
    public void LoseAllSin()
    {
        SetSinfulness(0);
    }

    /// <summary>Adds a non-negative amount of sinfulness, up to the maximum.</summary>
    public void RestoreSin(int amount)
    {
        // A negative amount counts as 0, and the sum is capped: 1 + 5 with max 2 gives 2.
        SetSinfulness(_currentSinfulness + Mathf.Max(0, amount));
    }

    public void BeginRun(int seed)
    {
        _currentSeed = seed;
        _currentLocationIndex = 0;
        _isFirstLocation = true;
        // Going through SetSinfulness clamps the starting value and raises the event only if the
        // value changes.
        SetSinfulness(_startingSinfulness);
    }

    private void SetSinfulness(int value)
    {
        int clamped = Mathf.Clamp(value, 0, _maxSinfulness);
        // Setting an unchanged value returns without raising the event.
        if (_currentSinfulness == clamped)
        {
            return;
        }

        _currentSinfulness = clamped;
        NotifySinfulnessChanged();
    }

    private void NotifySinfulnessChanged()
    {
        SinfulnessChanged?.Invoke(_currentSinfulness, _maxSinfulness);
    }
}
