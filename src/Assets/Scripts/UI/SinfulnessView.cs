/*
 * Shows sinfulness as a row of flames: whenever the run manager reports a change, Refresh puts out
 * the first (maximum − current) flames and keeps the rest lit, and a drop from the previous value
 * also sends the camera to the candles. Each FlameVisual snapshots its roots' transforms, light
 * intensities and particle distortion in Initialize. SetLit then either restores that snapshot or
 * plays an unscaled-time DOTween sequence that raises distortion, waits, stops emission, shrinks
 * and turns the roots, eases distortion back and fades the lights, and finally deactivates the
 * roots. Awake runs Initialize before OnEnable subscribes and refreshes.
 */
using System;
using DG.Tweening;
using UnityEngine;

public sealed class SinfulnessView : MonoBehaviour
{
    [Tooltip("Component implementing IRunManager.")]
    [SerializeField] private MonoBehaviour _runManagerRef;
    [Tooltip("Camera presentation used when a flame begins to extinguish.")]
    [SerializeField] private CameraManager _cameraManager;
    [Tooltip("Loss order: element 0 is extinguished first.")]
    [SerializeField] private FlameVisual[] _flames;

    [Header("Extinguish Animation")]
    [SerializeField, Min(0.05f)] private float _extinguishDuration = 1.2f;
    [SerializeField] private Vector3 _extinguishRotationOffset = new Vector3(35f, 30f, 0f);
    [Tooltip("Temporary strength of the flame asset's built-in shader distortion.")]
    [SerializeField, Min(0f)] private float _extinguishDistortionIntensity = 0.16f;
    /// <summary>
    /// Share of the extinguish duration spent collapsing the roots; the remainder goes to the
    /// distortion swell and the pause before it.
    /// </summary>
    [SerializeField, Range(0.15f, 0.85f)] private float _collapsePortion = 0.2f;
    [SerializeField] private Ease _extinguishEase = Ease.InCubic;

    private IRunManager _runManager;
    /// <summary>
    /// -1 marks no previous value, so the first Refresh cannot count as a drop.
    /// </summary>
    private int _lastCurrentSinfulness = -1;

    private void Awake()
    {
        // A component that does not implement IRunManager casts to null here; the view then logs
        // and never subscribes.
        _runManager = _runManagerRef as IRunManager;
        if (_runManager == null)
        {
            Debug.LogError("[SinfulnessView] IRunManager is not assigned.", this);
        }

        if (_flames != null)
        {
            foreach (FlameVisual flame in _flames)
            {
                flame?.Initialize();
            }
        }
    }

    private void OnEnable()
    {
        if (_runManager == null)
        {
            return;
        }

        _runManager.SinfulnessChanged += Refresh;
        // Recorded before the initial Refresh so that re-enabling does not look like a drop and
        // does not move the camera.
        _lastCurrentSinfulness = _runManager.CurrentSinfulness;
        Refresh(_runManager.CurrentSinfulness, _runManager.MaxSinfulness);
    }

    private void OnDisable()
    {
        if (_runManager != null)
        {
            _runManager.SinfulnessChanged -= Refresh;
        }

        if (_flames != null)
        {
            foreach (FlameVisual flame in _flames)
            {
                // Kill does not run OnComplete, so a flame disabled mid-extinguish keeps its
                // partial scale until the next OnEnable refresh restores it or starts its sequence
                // again.
                flame?.Dispose();
            }
        }
    }

    private void Refresh(int current, int maximum)
    {
        if (_flames == null)
        {
            return;
        }

        // Only a decrease counts: 3 after 4 moves the camera, while 4 after 3 or an unchanged
        // value does not.
        bool extinguishingStarted = _lastCurrentSinfulness >= 0 && current < _lastCurrentSinfulness;
        _lastCurrentSinfulness = current;

        if (extinguishingStarted && _cameraManager != null)
        {
            _cameraManager.UseFlowTransitions();
            _cameraManager.ForceMoveToCandles();
        }

        // Example: maximum 5 and current 3 give 2, so flames 0 and 1 are extinguished and flames 2
        // to 4 stay lit; a current above maximum clamps to 0 and lights every flame.
        int litCount = Mathf.Max(0, maximum - current);
        for (int index = 0; index < _flames.Length; index++)
        {
            // Every flame is updated on every change, so flames that are already dark get
            // SetLit(false) again and lit ones are reset to their snapshot.
            _flames[index]?.SetLit(
                index >= litCount,
                _extinguishDuration,
                _extinguishRotationOffset,
                _extinguishDistortionIntensity,
                _collapsePortion,
                _extinguishEase);
        }
    }

    [Serializable]
    private sealed class FlameVisual
    {
        [Tooltip("All visual roots extinguished together: flame, smoke and light.")]
        [SerializeField] private Transform[] _visualRoots;

        private Vector3[] _initialScales;
        private Vector3[] _initialPositions;
        private Quaternion[] _initialRotations;
        private Light[][] _lights;
        private float[][] _initialLightIntensities;
        private ParticleRendererState[][] _particleRenderers;
        private MaterialPropertyBlock _distortionProperties;
        private Sequence _extinguishSequence;
        private static readonly int DistortionIntensityId = Shader.PropertyToID("_DistortionIntensity");

        private readonly struct ParticleRendererState
        {
            public readonly ParticleSystemRenderer Renderer;
            public readonly float DistortionIntensity;

            public ParticleRendererState(ParticleSystemRenderer renderer, int distortionPropertyId)
            {
                Renderer = renderer;
                Material material = renderer != null ? renderer.sharedMaterial : null;
                DistortionIntensity = material != null && material.HasProperty(distortionPropertyId)
                    ? material.GetFloat(distortionPropertyId)
                    : 0f;
            }
        }

        public void Initialize()
        {
            if (_visualRoots == null)
            {
                return;
            }

            // One property block is reused for every read and write on this flame, avoiding an
            // allocation per tween step.
            _distortionProperties = new MaterialPropertyBlock();
            int count = _visualRoots.Length;
            _initialScales = new Vector3[count];
            _initialPositions = new Vector3[count];
            _initialRotations = new Quaternion[count];
            _lights = new Light[count][];
            _initialLightIntensities = new float[count][];
            _particleRenderers = new ParticleRendererState[count][];

            for (int index = 0; index < count; index++)
            {
                Transform visualRoot = _visualRoots[index];
                if (visualRoot == null)
                {
                    continue;
                }

                _initialScales[index] = visualRoot.localScale;
                _initialPositions[index] = visualRoot.localPosition;
                _initialRotations[index] = visualRoot.localRotation;
                // includeInactive also captures lights under disabled children, so they are
                // restored with everything else.
                _lights[index] = visualRoot.GetComponentsInChildren<Light>(includeInactive: true);
                _initialLightIntensities[index] = new float[_lights[index].Length];
                for (int lightIndex = 0; lightIndex < _lights[index].Length; lightIndex++)
                {
                    _initialLightIntensities[index][lightIndex] = _lights[index][lightIndex].intensity;
                }

                ParticleSystemRenderer[] renderers = visualRoot.GetComponentsInChildren<ParticleSystemRenderer>(includeInactive: true);
                _particleRenderers[index] = new ParticleRendererState[renderers.Length];
                for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
                {
                    _particleRenderers[index][rendererIndex] = new ParticleRendererState(renderers[rendererIndex], DistortionIntensityId);
                }
            }
        }

        public void SetLit(
            bool lit,
            float duration,
            Vector3 rotationOffset,
            float distortionIntensity,
            float collapsePortion,
            Ease ease)
        {
            if (_visualRoots == null)
            {
                return;
            }

            // Any running sequence is killed first so that two sequences never drive the same
            // roots; if the flame is extinguished again, the new sequence starts from the partial
            // scale and intensity the killed one reached.
            _extinguishSequence?.Kill();
            _extinguishSequence = null;

            if (lit)
            {
                RestoreLitState();
                return;
            }

            // Roots are deactivated only when a sequence completes, so if every root is inactive
            // the flame is already out and nothing is replayed.
            bool hasActiveVisual = false;
            foreach (Transform root in _visualRoots)
            {
                hasActiveVisual |= root != null && root.gameObject.activeSelf;
            }

            if (!hasActiveVisual)
            {
                return;
            }

            // SetUpdate(true) runs the sequence on unscaled time, so it still plays while
            // Time.timeScale is 0.
            _extinguishSequence = DOTween.Sequence().SetUpdate(true);
            for (int index = 0; index < _visualRoots.Length; index++)
            {
                Transform root = _visualRoots[index];
                if (root == null || !root.gameObject.activeSelf)
                {
                    continue;
                }

                ParticleSystem[] particles = root.GetComponentsInChildren<ParticleSystem>(includeInactive: true);
                ParticleRendererState[] renderers = _particleRenderers != null ? _particleRenderers[index] : null;
                // Timing with the defaults: duration 1.2 and portion 0.2 give 0.24 s of collapse
                // and 0.96 s before it, split into 0.288 s of distortion swell and 0.672 s of
                // pause, for 1.2 s in total.
                float shapeDuration = duration * Mathf.Clamp(collapsePortion, 0.15f, 0.85f);
                float distortionDuration = Mathf.Max(0f, duration - shapeDuration);
                Sequence flameSequence = DOTween.Sequence();

                float intensifyDuration = distortionDuration * 0.3f;
                if (renderers != null && renderers.Length > 0 && intensifyDuration > 0f)
                {
                    // The first renderer tween is appended and the rest are joined, so every
                    // renderer under this root swells together.
                    flameSequence.Append(CreateDistortionTween(renderers[0], distortionIntensity, intensifyDuration));
                    for (int rendererIndex = 1; rendererIndex < renderers.Length; rendererIndex++)
                    {
                        flameSequence.Join(CreateDistortionTween(
                            renderers[rendererIndex],
                            distortionIntensity,
                            intensifyDuration));
                    }
                }

                float pauseDuration = Mathf.Max(0f, distortionDuration - intensifyDuration);
                if (pauseDuration > 0f)
                {
                    flameSequence.AppendInterval(pauseDuration);
                }

                // The turn target is the root's snapshot rotation plus 45% of the offset; the
                // default (35, 30, 0) adds (15.75, 13.5, 0) degrees.
                Vector3 shrinkingRotation = _initialRotations[index].eulerAngles + rotationOffset * 0.45f;
                // Emission stops exactly when the collapse starts; StopEmitting lets live
                // particles finish instead of clearing them.
                flameSequence.AppendCallback(() => StopEmission(particles));
                // Rotation, scaling to zero and the distortion return below all start at the same
                // point and last shapeDuration.
                flameSequence.Append(root
                    .DOLocalRotate(shrinkingRotation, shapeDuration)
                    .SetEase(ease));
                flameSequence.Join(root
                    .DOScale(Vector3.zero, shapeDuration)
                    .SetEase(ease));

                if (renderers != null)
                {
                    for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
                    {
                        // During the collapse each renderer eases back to its material's own
                        // distortion value, so the property block ends at the snapshot value.
                        flameSequence.Join(CreateDistortionTween(
                            renderers[rendererIndex],
                            renderers[rendererIndex].DistortionIntensity,
                            shapeDuration));
                    }
                }

                // Joined into the outer sequence, each root's sub-sequence starts at time 0, and
                // the roots play in parallel.
                _extinguishSequence.Join(flameSequence);

                Light[] rootLights = _lights != null ? _lights[index] : null;
                if (rootLights != null)
                {
                    for (int lightIndex = 0; lightIndex < rootLights.Length; lightIndex++)
                    {
                        Light flameLight = rootLights[lightIndex];
                        if (flameLight != null)
                        {
                            // Lights fade over the whole duration, in parallel with the root
                            // sequences, not only during the collapse.
                            _extinguishSequence.Join(DOTween.To(
                                    () => flameLight.intensity,
                                    value => flameLight.intensity = value,
                                    0f,
                                    duration)
                                .SetEase(ease));
                        }
                    }
                }
            }

            // Roots are deactivated only after every joined tween has finished; a killed sequence
            // never reaches this callback.
            _extinguishSequence.OnComplete(DeactivateVisuals);
        }

        public void Dispose()
        {
            _extinguishSequence?.Kill();
            _extinguishSequence = null;
        }

        private void RestoreLitState()
        {
            for (int index = 0; index < _visualRoots.Length; index++)
            {
                Transform visualRoot = _visualRoots[index];
                if (visualRoot == null)
                {
                    continue;
                }

                visualRoot.gameObject.SetActive(true);
                visualRoot.localScale = _initialScales[index];
                visualRoot.localPosition = _initialPositions[index];
                visualRoot.localRotation = _initialRotations[index];
                foreach (ParticleSystem particle in visualRoot.GetComponentsInChildren<ParticleSystem>(includeInactive: true))
                {
                    // Play(true) also restarts child systems, undoing the StopEmission of an
                    // interrupted or finished extinguish.
                    particle.Play(true);
                }

                ParticleRendererState[] renderers = _particleRenderers != null ? _particleRenderers[index] : null;
                if (renderers != null)
                {
                    foreach (ParticleRendererState renderer in renderers)
                    {
                        SetDistortion(renderer.Renderer, renderer.DistortionIntensity);
                    }
                }

                Light[] rootLights = _lights != null ? _lights[index] : null;
                if (rootLights != null)
                {
                    for (int lightIndex = 0; lightIndex < rootLights.Length; lightIndex++)
                    {
                        if (rootLights[lightIndex] != null)
                        {
                            rootLights[lightIndex].intensity = _initialLightIntensities[index][lightIndex];
                        }
                    }
                }
            }
        }

        private void DeactivateVisuals()
        {
            foreach (Transform visualRoot in _visualRoots)
            {
                if (visualRoot != null)
                {
                    visualRoot.gameObject.SetActive(false);
                }
            }

            // The finished sequence has done its work; dropping the reference leaves later SetLit
            // and Dispose calls nothing to kill.
            _extinguishSequence = null;
        }

        private static void StopEmission(ParticleSystem[] particles)
        {
            if (particles == null)
            {
                return;
            }

            foreach (ParticleSystem particle in particles)
            {
                if (particle != null)
                {
                    particle.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                }
            }
        }

        private Tween CreateDistortionTween(ParticleRendererState state, float to, float duration)
        {
            // DOTween reads the getter when the tween starts, so each tween begins from whatever
            // value the block holds at that moment, or from the snapshot if the block holds none.
            return DOTween.To(
                    () => GetDistortion(state.Renderer, state.DistortionIntensity),
                    value => SetDistortion(state.Renderer, value),
                    to,
                    duration)
                .SetEase(Ease.InOutSine);
        }

        private float GetDistortion(ParticleSystemRenderer renderer, float fallback)
        {
            if (renderer == null)
            {
                return fallback;
            }

            _distortionProperties.Clear();
            renderer.GetPropertyBlock(_distortionProperties);
            float value = _distortionProperties.GetFloat(DistortionIntensityId);
            // A block without the value returns 0, so 0 is read as unset and the material's
            // snapshot is used instead.
            return Mathf.Approximately(value, 0f) ? fallback : value;
        }

        private void SetDistortion(ParticleSystemRenderer renderer, float value)
        {
            if (renderer == null)
            {
                return;
            }

            // Calling Clear and then GetPropertyBlock keeps any other values already on the
            // renderer, so only distortion is overwritten.
            _distortionProperties.Clear();
            renderer.GetPropertyBlock(_distortionProperties);
            _distortionProperties.SetFloat(DistortionIntensityId, value);
            renderer.SetPropertyBlock(_distortionProperties);
        }
    }
}
