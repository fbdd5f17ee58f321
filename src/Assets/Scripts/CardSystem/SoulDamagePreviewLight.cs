using UnityEngine;

/// <summary>
/// Temporarily enables a scene light while a hand card is hovered for Soul damage.
/// </summary>
[RequireComponent(typeof(Light))]
public sealed class SoulDamagePreviewLight : MonoBehaviour
{
    private Light _light;

    private void Awake()
    {
        _light = GetComponent<Light>();
        SetVisible(false);
    }

    private void OnEnable()
    {
        GameEvents.OnSoulDamagePreviewChanged += SetVisible;
        // Hidden on both enable and disable, so the light shows only after a preview event and
        // never outlasts the subscription.
        SetVisible(false);
    }

    private void OnDisable()
    {
        GameEvents.OnSoulDamagePreviewChanged -= SetVisible;
        SetVisible(false);
    }

    private void SetVisible(bool visible)
    {
        if (_light != null)
        {
            _light.enabled = visible;
        }
    }
}
