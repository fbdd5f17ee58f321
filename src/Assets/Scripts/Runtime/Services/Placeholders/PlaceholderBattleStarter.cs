/*
 * Stands in for the combat system by declaring every battle won. When the map's battle-started or
 * boss-started events fire, it waits _autoWinDelay seconds in a coroutine and then raises battle
 * won. Direct calls to StartBattle and StartBossBattle raise battle won immediately, with no
 * delay. The event subscriptions exist only while the component is enabled.
 */
using UnityEngine;

public class PlaceholderBattleStarter : MonoBehaviour, ICombatSystem
{
    [Tooltip("Задержка автопобеды в секундах.")]
    [SerializeField] private float _autoWinDelay = 0.5f;

    public bool IsReady => true;

    private void OnEnable()
    {
        MapEvents.OnBattleStarted += OnBattleStarted;
        MapEvents.OnBossStarted += OnBossStarted;
    }

    private void OnDisable()
    {
        MapEvents.OnBattleStarted -= OnBattleStarted;
        MapEvents.OnBossStarted -= OnBossStarted;
    }

    public void StartBattle(int battleIndex)
    {
        MapEvents.InvokeBattleWon();
    }

    public void StartBossBattle()
    {
        MapEvents.InvokeBattleWon();
    }

    private void OnBattleStarted(int battleIndex)
    {
        Debug.Log($"[PlaceholderBattle] Бой {battleIndex} начат (победа через {_autoWinDelay}с)");
        StartCoroutine(AutoWinCoroutine());
    }

    private void OnBossStarted()
    {
        Debug.Log($"[PlaceholderBattle] БОСС начат (победа через {_autoWinDelay}с)");
        StartCoroutine(AutoWinCoroutine());
    }

    private System.Collections.IEnumerator AutoWinCoroutine()
    {
        yield return new WaitForSeconds(_autoWinDelay);
        MapEvents.InvokeBattleWon();
    }
}
