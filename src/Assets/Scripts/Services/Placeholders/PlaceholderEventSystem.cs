/*
 * Stands in for the node event system with a simple panel. Either a direct StartEvent call or the
 * map's event-started notification fills the title and description, shows the panel and remembers
 * the source node id. Pressing the complete button hides the panel and reports completion for that
 * node. Each UI reference is null-checked on its own, so missing references only skip their part.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class PlaceholderEventSystem : MonoBehaviour, IEventSystem
{
    [Header("UI References")]
    [Tooltip("Панель события.")]
    [SerializeField] private GameObject _panel;
    [Tooltip("Текст заголовка события.")]
    [SerializeField] private TMP_Text _titleText;
    [Tooltip("Текст описания события.")]
    [SerializeField] private TMP_Text _descriptionText;
    [Tooltip("Кнопка завершения события.")]
    [SerializeField] private Button _completeButton;

    /// <summary>
    /// Each start overwrites this, so only the most recently started node is reported as completed.
    /// </summary>
    private string _currentSourceNodeId;

    public bool IsReady => true;

    /// <summary>
    /// The button listener is added once here, while the event subscription follows enable and
    /// disable.
    /// </summary>
    private void Start()
    {
        if (_completeButton != null)
        {
            _completeButton.onClick.AddListener(OnCompleteClicked);
        }

        if (_panel != null)
        {
            _panel.SetActive(false);
        }
    }

    private void OnEnable()
    {
        MapEvents.OnEventStarted += OnEventStarted;
    }

    private void OnDisable()
    {
        MapEvents.OnEventStarted -= OnEventStarted;
    }

    public void StartEvent(string eventId, string sourceNodeId)
    {
        _currentSourceNodeId = sourceNodeId;

        if (_titleText != null)
        {
            // The id "placeholder" gets a generic title; any other id is shown as given.
            _titleText.text = eventId != "placeholder" ? eventId : "Событие (заглушка)";
        }

        if (_descriptionText != null)
        {
            _descriptionText.text = "Неготовый контент. Нажмите кнопку для продолжения.";
        }

        if (_panel != null)
        {
            _panel.SetActive(true);
        }
    }

    private void OnEventStarted(string nodeId, EventType eventType)
    {
        _currentSourceNodeId = nodeId;

        if (_titleText != null)
        {
            _titleText.text = $"Событие: {eventType}";
        }

        if (_descriptionText != null)
        {
            _descriptionText.text = "Заглушка события. Нажмите кнопку для продолжения.";
        }

        if (_panel != null)
        {
            _panel.SetActive(true);
        }
    }

    private void OnCompleteClicked()
    {
        if (_panel != null)
        {
            _panel.SetActive(false);
        }

        // With no source node, the panel still closes but no completion is raised.
        if (!string.IsNullOrEmpty(_currentSourceNodeId))
        {
            MapEvents.InvokeEventCompleted(_currentSourceNodeId);
        }
    }
}
