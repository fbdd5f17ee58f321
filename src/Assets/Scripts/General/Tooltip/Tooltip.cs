/*
 * Forwards this object's serialized text to the scene's TooltipController singleton on show and
 * asks it to hide on hide. A missing controller is logged as a warning on show but ignored
 * silently on hide.
 */
using UnityEngine;

// Триггерный компонент для показа подсказки
public class Tooltip : MonoBehaviour
{
    [Header("Tooltip Data")]
    [UnityEngine.Tooltip("Текст подсказки.")]
    [TextArea(1, 5), SerializeField] private string _tooltipText = "Подсказка";

    public void ShowTooltip() {
        if (TooltipController.Instance == null)
        {
            Debug.LogWarning("TooltipController.Instance is null. Make sure it exists in the scene.", this);
            return;
        }
        TooltipController.Instance.ShowTooltip(_tooltipText);
    }

    public void HideTooltip() {
        if (TooltipController.Instance == null)
            return;
        TooltipController.Instance.HideTooltip();
    }
}
