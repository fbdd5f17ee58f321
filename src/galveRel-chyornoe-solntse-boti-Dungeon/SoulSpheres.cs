using System.Collections.Generic;
using DG.Tweening;
using UnityEngine;

/// <summary>
/// Компонент для отображения душ босса — колонна из сфер.
/// Все дочерние сферы объединяются в один меш для оптимизации.
/// Положение колонны зависит от текущего/максимального здоровья Damagable.
/// 
/// Зависимости:
/// - Damagable юнита назначается в инспекторе или ищется на родителе.
/// - Подписка на событие GameEvents.OnUnitHealthChanged.
/// </summary>
[RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
public class SoulSpheres : MonoBehaviour
{
    // ========== Health Settings ==========
    [Header("References")]
    [Tooltip("Ссылка на Damagable юнита (опционально, если не задан, будет искаться на родителе).")]
    [SerializeField] private Damagable _damagable;

    /// <summary>
    /// Both health values are overwritten from Damagable or the health event on initialization.
    /// Inspector values only matter before that.
    /// </summary>
    [Header("Health Settings")]
    [Tooltip("Текущее здоровье (синхронизируется с Damagable).")]
    [SerializeField] private int _currentHealth = 20;
    [Tooltip("Максимальное здоровье (количество шаров).")]
    [SerializeField] private int _maxHealth = 20;

    // ========== Animation Settings ==========
    [Header("Animation")]
    [Tooltip("Длительность анимации перемещения колонны.")]
    [SerializeField] private float _animDuration = 0.5f;
    [Tooltip("Тип анимации для перемещения.")]
    [SerializeField] private Ease _moveEase = Ease.OutCubic;

    // ========== Internal ==========
    private List<Transform> _spheres = new List<Transform>();
    private float _initialLocalY;       // позиция при полном здоровье
    private float _sphereStep;          // расстояние между центрами сфер по Y
    private Tweener _moveTween;
    private bool _isInitialized;
    private bool _meshesCombined;

    // ========== Unity Methods ==========

    private void Awake()
    {
        // Ищем Damagable в иерархии (на случай если не назначен)
        if (_damagable == null)
            _damagable = GetComponentInParent<Damagable>();

        if (_damagable != null)
        {
            // Subscribed only when a Damagable exists. The event is global, so the handler filters
            // by unit.
            GameEvents.OnUnitHealthChanged += OnUnitHealthChanged;
        }
        else
        {
            Debug.LogWarning("SoulSpheres: Damagable не найден, инициализация отложена.", this);
        }
    }

    private void Start()
    {
        Initialize();
    }

    private void OnDestroy()
    {
        // Removing a handler that was never added is harmless, so this runs even if Awake skipped
        // subscribing.
        GameEvents.OnUnitHealthChanged -= OnUnitHealthChanged;
        _moveTween?.Kill();
        // The combined mesh is created in code and is not released with the object, so it is
        // destroyed here.
        if (_meshesCombined)
            Destroy(GetComponent<MeshFilter>().mesh);
    }

    // ========== Public API ==========

    /// <summary>
    /// Инициализирует колонну сфер: собирает сферы, объединяет их в меш, устанавливает начальную позицию.
    /// Можно вызвать вручную, если инициализация не сработала автоматически.
    /// </summary>
    public void Initialize()
    {
        // Repeat calls do nothing. Initialization happens either here or in the first matching
        // health event, whichever comes first.
        if (_isInitialized) return;
        if (_damagable == null)
        {
            Debug.LogError("SoulSpheres: Damagable не найден, инициализация невозможна.", this);
            return;
        }

        // Собираем сферы
        CollectSpheres();

        // Returning before the flag is set leaves the component uninitialized, so a later health
        // event retries collection.
        if (_spheres.Count == 0)
        {
            Debug.LogError("SoulSpheres: не найдено ни одной дочерней сферы!", this);
            return;
        }

        // Запоминаем начальную локальную Y позицию (будет верхней точкой колонны)
        _initialLocalY = transform.localPosition.y;

        // Синхронизируем здоровье из Damagable
        _currentHealth = _damagable.CurrentHealth;
        // Only the first two spheres set the step, so children must be evenly spaced along Y in
        // child order. A single sphere falls back to 0.5.
        _maxHealth = _damagable.MaxHealth;

        // Вычисляем шаг между сферами
        if (_spheres.Count >= 2)
        {
            // Если есть несколько сфер, шаг = разнице их локальных Y
            _sphereStep = Mathf.Abs(_spheres[1].localPosition.y - _spheres[0].localPosition.y);
        }
        else
        {
            // Если сфера одна, используем фиксированный шаг
            _sphereStep = 0.5f;
        }

        // Объединяем меши
        CombineMeshes();

        // Устанавливаем начальную позицию без анимации
        UpdatePosition(animate: false);

        // Set last so that any early return above keeps the component retryable.
        _isInitialized = true;
    }

    // ========== Private Methods ==========

    /// <summary>
    /// Собирает все дочерние сферы в список _spheres.
    /// </summary>
    private void CollectSpheres()
    {
        // Cleared so that collecting again after a failed attempt does not duplicate entries.
        _spheres.Clear();
        foreach (Transform child in transform)
        {
            // Проверяем, что у ребёнка есть MeshRenderer и MeshFilter
            MeshRenderer renderer = child.GetComponent<MeshRenderer>();
            MeshFilter filter = child.GetComponent<MeshFilter>();
            // Children without a renderer, filter or mesh are skipped. They are neither combined
            // nor destroyed.
            if (renderer != null && filter != null && filter.sharedMesh != null)
                _spheres.Add(child);
        }
    }

    /// <summary>
    /// Объединяет все дочерние сферы в один меш для оптимизации.
    /// </summary>
    private void CombineMeshes()
    {
        // Combining runs only once, because the source children are destroyed afterwards.
        if (_meshesCombined) return;
        if (_spheres.Count == 0) return;

        // Получаем компоненты родителя
        MeshFilter parentFilter = GetComponent<MeshFilter>();
        MeshRenderer parentRenderer = GetComponent<MeshRenderer>();
        if (parentFilter == null || parentRenderer == null)
        {
            Debug.LogError("SoulSpheres: отсутствует MeshFilter или MeshRenderer на родителе!", this);
            return;
        }

        // Берём меш и материал у первой сферы
        Mesh firstMesh = _spheres[0].GetComponent<MeshFilter>().sharedMesh;
        // Every sphere is drawn with the first sphere's mesh and material. Their own meshes and
        // materials are ignored.
        Material material = _spheres[0].GetComponent<MeshRenderer>().sharedMaterial;
        if (firstMesh == null)
        {
            Debug.LogError("SoulSpheres: у первой сферы отсутствует меш!", this);
            return;
        }

        // Собираем инстансы для CombineMeshes
        CombineInstance[] combine = new CombineInstance[_spheres.Count];
        for (int i = 0; i < _spheres.Count; i++)
        {
            Transform sphere = _spheres[i];
            // Rotation is dropped and only local position and scale are kept. The result is in
            // this object's local space, so spheres stay where the children were.
            Matrix4x4 matrix = Matrix4x4.TRS(sphere.localPosition, Quaternion.identity, sphere.localScale);
            combine[i].mesh = firstMesh;          // предполагаем одинаковый меш у всех сфер
            combine[i].transform = matrix;
        }

        // Создаём объединённый меш
        Mesh combinedMesh = new Mesh();
        // Merging into one submesh lets the single material below cover every sphere.
        combinedMesh.CombineMeshes(combine, mergeSubMeshes: true, useMatrices: true);

        // Применяем к родителю
        parentFilter.mesh = combinedMesh;
        parentRenderer.material = material;
        // The renderer is switched on explicitly in case it was disabled before the spheres were
        // combined.
        parentRenderer.enabled = true;

        // Удаляем исходные дочерние сферы
        for (int i = _spheres.Count - 1; i >= 0; i--)
        {
            // Destroy takes effect at the end of the frame, and null entries are skipped.
            if (_spheres[i] != null)
                Destroy(_spheres[i].gameObject);
        }
        // The transforms are gone, so from here the step and start Y are the only record of the
        // spheres.
        _spheres.Clear();

        _meshesCombined = true;
        Debug.Log($"SoulSpheres: объединено {combine.Length} сфер в один меш.");
    }

    /// <summary>
    /// Обновляет позицию колонны в зависимости от текущего и максимального здоровья.
    /// </summary>
    /// <param name="animate">True — анимировать перемещение, False — установить мгновенно.</param>
    private void UpdatePosition(bool animate)
    {
        // Nothing moves until the mesh has been combined.
        if (!_meshesCombined) return; // нет меша — нечего двигать

        // Рассчитываем смещение
        // При полном здоровье (current == max) смещение = 0
        // При неполном: смещение = (max - current) * step
        float offset = (_maxHealth - _currentHealth) * _sphereStep;
        // Lower health sinks the column. With max 20, current 15 and step 0.5, the offset is 2.5
        // below the full-health Y.
        float targetLocalY = _initialLocalY - offset;

        // A zero or negative duration snaps to the target instead of tweening.
        if (animate && _animDuration > 0f)
        {
            // Останавливаем предыдущую анимацию, если есть
            _moveTween?.Kill();

            // Создаём твин перемещения
            _moveTween = transform.DOLocalMoveY(targetLocalY, _animDuration)
                .SetEase(_moveEase);
        }
        else
        {
            // Мгновенное перемещение
            Vector3 newLocalPos = transform.localPosition;
            newLocalPos.y = targetLocalY;
            transform.localPosition = newLocalPos;
        }
    }

    // ========== Event Handler ==========

    /// <summary>
    /// Обработчик события изменения здоровья юнита.
    /// </summary>
    private void OnUnitHealthChanged(Damagable unit, int currentHealth, int maxHealth)
    {
        // Events for other units are ignored.
        if (unit != _damagable) return;

        // Если ещё не инициализированы — инициализируем сейчас и пропускаем анимацию
        if (!_isInitialized)
        {
            // This path mirrors Initialize but takes health from the event arguments rather than
            // from Damagable.
            _currentHealth = currentHealth;
            _maxHealth = maxHealth;
            
            // Собираем сферы заново, так как они могли появиться позже
            CollectSpheres();
            if (_spheres.Count == 0)
            {
                Debug.LogError("SoulSpheres: не найдено ни одной дочерней сферы!", this);
                return;
            }
            // The Y at this moment becomes the full-health top, so any earlier movement is baked
            // in.
            _initialLocalY = transform.localPosition.y;
            if (_spheres.Count >= 2)
            {
                _sphereStep = Mathf.Abs(_spheres[1].localPosition.y - _spheres[0].localPosition.y);
            }
            else
            {
                _sphereStep = 0.5f;
            }
            CombineMeshes();
            UpdatePosition(animate: false);
            _isInitialized = true;
            // The first event only sets the position, with no animation.
            return;
        }

        _currentHealth = currentHealth;
        _maxHealth = maxHealth;
        // Later events tween toward the new health.
        UpdatePosition(animate: true);
    }
}
