/*
 * Defines section templates. Each asset holds a template kind, technical name, slot labels, a
 * visited count and a set of recipes that pair slots with event types. GetRandomRecipe picks one
 * recipe using the supplied rng.
 */
using System;
using UnityEngine;

[Serializable]
public class EventRecipe
{
    [Tooltip("Слоты шаблона (a/b/c/d).")]
    public string[] Slots;

    [Tooltip("Типы событий для каждого слота.")]
    public EventType[] EventTypes;
}

/// <summary>
/// ScriptableObject — шаблон секции.
/// </summary>
[CreateAssetMenu(fileName = "SectionTemplate", menuName = "MapSystem/SectionTemplate")]
public class SectionTemplateSO : ScriptableObject
{
    [Tooltip("Тип шаблона секции.")]
    [SerializeField] private SectionTemplate _template;

    [Tooltip("Техническое имя шаблона.")]
    [SerializeField] private string _technicalName;

    [Tooltip("Слоты шаблона (a/b/c/d).")]
    [SerializeField] private string[] _slots;

    [Tooltip("Количество посещённых событий в секции.")]
    [SerializeField] private int _visitedCount;

    [Tooltip("Рецепты событий для шаблона.")]
    [SerializeField] private EventRecipe[] _recipes;

    public SectionTemplate Template => _template;
    public string TechnicalName => _technicalName;
    public string[] Slots => _slots;
    public int VisitedCount => _visitedCount;
    public EventRecipe[] Recipes => _recipes;

    /// <summary>
    /// Example: a visited count of 2 or more makes IsDeep true, while 0 or 1 leaves it false.
    /// </summary>
    public bool IsDeep => VisitedCount > 1;
    public EventRecipe GetRandomRecipe(Func<float> rng)
    {
        if (Recipes == null || Recipes.Length == 0)
        {
            return null;
        }

        // This uses the same clamp as EventPoolSO: an rng result of 1 maps to the last recipe
        // instead of indexing past the end. Example: with 4 recipes and rng 0.5, floor(2.0) = 2.
        var index = Mathf.FloorToInt(rng() * Recipes.Length);
        return Recipes[Mathf.Clamp(index, 0, Recipes.Length - 1)];
    }
}
