/*
 * Rotates a lever transform between two local rotations, preparation and turn action. Turn
 * presenters call the ITurnStartPresentation methods to get an animated move followed by a
 * completion callback. Battle-state events also rotate the lever on their own. The _battleEnded
 * flag is set on a win, loss or concede, or by PrepareForMap, and cleared when a battle or boss
 * fight starts. While it is set, state changes snap the lever to preparation instead of animating.
 * Each path calls DOKill before starting a rotation, so at most one rotation tween runs on the
 * lever.
 */
using System;
using UnityEngine;
using DG.Tweening;

public class LeverController : MonoBehaviour, ITurnStartPresentation
{
    [Header("Animation Settings")]
    [SerializeField] private Vector3 _preparationRotation = new Vector3(0f, 0f, -30f);
    [SerializeField] private Vector3 _turnActionRotation = new Vector3(0f, 0f, 30f);
    [SerializeField] private Transform _leverTransform;
    [SerializeField] private float _animationDuration = 0.5f;
    [SerializeField] private Ease _animationEase = Ease.OutQuad;

    /// <summary>
    /// While true, OnBattleStateChanged snaps the lever to preparation and returns without
    /// animating.
    /// </summary>
    private bool _battleEnded;

    private void OnEnable()
    {
        GameEvents.OnBattleStateChanged += OnBattleStateChanged;
        MapEvents.OnBattleStarted += HandleBattleStarted;
        MapEvents.OnBossStarted += HandleBossStarted;
        MapEvents.OnBattleWon += HandleBattleEnded;
        MapEvents.OnBattleLost += HandleBattleEnded;
        MapEvents.OnBattleConceded += HandleBattleEnded;
    }

    private void OnDisable()
    {
        GameEvents.OnBattleStateChanged -= OnBattleStateChanged;
        MapEvents.OnBattleStarted -= HandleBattleStarted;
        MapEvents.OnBossStarted -= HandleBossStarted;
        MapEvents.OnBattleWon -= HandleBattleEnded;
        MapEvents.OnBattleLost -= HandleBattleEnded;
        MapEvents.OnBattleConceded -= HandleBattleEnded;
        // Snapping on disable means the lever is back at preparation when the component is enabled
        // again.
        ForceResetToPreparation();
    }

    private void Start()
    {
        // Ensure lever starts in preparation position
        ForceResetToPreparation();
    }

    /// <summary>Demon's turn starts: animate forward (activation position).</summary>
    public void PlayTurnStartAnimation(Action onCompleted)
    {
        // Without a lever there is nothing to animate, but the callback still fires so the
        // caller's turn flow keeps going.
        if (_leverTransform == null)
        {
            onCompleted?.Invoke();
            return;
        }

        // OnComplete and OnKill can both run for one tween, because DOTween auto-kills a tween
        // after it completes. The flag makes the caller's callback run exactly once.
        bool callbackInvoked = false;
        void InvokeOnce()
        {
            if (callbackInvoked) return;
            callbackInvoked = true;
            onCompleted?.Invoke();
        }

        // Killing the previous tween fires that tween's OnKill, so a caller still waiting on it is
        // released before this animation starts.
        _leverTransform.DOKill();
        _leverTransform
            .DOLocalRotate(_turnActionRotation, _animationDuration)
            .SetEase(_animationEase)
            .OnComplete(InvokeOnce)
            .OnKill(InvokeOnce);
    }

    /// <summary>Player turn begins: return lever to preparation position.</summary>
    public void PlayTurnReturnAnimation(Action onCompleted)
    {
        // Mirrors PlayTurnStartAnimation: the same run-once callback guard, but rotating toward
        // the preparation rotation.
        if (_leverTransform == null)
        {
            onCompleted?.Invoke();
            return;
        }

        bool callbackInvoked = false;
        void InvokeOnce()
        {
            if (callbackInvoked) return;
            callbackInvoked = true;
            onCompleted?.Invoke();
        }

        _leverTransform.DOKill();
        _leverTransform
            .DOLocalRotate(_preparationRotation, _animationDuration)
            .SetEase(_animationEase)
            .OnComplete(InvokeOnce)
            .OnKill(InvokeOnce);
    }

    /// <summary>Force lever back to preparation position (used on restart/cleanup).</summary>
    public void ForceResetToPreparation()
    {
        if (_leverTransform == null) return;
        // Any pending presenter callbacks fire here through their OnKill, then the rotation jumps
        // with no tween.
        _leverTransform.DOKill();
        _leverTransform.localRotation = Quaternion.Euler(_preparationRotation);
    }

    /// <summary>Return to default position for map display.</summary>
    public void PrepareForMap()
    {
        // Setting the flag keeps later battle-state changes from moving the lever until a new
        // battle or boss fight starts.
        _battleEnded = true;
        ForceResetToPreparation();
    }

    private void HandleBattleEnded()
    {
        if (_leverTransform == null) return;
        _battleEnded = true;
        _leverTransform.DOKill();
        // Animates back over the normal duration but reports completion to no one.
        _leverTransform
            .DOLocalRotate(_preparationRotation, _animationDuration)
            .SetEase(_animationEase);
    }

    /// <summary>
    /// The int argument is ignored, and every battle start is treated the same way.
    /// </summary>
    private void HandleBattleStarted(int _)
    {
        _battleEnded = false;
        ForceResetToPreparation();
    }

    private void HandleBossStarted()
    {
        _battleEnded = false;
        ForceResetToPreparation();
    }

    private void OnBattleStateChanged(BattleState state)
    {
        if (_leverTransform == null) return;

        // Don't animate after battle end
        if (_battleEnded)
        {
            ForceResetToPreparation();
            return;
        }

        // These states leave the lever wherever it currently is.
        if (state is DemonReactionState or DrawChoiceState or RewardDeliveryState or ReturnToPlayerState)
            return;

        // Preparation maps to the preparation rotation. Every other state that reaches this line
        // maps to the action rotation.
        Vector3 targetRotation = state is PreparationState ? _preparationRotation : _turnActionRotation;
        
        // When the lever is already within 0.1° of the target, it is set exactly and no tween is
        // started.
        if (Quaternion.Angle(_leverTransform.localRotation, Quaternion.Euler(targetRotation)) < 0.1f)
        {
            _leverTransform.localRotation = Quaternion.Euler(targetRotation);
            return;
        }

        _leverTransform.DOKill();
        _leverTransform
            .DOLocalRotate(targetRotation, _animationDuration)
            .SetEase(_animationEase);
    }
}
