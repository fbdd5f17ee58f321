/*
 * Scene bootstrapper that runs early, at execution order -100, so its Awake finishes before
 * scripts with the default order. It first initializes the deck managers and then builds the
 * battle services in dependency order: slots, tags, attacks, deaths and target previews. Each
 * service is registered in ServiceLocator. The TagService is kept in a field so it can be disposed
 * when this object is destroyed.
 */
using UnityEngine;

[DefaultExecutionOrder(-100)]
public class GameBootstrapper : MonoBehaviour
{
    [Header("References")]
    [Tooltip("Карта слотов поля (SlotsMap).")]
    [SerializeField] private SlotsMap _slotsMap;

    [Tooltip("Damagable игрока.")]
    [SerializeField] private Damagable _playerDamagable;

    [Tooltip("Damagable врага.")]
    [SerializeField] private Damagable _botDamagable;

    [Tooltip("Менеджер колоды (источник начальных карт).")]
    [SerializeField] private DeckManager _deckManager;

    [Tooltip("Менеджер колод добора/сброса.")]
    [SerializeField] private DiscardPileManager _discardPileManager;

    [Header("Settings")]
    [Tooltip("Задержка между атаками (сек).")]
    [SerializeField] private float _delayBetweenAttacks = 0.3f;

    [Tooltip("Длительность анимации атаки (сек).")]
    [SerializeField] private float _attackAnimationDuration = 0.2f;

    [Tooltip("Длительность анимации перемещения (сек).")]
    [SerializeField] private float _moveAnimationDuration = 0.3f;

    private TagService _tagService;

    private void Awake()
    {
        InitializeDecks();
        RegisterServices();
    }

    private void OnDestroy()
    {
        _tagService?.Dispose();
    }

    /// <summary>
    /// The deck manager is initialized first because the discard pile manager receives it;
    /// unassigned references only produce warnings.
    /// </summary>
    private void InitializeDecks()
    {
        if (_deckManager != null)
        {
            _deckManager.Initialize();
        }
        else
        {
            Debug.LogWarning("GameBootstrapper: DeckManager не назначен в инспекторе!");
        }

        if (_discardPileManager != null)
        {
            _discardPileManager.Initialize(_deckManager);
        }
        else
        {
            Debug.LogWarning("GameBootstrapper: DiscardPileManager не назначен в инспекторе!");
        }
    }

    private void RegisterServices()
    {
        // Clearing first keeps registrations from an earlier bootstrap from staying around.
        ServiceLocator.Clear();

        SlotService slotService = new SlotService(_slotsMap);
        ServiceLocator.Register<ISlotService>(slotService);
        // The slot service is registered under both its interface and its concrete type, so both
        // lookups return the same instance.
        ServiceLocator.Register(typeof(SlotService), slotService);

        TagService tagService = new TagService(slotService, _moveAnimationDuration);
        _tagService = tagService;
        ServiceLocator.Register<ITagService>(tagService);

        // The attack service receives both combatants, the attack timing values and the tag
        // service created just above.
        AttackService attackService = new AttackService(
            slotService,
            _playerDamagable,
            _botDamagable,
            _delayBetweenAttacks,
            _attackAnimationDuration,
            tagService);
        ServiceLocator.Register<IAttackService>(attackService);

        ServiceLocator.Register<IDeathService>(new DeathService(slotService));
        ServiceLocator.Register<ITargetPreviewService>(new TargetPreviewService(slotService, attackService));

        Debug.Log("GameBootstrapper: Все сервисы и колоды инициализированы.");
    }
}
