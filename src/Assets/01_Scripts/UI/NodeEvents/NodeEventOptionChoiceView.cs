/*
 * Binds a text label and a click action to one option button. Binding again replaces the earlier
 * action rather than adding to it. A missing button still lets the label update.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public sealed class NodeEventOptionChoiceView : MonoBehaviour
{
    [SerializeField] private Button _button;
    [SerializeField] private TMP_Text _label;

    public void Bind(string label, bool interactable, Action onClicked)
    {
        if (_label != null)
            _label.text = label;

        if (_button == null)
            return;

        _button.interactable = interactable;
        _button.onClick.RemoveAllListeners();
        if (onClicked != null)
            _button.onClick.AddListener(() => onClicked());
    }

    public void Bind(string label, Action onClicked) => Bind(label, true, onClicked);
}
