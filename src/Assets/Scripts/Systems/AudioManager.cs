/*
 * Runs a single persistent audio controller that plays one music track at a time with fades, plays
 * overlapping sound effects on a growing pool of AudioSources, and rotates dialogue typing blips
 * over a fixed set of extra sources. Volume sliders are multiplied by their multipliers, then sent
 * to mixer parameters in decibels and to the sources' mute flags. All music actions share one
 * coroutine slot, so starting one cancels the one before. Each sound effect gets its own end-fade
 * coroutine, kept in a dictionary that also marks its source as busy. It also adds a UIButtonSfx
 * to any Button that lacks one, on every scene load and once per real-time second.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Runs this Awake before other scripts' Awake at default order, so Instance is already set when
/// they look it up.
/// </summary>
[DefaultExecutionOrder(-1000)]
public class AudioManager : MonoBehaviour
{
    private const string MusicVolumeParameter = "MusicVolume";
    private const string SfxVolumeParameter = "SfxVolume";
    /// <summary>
    /// Used when the normalized volume is 0, where Log10 has no finite value.
    /// </summary>
    private const float MinimumVolumeInDecibels = -80f;
    /// <summary>
    /// Starting value of the music, SFX and voice multipliers, so the effective music volume starts
    /// at 0.33 × _musicVolume.
    /// </summary>
    private const float DefaultVolumeMultiplier = 0.33f;
    /// <summary>
    /// Number of dialogue typing sources, which are created together and used in turn.
    /// </summary>
    private const int DialogueTypingVoiceCount = 3;

    [Header("Audio Sources")]
    [SerializeField] private AudioSource _musicSource;
    [SerializeField] private AudioSource _sfxSource;

    [Header("Audio Mixer")]
    [SerializeField] private AudioMixer _audioMixer;

    [Header("Music Settings")]
    [SerializeField, Range(0f, 1f)] private float _musicVolume = 1f;
    [SerializeField, Range(0f, 3f)] private float _musicFadeOutDuration = 0.5f;
    /// <summary>
    /// Caps a non-looping track's fade at this share of its remaining time: with 1 s left, 1 × 0.35
    /// = 0.35 s beats the 0.5 s default.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float _maximumMusicFadeRatio = 0.35f;
    [SerializeField, Range(0.5f, 1.5f)] private float _musicPitch = 1f;

    [Header("SFX Settings")]
    [SerializeField, Range(0f, 1f)] private float _sfxVolume = 1f;
    [SerializeField, Range(0f, 3f)] private float _sfxFadeOutDuration = 0.3f;
    /// <summary>
    /// A 0.4 s clip fades for min(0.3, 0.4 × 0.6 = 0.24) = 0.24 s after a 0.16 s wait.
    /// </summary>
    [SerializeField, Range(0f, 1f)] private float _maximumSfxFadeRatio = 0.6f;
    [SerializeField, Range(0.5f, 1.5f)] private float _sfxPitch = 1f;

    [Header("UI SFX")]
    [SerializeField] private AudioClip _uiHoverSound;
    [SerializeField] private AudioClip _uiClickSound;

    public static AudioManager Instance { get; private set; }

    public float MusicVolume => _musicVolume;
    public float SfxVolume => _sfxVolume;
    public float MusicVolumeMultiplier => _musicVolumeMultiplier;
    public float SfxVolumeMultiplier => _sfxVolumeMultiplier;
    public float VoiceVolumeMultiplier => _voiceVolumeMultiplier;

    /// <summary>
    /// Starts with _sfxSource and grows whenever every entry is busy. Entries are never removed.
    /// </summary>
    private readonly List<AudioSource> _sfxSourcePool = new List<AudioSource>();
    private readonly List<AudioSource> _dialogueTypingSources = new List<AudioSource>();
    /// <summary>
    /// Remembers each typing source's last volume scale, so ApplyVoiceVolume can rebuild its volume
    /// after the voice multiplier changes.
    /// </summary>
    private readonly Dictionary<AudioSource, float> _dialogueTypingVolumeScales = new Dictionary<AudioSource, float>();
    /// <summary>
    /// A source is busy exactly while it is a key here. ReleaseSfxSource removes it, which frees
    /// the source for reuse.
    /// </summary>
    private readonly Dictionary<AudioSource, Coroutine> _activeSfx = new Dictionary<AudioSource, Coroutine>();

    /// <summary>
    /// The single running music coroutine, or null. BeginMusicRoutine and CancelMusicRoutine keep
    /// at most one alive.
    /// </summary>
    private Coroutine _musicRoutine;
    private int _nextDialogueTypingSource;
    /// <summary>
    /// Set as soon as a pause fade starts, before the source is actually paused, so a later resume
    /// can tell a pause is under way.
    /// </summary>
    private bool _musicIsPaused;
    /// <summary>
    /// Baseline volumes read from the sources in Awake. Fades drive source.volume towards 0, and
    /// release or resume puts it back to these values.
    /// </summary>
    private float _musicSourceVolume = 1f;
    private float _sfxSourceVolume = 1f;
    private float _musicVolumeMultiplier = DefaultVolumeMultiplier;
    private float _sfxVolumeMultiplier = DefaultVolumeMultiplier;
    private float _voiceVolumeMultiplier = DefaultVolumeMultiplier;

    private void Awake()
    {
        // A duplicate destroys its whole GameObject. Its OnDestroy then returns early, because
        // Instance is not this.
        if (Instance != null && Instance != this)
        {
            Destroy(gameObject);
            return;
        }

        Instance = this;
        DontDestroyOnLoad(gameObject);

        // Read before ApplyInspectorSettings runs, so the baseline is the volume set on the source
        // itself.
        if (_musicSource != null)
        {
            _musicSourceVolume = _musicSource.volume;
        }

        if (_sfxSource != null)
        {
            _sfxSourceVolume = _sfxSource.volume;
            _sfxSourcePool.Add(_sfxSource);
        }

        ApplyInspectorSettings();

        SceneManager.sceneLoaded += OnSceneLoaded;
        // Polls in real time, so it keeps running when timeScale is 0 and also catches buttons
        // created after a scene load.
        StartCoroutine(RegisterUiButtonsPeriodically());
    }

    private void OnValidate()
    {
        // Runs on inspector edits in the editor, possibly before Awake has filled the pools, which
        // is why ApplyInspectorSettings checks sources for null.
        ApplyInspectorSettings();
    }

    private void Start()
    {
        // Duplicates that are being destroyed skip this.
        if (Instance != this) return;
        ApplyInspectorSettings();
    }

    private void OnDestroy()
    {
        if (Instance != this)
        {
            return;
        }

        // Unhooks the static scene event, so it no longer calls into a destroyed instance.
        SceneManager.sceneLoaded -= OnSceneLoaded;
        Instance = null;
    }

    public void PlayMusic(AudioClip clip, bool loop = true, bool restart = false)
    {
        if (clip == null || _musicSource == null)
        {
            return;
        }

        // Asking again for the current clip without restart resumes it if paused and does nothing
        // if it is playing. A clip that has stopped falls through and starts over.
        if (_musicSource.clip == clip && !restart)
        {
            if (_musicIsPaused)
            {
                ResumeMusic();
                return;
            }

            if (_musicSource.isPlaying)
            {
                return;
            }
        }

        BeginMusicRoutine(TransitionToMusic(clip, loop));
    }

    public void StopMusic()
    {
        if (_musicSource == null)
        {
            return;
        }

        // A paused source isn't playing, so StopMusicSmoothly skips the fade and releases it at
        // once.
        _musicIsPaused = false;
        BeginMusicRoutine(StopMusicSmoothly());
    }

    public void PauseMusic()
    {
        if (_musicSource == null || !_musicSource.isPlaying || _musicIsPaused)
        {
            return;
        }

        // Set before the fade so that PauseMusicSmoothly can check it once the fade ends.
        // ResumeMusic during the fade sees it and cancels the fade.
        _musicIsPaused = true;
        BeginMusicRoutine(PauseMusicSmoothly());
    }

    public void ResumeMusic()
    {
        if (_musicSource == null || _musicSource.clip == null || !_musicIsPaused)
        {
            return;
        }

        CancelMusicRoutine();

        // If the pause fade was cancelled before Pause() ran, the source is still playing and
        // needs no UnPause.
        if (!_musicSource.isPlaying)
        {
            _musicSource.UnPause();
        }

        _musicSource.volume = _musicSourceVolume;
        _musicIsPaused = false;

        // Cancelling the routine also stopped any end-of-track monitor, so a non-looping track
        // needs a new one.
        if (!_musicSource.loop)
        {
            BeginMusicRoutine(MonitorMusicEnd(_musicSource.clip));
        }
    }

    public void PlaySfx(AudioClip clip, float volumeScale = 1f)
    {
        if (clip == null || _sfxSource == null)
        {
            return;
        }

        AudioSource source = GetAvailableSfxSource();
        // Measured with the chosen source's current pitch, which ApplyInspectorSettings sets to
        // _sfxPitch. PlaySfx itself doesn't set pitch.
        float playbackDuration = GetPlaybackDuration(source, clip);

        source.clip = clip;
        source.loop = false;
        // Only the per-call scale is applied here. The SFX slider and multiplier reach these
        // sources through the mixer and the mute flag.
        source.volume = _sfxSourceVolume * Mathf.Clamp01(volumeScale);
        source.Play();

        // Storing the coroutine marks the source busy until ReleaseSfxSource runs.
        _activeSfx[source] = StartCoroutine(FadeSfxAtEnd(source, playbackDuration));
    }

    public void PlayDialogueTypingSfx(
        AudioClip clip,
        float volumeScale = 1f,
        float pitchScale = 1f)
    {
        if (clip == null || _sfxSource == null)
        {
            return;
        }

        // Taken in turn. A reused source is stopped first, so the fourth rapid blip cuts off the
        // first.
        AudioSource source = GetNextDialogueTypingSource();
        float normalizedVolumeScale = Mathf.Clamp01(volumeScale);

        _dialogueTypingVolumeScales[source] = normalizedVolumeScale;
        source.Stop();
        source.clip = clip;
        source.loop = false;
        // Example: a baseline of 1 × scale 0.8 × voice multiplier 0.33 gives 0.264.
        source.volume = _sfxSourceVolume * normalizedVolumeScale * _voiceVolumeMultiplier;
        // pitchScale is floored at 0.01, then the product is clamped to [0.01, 3]. For example,
        // _sfxPitch 1.2 × 2 = 2.4.
        source.pitch = Mathf.Clamp(
            _sfxPitch * Mathf.Max(0.01f, pitchScale),
            0.01f,
            3f);
        source.Play();
    }

    public void StopDialogueTypingSfx()
    {
        foreach (AudioSource typingSource in _dialogueTypingSources)
        {
            if (typingSource == null)
            {
                continue;
            }

            typingSource.Stop();
            typingSource.clip = null;
            // Restores the baseline volume and pitch, but keeps the stored volume scales.
            typingSource.volume = _sfxSourceVolume;
            typingSource.pitch = _sfxPitch;
        }

        // The next blip starts again from the first typing source.
        _nextDialogueTypingSource = 0;
    }

    public void PlayUiHoverSound()
    {
        PlaySfx(_uiHoverSound, 0.5f);
    }

    public void PlayUiClickSound()
    {
        PlaySfx(_uiClickSound, 1f);
    }

    public void StopAllSfx()
    {
        // Typing sources are cut off at once rather than faded.
        StopDialogueTypingSfx();

        if (_activeSfx.Count == 0)
        {
            return;
        }

        // The keys are copied first, because releasing or reassigning entries changes the
        // dictionary while the loop runs.
        AudioSource[] activeSources = new AudioSource[_activeSfx.Count];
        _activeSfx.Keys.CopyTo(activeSources, 0);

        foreach (AudioSource source in activeSources)
        {
            if (_activeSfx.TryGetValue(source, out Coroutine routine))
            {
                // Stops the end fade, so it can't race with the fade started below.
                StopCoroutine(routine);
            }

            if (_sfxFadeOutDuration <= 0f)
            {
                ReleaseSfxSource(source);
            }
            else
            {
                // Fades from the current volume. The source stays registered, and so busy, until
                // FadeOutAndRelease releases it.
                _activeSfx[source] = StartCoroutine(
                    FadeOutAndRelease(source, source.volume, _sfxFadeOutDuration));
            }
        }
    }

    public void SetMusicVolume(float normalizedVolume)
    {
        _musicVolume = Mathf.Clamp01(normalizedVolume);
        ApplyMusicVolume();
    }

    public void SetSfxVolume(float normalizedVolume)
    {
        _sfxVolume = Mathf.Clamp01(normalizedVolume);
        ApplySfxVolume();
    }

    public void SetMusicVolumeMultiplier(float normalizedMultiplier)
    {
        _musicVolumeMultiplier = Mathf.Clamp01(normalizedMultiplier);
        ApplyMusicVolume();
    }

    public void SetSfxVolumeMultiplier(float normalizedMultiplier)
    {
        _sfxVolumeMultiplier = Mathf.Clamp01(normalizedMultiplier);
        ApplySfxVolume();
    }

    public void SetVoiceVolumeMultiplier(float normalizedMultiplier)
    {
        _voiceVolumeMultiplier = Mathf.Clamp01(normalizedMultiplier);
        ApplyVoiceVolume();
    }

    /// <summary>
    /// Clamps the serialized fields to their Range bounds, since code or old data can hold values
    /// outside them. Then it pushes volume, mute and pitch to every known source.
    /// </summary>
    public void ApplyInspectorSettings()
    {
        _musicVolume = Mathf.Clamp01(_musicVolume);
        _musicFadeOutDuration = Mathf.Clamp(_musicFadeOutDuration, 0f, 3f);
        _maximumMusicFadeRatio = Mathf.Clamp01(_maximumMusicFadeRatio);
        _musicPitch = Mathf.Clamp(_musicPitch, 0.5f, 1.5f);
        _sfxVolume = Mathf.Clamp01(_sfxVolume);
        _sfxFadeOutDuration = Mathf.Clamp(_sfxFadeOutDuration, 0f, 3f);
        _maximumSfxFadeRatio = Mathf.Clamp01(_maximumSfxFadeRatio);
        _sfxPitch = Mathf.Clamp(_sfxPitch, 0.5f, 1.5f);
        _voiceVolumeMultiplier = Mathf.Clamp01(_voiceVolumeMultiplier);

        ApplyMusicVolume();
        ApplySfxVolume();
        ApplyVoiceVolume();

        if (_musicSource != null)
        {
            // This overwrites the music source's pitch every time, so a pitch set directly on the
            // source is lost.
            _musicSource.pitch = _musicPitch;
        }

        if (_sfxSource != null)
        {
            _sfxSource.pitch = _sfxPitch;
        }

        foreach (AudioSource typingSource in _dialogueTypingSources)
        {
            if (typingSource != null)
            {
                typingSource.pitch = _sfxPitch;
            }
        }

        foreach (AudioSource sfxSource in _sfxSourcePool)
        {
            if (sfxSource != null)
            {
                sfxSource.pitch = _sfxPitch;
            }
        }
    }

    private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        RegisterUiButtons();
    }

    private void ApplyMusicVolume()
    {
        // Mutes the source at zero as well, so silence doesn't depend on the mixer reaching -80
        // dB.
        SetMixerVolume(MusicVolumeParameter, GetEffectiveMusicVolume());

        if (_musicSource != null)
        {
            _musicSource.mute = GetEffectiveMusicVolume() <= 0f;
        }
    }

    private void ApplySfxVolume()
    {
        SetMixerVolume(SfxVolumeParameter, GetEffectiveSfxVolume());
        bool effectiveSfxIsSilent = GetEffectiveSfxVolume() <= 0f;

        foreach (AudioSource sfxSource in _sfxSourcePool)
        {
            if (sfxSource != null)
            {
                sfxSource.mute = effectiveSfxIsSilent;
            }
        }

        // Covers _sfxSource even before Awake has added it to the pool, as can happen in
        // OnValidate.
        if (_sfxSource != null)
        {
            _sfxSource.mute = effectiveSfxIsSilent;
        }
    }

    /// <summary>
    /// Voice has no mixer parameter, so its multiplier is built into each typing source's volume.
    /// Sources with no stored scale use 1.
    /// </summary>
    private void ApplyVoiceVolume()
    {
        bool voiceIsSilent = _voiceVolumeMultiplier <= 0f;

        foreach (AudioSource source in _dialogueTypingSources)
        {
            if (source == null)
            {
                continue;
            }

            source.mute = voiceIsSilent;

            float volumeScale = _dialogueTypingVolumeScales.TryGetValue(source, out float value)
                ? value
                : 1f;
            source.volume = _sfxSourceVolume * volumeScale * _voiceVolumeMultiplier;
        }
    }

    private float GetEffectiveMusicVolume()
    {
        return _musicVolume * _musicVolumeMultiplier;
    }

    private float GetEffectiveSfxVolume()
    {
        return _sfxVolume * _sfxVolumeMultiplier;
    }

    private void BeginMusicRoutine(IEnumerator routine)
    {
        CancelMusicRoutine();
        _musicRoutine = StartCoroutine(routine);
    }

    private void CancelMusicRoutine()
    {
        if (_musicRoutine == null)
        {
            return;
        }

        StopCoroutine(_musicRoutine);
        _musicRoutine = null;
    }

    /// <summary>
    /// Fades out the current track if it is playing, then swaps in the new clip at baseline volume.
    /// A non-looping clip is then watched for its end inside the same coroutine.
    /// </summary>
    private IEnumerator TransitionToMusic(AudioClip clip, bool loop)
    {
        if (_musicSource.isPlaying)
        {
            float fadeOutDuration = GetMusicFadeOutDuration();

            if (fadeOutDuration > 0f)
            {
                // Yielding an IEnumerator runs it nested in this coroutine, so cancelling
                // _musicRoutine also stops the fade.
                yield return FadeSourceVolume(
                    _musicSource,
                    _musicSource.volume,
                    fadeOutDuration);
            }
        }

        // Stop rewinds, so the new clip always plays from its start.
        _musicSource.Stop();
        _musicSource.clip = clip;
        _musicSource.loop = loop;
        _musicSource.volume = _musicSourceVolume;
        _musicIsPaused = false;
        _musicSource.Play();

        if (!loop)
        {
            yield return MonitorMusicEnd(clip);
        }

        // Clears the slot once finished, so CancelMusicRoutine never stops a coroutine that has
        // already ended.
        _musicRoutine = null;
    }

    private IEnumerator StopMusicSmoothly()
    {
        if (_musicSource.isPlaying)
        {
            float fadeOutDuration = GetMusicFadeOutDuration();

            if (fadeOutDuration > 0f)
            {
                yield return FadeSourceVolume(
                    _musicSource,
                    _musicSource.volume,
                    fadeOutDuration);
            }
        }

        ReleaseMusicSource();
        _musicRoutine = null;
    }

    /// <summary>
    /// After the fade, pauses only if the track still plays and the pause is still wanted. A
    /// non-looping track that ended during the fade is released instead.
    /// </summary>
    private IEnumerator PauseMusicSmoothly()
    {
        float fadeOutDuration = GetMusicFadeOutDuration();

        if (fadeOutDuration > 0f)
        {
            yield return FadeSourceVolume(
                _musicSource,
                _musicSource.volume,
                fadeOutDuration);
        }

        if (_musicSource.isPlaying && _musicIsPaused)
        {
            _musicSource.Pause();
            // Restores the volume right after pausing, so a resume plays at baseline.
            _musicSource.volume = _musicSourceVolume;
        }
        else if (!_musicSource.isPlaying)
        {
            ReleaseMusicSource();
        }

        _musicRoutine = null;
    }

    /// <summary>
    /// Waits until only the fade time is left, then fades out. For example, 10 s left gives a fade
    /// of min(0.5, 3.5) = 0.5 s, so it waits 9.5 s first. The remaining time is measured once, at
    /// the start.
    /// </summary>
    private IEnumerator MonitorMusicEnd(AudioClip expectedClip)
    {
        float fadeDuration = GetMusicFadeOutDuration();
        float waitDuration = Mathf.Max(
            0f,
            GetRemainingPlaybackDuration(_musicSource) - fadeDuration);

        if (waitDuration > 0f)
        {
            yield return new WaitForSecondsRealtime(waitDuration);
        }

        // Gives up if another clip took over, playback stopped, or the track was switched to
        // looping during the wait.
        if (_musicSource.clip != expectedClip || !_musicSource.isPlaying || _musicSource.loop)
        {
            _musicRoutine = null;
            yield break;
        }

        if (fadeDuration > 0f)
        {
            yield return FadeSourceVolume(
                _musicSource,
                _musicSource.volume,
                fadeDuration);
        }

        // Checks the clip again, since it may have changed during the fade.
        if (_musicSource.clip == expectedClip)
        {
            ReleaseMusicSource();
        }

        _musicRoutine = null;
    }

    /// <summary>
    /// Returns 0 when nothing is playing, so callers skip fading. Looping tracks get the full
    /// duration, and non-looping ones are capped by their remaining time × ratio.
    /// </summary>
    private float GetMusicFadeOutDuration()
    {
        if (_musicSource == null || _musicSource.clip == null || !_musicSource.isPlaying)
        {
            return 0f;
        }

        if (_musicSource.loop)
        {
            return _musicFadeOutDuration;
        }

        return Mathf.Min(
            _musicFadeOutDuration,
            GetRemainingPlaybackDuration(_musicSource) * _maximumMusicFadeRatio);
    }

    /// <summary>
    /// Converts clip seconds to real seconds. For example, 6 s left at pitch 1.5 takes 4 s. A pitch
    /// of 0 returns the unscaled time, which avoids dividing by zero.
    /// </summary>
    private static float GetRemainingPlaybackDuration(AudioSource source)
    {
        if (source == null || source.clip == null)
        {
            return 0f;
        }

        float pitch = Mathf.Abs(source.pitch);
        float remainingClipDuration = Mathf.Max(0f, source.clip.length - source.time);

        if (pitch <= Mathf.Epsilon)
        {
            return remainingClipDuration;
        }

        return remainingClipDuration / pitch;
    }

    private void ReleaseMusicSource()
    {
        if (_musicSource == null)
        {
            return;
        }

        _musicSource.Stop();
        _musicSource.clip = null;
        _musicSource.volume = _musicSourceVolume;
        _musicIsPaused = false;
    }

    private IEnumerator RegisterUiButtonsPeriodically()
    {
        WaitForSecondsRealtime delay = new WaitForSecondsRealtime(1f);

        while (true)
        {
            RegisterUiButtons();
            yield return delay;
        }
    }

    /// <summary>
    /// Searches every Button, inactive ones included. The GetComponent check stops the
    /// once-a-second rescans from adding duplicates.
    /// </summary>
    private static void RegisterUiButtons()
    {
        Button[] buttons = FindObjectsByType<Button>(
            FindObjectsInactive.Include,
            FindObjectsSortMode.None);

        foreach (Button button in buttons)
        {
            if (button.GetComponent<UIButtonSfx>() == null)
            {
                button.gameObject.AddComponent<UIButtonSfx>();
            }
        }
    }

    /// <summary>
    /// Returns the first live pool source that isn't busy. If there is none, it adds a copy of
    /// _sfxSource on the same GameObject, so the pool grows to the largest number of overlapping
    /// effects.
    /// </summary>
    private AudioSource GetAvailableSfxSource()
    {
        foreach (AudioSource source in _sfxSourcePool)
        {
            if (source != null && !_activeSfx.ContainsKey(source))
            {
                return source;
            }
        }

        AudioSource newSource = _sfxSource.gameObject.AddComponent<AudioSource>();
        CopySfxSourceSettings(_sfxSource, newSource);

        _sfxSourcePool.Add(newSource);
        return newSource;
    }

    /// <summary>
    /// Creates all typing sources on the first call. They send to the first mixer group matching
    /// "Master" instead of _sfxSource's group, or to no group if none is found.
    /// </summary>
    private AudioSource GetNextDialogueTypingSource()
    {
        while (_dialogueTypingSources.Count < DialogueTypingVoiceCount)
        {
            AudioSource newSource = _sfxSource.gameObject
                .AddComponent<AudioSource>();

            CopySfxSourceSettings(_sfxSource, newSource);
            newSource.outputAudioMixerGroup = null;

            if (_audioMixer != null)
            {
                AudioMixerGroup[] matchingGroups = _audioMixer.FindMatchingGroups(
                    "Master");

                if (matchingGroups.Length > 0)
                {
                    newSource.outputAudioMixerGroup = matchingGroups[0];
                }
            }

            newSource.playOnAwake = false;
            newSource.loop = false;
            newSource.mute = _voiceVolumeMultiplier <= 0f;
            _dialogueTypingSources.Add(newSource);
        }

        AudioSource source = _dialogueTypingSources[_nextDialogueTypingSource];
        // The index wraps 0, 1, 2, 0 over the typing sources.
        _nextDialogueTypingSource =
            (_nextDialogueTypingSource + 1) % DialogueTypingVoiceCount;

        return source;
    }

    /// <summary>
    /// Copies routing and spatial settings but not clip, volume or loop, which the callers set
    /// themselves. playOnAwake is always forced off.
    /// </summary>
    private static void CopySfxSourceSettings(
        AudioSource source,
        AudioSource destination)
    {
        destination.outputAudioMixerGroup = source.outputAudioMixerGroup;
        destination.mute = source.mute;
        destination.bypassEffects = source.bypassEffects;
        destination.bypassListenerEffects = source.bypassListenerEffects;
        destination.bypassReverbZones = source.bypassReverbZones;
        destination.playOnAwake = false;
        destination.priority = source.priority;
        destination.pitch = source.pitch;
        destination.panStereo = source.panStereo;
        destination.spatialBlend = source.spatialBlend;
        destination.spatialize = source.spatialize;
        destination.spatializePostEffects = source.spatializePostEffects;
        destination.reverbZoneMix = source.reverbZoneMix;
        destination.dopplerLevel = source.dopplerLevel;
        destination.spread = source.spread;
        destination.rolloffMode = source.rolloffMode;
        destination.minDistance = source.minDistance;
        destination.maxDistance = source.maxDistance;
        destination.velocityUpdateMode = source.velocityUpdateMode;
        destination.ignoreListenerVolume = source.ignoreListenerVolume;
        destination.ignoreListenerPause = source.ignoreListenerPause;
    }

    /// <summary>
    /// Waits for the clip's playback time minus the fade, then fades out from the source's current
    /// volume, then frees the source.
    /// </summary>
    private IEnumerator FadeSfxAtEnd(AudioSource source, float playbackDuration)
    {
        float fadeDuration = Mathf.Min(
            _sfxFadeOutDuration,
            playbackDuration * _maximumSfxFadeRatio);

        float waitDuration = Mathf.Max(0f, playbackDuration - fadeDuration);

        if (waitDuration > 0f)
        {
            yield return new WaitForSecondsRealtime(waitDuration);
        }

        if (fadeDuration > 0f)
        {
            yield return FadeSourceVolume(source, source.volume, fadeDuration);
        }

        ReleaseSfxSource(source);
    }

    private IEnumerator FadeOutAndRelease(
        AudioSource source,
        float startVolume,
        float fadeDuration)
    {
        yield return FadeSourceVolume(source, startVolume, fadeDuration);
        ReleaseSfxSource(source);
    }

    /// <summary>
    /// Fades linearly from startVolume to 0 using unscaled time. It stops early if the source stops
    /// or is destroyed, and with a duration of 0 it does nothing. It never restores the volume,
    /// which callers do.
    /// </summary>
    private static IEnumerator FadeSourceVolume(
        AudioSource source,
        float startVolume,
        float fadeDuration)
    {
        float elapsed = 0f;

        while (source != null && source.isPlaying && elapsed < fadeDuration)
        {
            elapsed += Time.unscaledDeltaTime;
            float progress = Mathf.Clamp01(elapsed / fadeDuration);
            source.volume = Mathf.Lerp(startVolume, 0f, progress);

            yield return null;
        }
    }

    /// <summary>
    /// The clip's full length in real seconds at the source's pitch, using the same zero-pitch rule
    /// as GetRemainingPlaybackDuration.
    /// </summary>
    private static float GetPlaybackDuration(AudioSource source, AudioClip clip)
    {
        float pitch = Mathf.Abs(source.pitch);

        if (pitch <= Mathf.Epsilon)
        {
            return clip.length;
        }

        return clip.length / pitch;
    }

    private void ReleaseSfxSource(AudioSource source)
    {
        if (source == null)
        {
            return;
        }

        source.Stop();
        source.clip = null;
        source.volume = _sfxSourceVolume;
        // Dropping the entry is what makes GetAvailableSfxSource hand this source out again. The
        // end-fade coroutine is not stopped here.
        _activeSfx.Remove(source);
    }

    private void SetMixerVolume(string parameterName, float normalizedVolume)
    {
        if (_audioMixer == null)
        {
            return;
        }

        normalizedVolume = Mathf.Clamp01(normalizedVolume);

        // Uses 20 × log10(v), so 0.5 gives about -6.02 dB and 0.33 about -9.6 dB.
        float volumeInDecibels = normalizedVolume <= 0f
            ? MinimumVolumeInDecibels
            : Mathf.Log10(normalizedVolume) * 20f;

        _audioMixer.SetFloat(parameterName, volumeInDecibels);
    }
}
