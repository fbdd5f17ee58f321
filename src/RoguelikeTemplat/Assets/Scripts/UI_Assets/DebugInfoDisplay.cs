/*
 * Shows the current turn number and the last advanced bot module in two optional TextMeshPro
 * labels. It follows the static GameEvents events only while the component is enabled.
 */
using UnityEngine;
using TMPro;

/// <summary>
/// Упрощенный класс для отображения отладочной информации (номер хода и модуль бота)
/// через GameEvents и TextMeshPro.
/// </summary>
public class DebugInfoDisplay : MonoBehaviour
{
    [Header("UI References")]
    [Tooltip("Текст для отображения номера хода.")]
    [SerializeField] private TMP_Text _turnText;
    
    [Tooltip("Текст для отображения названия модуля бота.")]
    [SerializeField] private TMP_Text _moduleText;

    [Header("Formatting")]
    [Tooltip("Формат строки для хода (подставляется номер).")]
    [SerializeField] private string _turnFormat = "Ход: {0}";
    
    [Tooltip("Текст, отображаемый, если модуль не активен.")]
    [SerializeField] private string _moduleDefaultText = "Модуль: —";

    private void OnEnable()
    {
        // Each subscription here has a matching removal in OnDisable. Without it, the static
        // events would keep calling a disabled or destroyed display.
        GameEvents.OnTurnChanged += OnTurnChanged;
        GameEvents.OnModuleAdvanced += OnModuleAdvanced;
        
        // Инициализируем начальное состояние
        UpdateTurnText(0);
        UpdateModuleText(null);
    }

    private void OnDisable()
    {
        GameEvents.OnTurnChanged -= OnTurnChanged;
        GameEvents.OnModuleAdvanced -= OnModuleAdvanced;
    }

    private void OnTurnChanged(int turnNumber)
    {
        UpdateTurnText(turnNumber);
    }

    /// <summary>
    /// The intensity value is ignored; only the module is shown.
    /// </summary>
    private void OnModuleAdvanced(TurnsModule module, int intensity)
    {
        UpdateModuleText(module);
    }

    private void UpdateTurnText(int turnNumber)
    {
        if (_turnText != null)
        {
            // For example, "Ход: {0}" with 5 gives "Ход: 5". A format with stray braces throws
            // FormatException.
            _turnText.text = string.Format(_turnFormat, turnNumber);
        }
    }

    private void UpdateModuleText(TurnsModule module)
    {
        // A null label lets either display be left out.
        if (_moduleText == null) return;

        if (module != null)
        {
            // The fixed prefix is used for any non-null module. The default text appears only when
            // null is passed, as on enable.
            _moduleText.text = $"Модуль бота: {module.name}";
        }
        else
        {
            _moduleText.text = _moduleDefaultText;
        }
    }
}
