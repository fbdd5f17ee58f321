/*
 * Binds three sliders to AudioManager's music, effects and voice volume multipliers, each in the
 * 0–1 range. Awake finds or clones the voice slider and label, and disables the component if any
 * slider is still missing. It then repositions the rows into three bands and pushes the current
 * multipliers into the sliders and back to the manager, using 0.33 when there is no manager.
 * OnEnable and OnDisable attach and detach the value-changed handlers, so slider moves reach
 * AudioManager only while the component is enabled.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>
/// Отдельно управляет громкостью музыки, эффектов и голосов.
/// Скрипт сам добавляет слайдер голоса, если в сцене остались старые два слайдера.
/// </summary>
public sealed class SoundSettingsUI : MonoBehaviour
{
    /// <summary>
    /// Used for every channel when AudioManager.Instance is null during Awake.
    /// </summary>
    private const float DefaultMultiplier = 0.33f;

    [Header("Sliders")]
    [SerializeField] private Slider _musicSlider;
    [SerializeField] private Slider _sfxSlider;
    /// <summary>
    /// May be left empty; it is then found by the name VoiceSlider or cloned from the effects
    /// slider.
    /// </summary>
    [SerializeField] private Slider _voiceSlider;

    /// <summary>
    /// Runtime-cached voice label.
    /// </summary>
    private TextMeshProUGUI _voiceLabel;

    private void Awake()
    {
        ResolveOrCreateVoiceControls();

        if (_musicSlider == null || _sfxSlider == null || _voiceSlider == null)
        {
            Debug.LogError("[SoundSettingsUI] Music, SFX and voice sliders must be assigned.", this);
            enabled = false;
            return;
        }

        ApplyThreeRowLayout();
        ConfigureSlider(_musicSlider);
        ConfigureSlider(_sfxSlider);
        ConfigureSlider(_voiceSlider);

        // Reads the stored multipliers first so the sliders open showing them.
        float musicMultiplier = AudioManager.Instance != null ? AudioManager.Instance.MusicVolumeMultiplier : DefaultMultiplier;
        float sfxMultiplier = AudioManager.Instance != null ? AudioManager.Instance.SfxVolumeMultiplier : DefaultMultiplier;
        float voiceMultiplier = AudioManager.Instance != null ? AudioManager.Instance.VoiceVolumeMultiplier : DefaultMultiplier;

        // SetValueWithoutNotify avoids firing onValueChanged; the Apply calls below still send
        // each value to AudioManager once.
        _musicSlider.SetValueWithoutNotify(musicMultiplier);
        _sfxSlider.SetValueWithoutNotify(sfxMultiplier);
        _voiceSlider.SetValueWithoutNotify(voiceMultiplier);
        ApplyMusicMultiplier(musicMultiplier);
        ApplySfxMultiplier(sfxMultiplier);
        ApplyVoiceMultiplier(voiceMultiplier);
    }

    private void OnEnable()
    {
        if (_musicSlider == null || _sfxSlider == null || _voiceSlider == null)
        {
            return;
        }

        // Added here and removed in OnDisable, so the handlers never double up across enable
        // cycles.
        _musicSlider.onValueChanged.AddListener(OnMusicVolumeChanged);
        _sfxSlider.onValueChanged.AddListener(OnSfxVolumeChanged);
        _voiceSlider.onValueChanged.AddListener(OnVoiceVolumeChanged);
    }

    private void OnDisable()
    {
        if (_musicSlider == null || _sfxSlider == null || _voiceSlider == null)
        {
            return;
        }

        _musicSlider.onValueChanged.RemoveListener(OnMusicVolumeChanged);
        _sfxSlider.onValueChanged.RemoveListener(OnSfxVolumeChanged);
        _voiceSlider.onValueChanged.RemoveListener(OnVoiceVolumeChanged);
    }

    private void OnMusicVolumeChanged(float value)
    {
        ApplyMusicMultiplier(value);
    }

    private void OnSfxVolumeChanged(float value)
    {
        ApplySfxMultiplier(value);
    }

    private void OnVoiceVolumeChanged(float value)
    {
        ApplyVoiceMultiplier(value);
    }

    /// <summary>
    /// Static and null-checked, so slider changes do nothing while AudioManager.Instance is null.
    /// </summary>
    private static void ApplyMusicMultiplier(float value)
    {
        if (AudioManager.Instance != null)
        {
            AudioManager.Instance.SetMusicVolumeMultiplier(value);
        }
    }

    private static void ApplySfxMultiplier(float value)
    {
        if (AudioManager.Instance != null)
        {
            AudioManager.Instance.SetSfxVolumeMultiplier(value);
        }
    }

    private static void ApplyVoiceMultiplier(float value)
    {
        if (AudioManager.Instance != null)
        {
            AudioManager.Instance.SetVoiceVolumeMultiplier(value);
        }
    }

    /// <summary>
    /// Example: a panel with only music and effects sliders gets a VoiceSlider cloned beside the
    /// effects slider and a VoiceLabel cloned from EffectsLabel with its text replaced.
    /// </summary>
    private void ResolveOrCreateVoiceControls()
    {
        if (_voiceSlider == null)
        {
            _voiceSlider = transform.Find("VoiceSlider")?.GetComponent<Slider>();
        }

        _voiceLabel = transform.Find("VoiceLabel")?.GetComponent<TextMeshProUGUI>();
        if (_voiceSlider != null && _voiceLabel != null)
        {
            return;
        }

        if (_sfxSlider == null)
        {
            return;
        }

        Transform parent = _sfxSlider.transform.parent;
        if (_voiceSlider == null)
        {
            GameObject voiceSliderObject = Instantiate(_sfxSlider.gameObject, parent, false);
            voiceSliderObject.name = "VoiceSlider";
            _voiceSlider = voiceSliderObject.GetComponent<Slider>();
            // Clears script-added listeners on the clone's event; OnEnable then attaches the voice
            // handler.
            _voiceSlider.onValueChanged.RemoveAllListeners();
        }

        if (_voiceLabel == null)
        {
            TextMeshProUGUI effectsLabel = parent.Find("EffectsLabel")?.GetComponent<TextMeshProUGUI>();
            // Without an EffectsLabel, the voice slider still exists but gets no label.
            if (effectsLabel == null)
            {
                return;
            }

            GameObject voiceLabelObject = Instantiate(effectsLabel.gameObject, parent, false);
            voiceLabelObject.name = "VoiceLabel";
            _voiceLabel = voiceLabelObject.GetComponent<TextMeshProUGUI>();
            _voiceLabel.text = "ГОЛОС";
        }
    }

    /// <summary>
    /// Stacks the rows top to bottom as effects, voice and music by changing only vertical anchors;
    /// for example, the voice slider fills 33%–40% of the parent height.
    /// </summary>
    private void ApplyThreeRowLayout()
    {
        RectTransform effectsLabel = transform.Find("EffectsLabel") as RectTransform;
        RectTransform musicLabel = transform.Find("MusicLabel") as RectTransform;

        SetVerticalAnchors(effectsLabel, 0.73f, 0.83f);

        SetVerticalAnchors(_sfxSlider.transform as RectTransform, 0.62f, 0.69f);
        SetVerticalAnchors(_voiceLabel != null ? _voiceLabel.rectTransform : null, 0.44f, 0.54f);
        SetVerticalAnchors(_voiceSlider.transform as RectTransform, 0.33f, 0.40f);
        SetVerticalAnchors(musicLabel, 0.15f, 0.25f);
        SetVerticalAnchors(_musicSlider.transform as RectTransform, 0.04f, 0.11f);
    }

    /// <summary>
    /// Zeroing anchoredPosition and sizeDelta makes the rect fill exactly the area between its
    /// anchors; null rects are skipped.
    /// </summary>
    private static void SetVerticalAnchors(RectTransform rect, float minY, float maxY)
    {
        if (rect == null)
        {
            return;
        }

        rect.anchorMin = new Vector2(rect.anchorMin.x, minY);
        rect.anchorMax = new Vector2(rect.anchorMax.x, maxY);
        rect.anchoredPosition = Vector2.zero;
        rect.sizeDelta = Vector2.zero;
    }

    /// <summary>
    /// Sets the continuous 0–1 range that the volume multipliers use.
    /// </summary>
    private static void ConfigureSlider(Slider slider)
    {
        if (slider == null)
        {
            return;
        }

        slider.minValue = 0f;
        slider.maxValue = 1f;
        slider.wholeNumbers = false;
    }
}
