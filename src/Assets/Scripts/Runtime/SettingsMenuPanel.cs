/*
 * Runs a settings panel whose only page is a sound page, opened by toggling it from the sound
 * category button, whose label color marks it as selected. Each enable resets the panel to its
 * category list. Opening and closing go through a transition component when one is assigned;
 * otherwise the panel hides the main menu buttons itself and restores them on disable. Awake finds
 * the sound button and its original label color once, so the color can be restored later.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class SettingsMenuPanel : MonoBehaviour
{
    [SerializeField] private GameObject[] _mainMenuButtons;
    [SerializeField] private GameObject[] _categoryObjects;
    [SerializeField] private GameObject _soundPage;
    [SerializeField] private SettingsMenuTransition _transition;

    [Header("Selected Category")]
    [SerializeField] private Color _selectedCategoryLabelColor = new Color32(167, 167, 210, 255);

    private Button _soundButton;
    private TextMeshProUGUI _soundButtonLabel;
    private Color _soundButtonLabelColor;
    private bool _soundButtonResolved;

    private void Awake()
    {
        ResolveSoundButton();
        HideLegacySoundBackButton();
    }

    private void OnEnable()
    {
        ShowCategories();
        // Without a transition, the main menu buttons are hidden here and shown again in
        // OnDisable.
        if (_transition != null)
            _transition.Open();
        else
            SetMainButtonsActive(false);
    }

    private void OnDisable()
    {
        if (_soundPage != null)
            _soundPage.SetActive(false);

        SetSoundCategorySelected(false);
        // Leaves the panel in its category state, so the next enable starts from the same layout.
        SetCategoryObjectsActive(true);

        if (_transition != null)
            _transition.HandlePanelDisabled();
        else
        {
            SetMainButtonsActive(true);

            // The search includes inactive objects, so a start menu dropdown that is currently
            // hidden still gets reset.
            StartMenuDropdown startMenuDropdown = FindFirstObjectByType<StartMenuDropdown>(FindObjectsInactive.Include);
            if (startMenuDropdown != null)
                startMenuDropdown.ResetMenuImmediately();
        }
    }

    public void OpenSoundPage()
    {
        if (_soundPage == null)
            return;

        // Pressing the sound button again closes the page and clears the highlight, so it works as
        // a toggle.
        bool shouldOpen = !_soundPage.activeSelf;
        SetCategoryObjectsActive(true);
        _soundPage.SetActive(shouldOpen);
        SetSoundCategorySelected(shouldOpen);
    }

    public void ShowCategories()
    {
        if (_soundPage != null)
            _soundPage.SetActive(false);

        SetSoundCategorySelected(false);
        SetCategoryObjectsActive(true);
    }

    public void RequestCloseSettings()
    {
        if (_transition != null)
            _transition.Close();
        else
            gameObject.SetActive(false);
    }

    private void SetMainButtonsActive(bool isActive)
    {
        if (_mainMenuButtons == null)
            return;

        foreach (GameObject button in _mainMenuButtons)
        {
            if (button != null)
                button.SetActive(isActive);
        }
    }

    private void SetCategoryObjectsActive(bool isActive)
    {
        if (_categoryObjects == null)
            return;

        foreach (GameObject categoryObject in _categoryObjects)
        {
            if (categoryObject != null)
                categoryObject.SetActive(isActive);
        }
    }

    private void ResolveSoundButton()
    {
        if (_soundButtonResolved)
            return;

        // Falls back to the panel's own transform when no SettingsContentRoot child exists; Find
        // looks only one level down.
        Transform contentRoot = transform.Find("SettingsContentRoot") ?? transform;
        _soundButton = contentRoot.Find("SoundBTN")?.GetComponent<Button>();
        _soundButtonLabel = _soundButton?.GetComponentInChildren<TextMeshProUGUI>(true);
        if (_soundButtonLabel != null)
            _soundButtonLabelColor = _soundButtonLabel.color;

        // The lookup runs only once, so a button added later is never found and its label is never
        // recolored.
        _soundButtonResolved = true;
    }

    private void SetSoundCategorySelected(bool selected)
    {
        // Resolving here covers calls that run before Awake has done it.
        ResolveSoundButton();

        if (_soundButtonLabel != null)
            _soundButtonLabel.color = selected ? _selectedCategoryLabelColor : _soundButtonLabelColor;
    }

    private void HideLegacySoundBackButton()
    {
        Transform legacyBackButton = _soundPage != null ? _soundPage.transform.Find("SoundBackBTN") : null;
        if (legacyBackButton == null)
            return;

        // The button is deactivated first because Destroy takes effect only at the end of the
        // frame; outside play mode it is only hidden.
        legacyBackButton.gameObject.SetActive(false);

        if (Application.isPlaying)
            Destroy(legacyBackButton.gameObject);
    }
}
