/*
 * Drives a fixed set of 3D answer buttons and optional matching text labels for an event.
 * TryShowChoices shows as many buttons as there are labels, wires their click and hover listeners,
 * and stores per-choice availability. A shown button is interactable only if its choice is
 * available and, when _requireTableView is set, the table view is active. HandleTableViewChanged
 * is subscribed while enabled and applies that rule again whenever the view changes. Hover tweens
 * a label's scale from a cached base, a click hides every label before the callback runs, and
 * Clear, which also runs on disable, drops listeners and hides everything.
 */
using System;
using System.Collections.Generic;
using DG.Tweening;
using TMPro;
using UnityEngine;

/// <summary>
/// Кнопки-ответа на 3D-скетче события.
/// </summary>
public sealed class NodeEventWorldChoiceView : MonoBehaviour
{
	/// <summary>
	/// Display order matters: choice index i is always handled by _buttons[i].
	/// </summary>
	[SerializeField]
	private InteractableButton[] _buttons;

	[Tooltip("Если включено, кнопки работают только при активной камере стола.")]
	[SerializeField]
	private bool _requireTableView = true;

	[Tooltip("Optional labels already placed on the 3D prefab. Array order must match Buttons.")]
	[SerializeField]
	private TMP_Text[] _labels;

	[Header("Label Hover")]
	[SerializeField]
	[Min(1.0f)]
	private float _labelHoverScale = 1.08f;

	[SerializeField]
	[Min(0.0f)]
	private float _labelHoverDuration = 0.12f;

	[SerializeField]
	private AnimationCurve _labelHoverEase = AnimationCurve.EaseInOut(0f, 0f, 1f, 1f);

	/// <summary>
	/// Availability from the last TryShowChoices, kept so table-view changes can recompute
	/// interactability without the caller's list; it is allocated lazily at the button count.
	/// </summary>
	private bool[] _choiceAvailability;

	/// <summary>
	/// Base scales captured before any hover tween, so hover multiplies a fixed value and hiding
	/// restores it instead of a mid-tween scale.
	/// </summary>
	private Vector3[] _labelBaseScales;

	private void OnEnable()
	{
		GameEvents.OnTableViewChanged += HandleTableViewChanged;
	}

	/// <summary>
	/// Показывает кнопки по числу подписей и заполняет только активные подписи.
	/// </summary>
	public bool TryShowChoices(IReadOnlyList<string> labels, IReadOnlyList<bool> interactable, Action<int> selected)
	{
		// Rejects the request and leaves current buttons untouched, e.g. 4 labels with 3 buttons
		// returns false.
		if (_buttons == null || labels == null || labels.Count == 0 || labels.Count > _buttons.Length)
		{
			return false;
		}

		// Clearing first stops listeners from a previous call stacking on the reused buttons, and
		// it restores label scales before they are cached again.
		Clear();
		CacheLabelScales();

		for (int i = 0; i < _buttons.Length; i++)
		{
			InteractableButton button = _buttons[i];

			if (button == null)
			{
				continue;
			}

			// Buttons past the label count are hidden, e.g. 2 labels with 4 buttons shows only
			// buttons 0 and 1.
			bool active = i < labels.Count;

			button.gameObject.SetActive(active);

			if (!active)
			{
				continue;
			}

			// Per-iteration copy so each closure reports its own index.
			int choiceIndex = i;

			if (_choiceAvailability == null)
			{
				_choiceAvailability = new bool[_buttons.Length];
			}

			// A null or shorter interactable list counts as available; only an explicit false
			// disables a choice.
			_choiceAvailability[i] = interactable == null || i >= interactable.Count || interactable[i];
			button.Interactable = _choiceAvailability[i] && CanInteractInCurrentView();
			button.OnClick.AddListener(() =>
			{
				HideLabels();
				selected?.Invoke(choiceIndex);
			});
			button.OnHoverEnter.AddListener(() => SetLabelHovered(choiceIndex, true));
			button.OnHoverExit.AddListener(() => SetLabelHovered(choiceIndex, false));

			if (_labels != null && i < _labels.Length && _labels[i] != null)
			{
				_labels[i].gameObject.SetActive(true);
				_labels[i].text = labels[i];
			}
		}

		return true;
	}

	/// <summary>
	/// Снимает обработчики и прячет кнопки и отдельные подписи choices.
	/// </summary>
	public void Clear()
	{
		if (_buttons == null)
		{
			return;
		}

		foreach (InteractableButton button in _buttons)
		{
			if (button == null)
			{
				continue;
			}

			button.OnClick.RemoveAllListeners();
			button.OnHoverEnter.RemoveAllListeners();
			button.OnHoverExit.RemoveAllListeners();
			button.Interactable = false;
		}

		HideLabels();
	}

	private void CacheLabelScales()
	{
		if (_labels == null)
		{
			return;
		}

		if (_labelBaseScales == null || _labelBaseScales.Length != _labels.Length)
		{
			_labelBaseScales = new Vector3[_labels.Length];
		}

		for (int i = 0; i < _labels.Length; i++)
		{
			if (_labels[i] != null)
			{
				_labelBaseScales[i] = _labels[i].transform.localScale;
			}
		}
	}

	private void SetLabelHovered(int index, bool hovered)
	{
		if (_labels == null || _labelBaseScales == null || index < 0 || index >= _labels.Length)
		{
			return;
		}

		TMP_Text label = _labels[index];

		if (label == null || !label.gameObject.activeSelf)
		{
			return;
		}

		// Killing the running tween lets a quick enter/exit restart from the current scale.
		label.transform.DOKill();
		// With base (1,1,1) and hover scale 1.08 the target is (1.08,1.08,1.08); on exit it is the
		// base again.
		Vector3 targetScale = _labelBaseScales[index] * (hovered ? _labelHoverScale : 1f);

		if (_labelHoverDuration > 0f)
		{
			label.transform.DOScale(targetScale, _labelHoverDuration).SetEase(TweenEaseUtility.Resolve(_labelHoverEase));
		}
		else
		{
			label.transform.localScale = targetScale;
		}
	}

	private void HideLabels()
	{
		if (_labels == null)
		{
			return;
		}

		for (int i = 0; i < _labels.Length; i++)
		{
			TMP_Text label = _labels[i];

			if (label == null)
			{
				continue;
			}

			label.transform.DOKill();
			// A zero entry, left for a label that was null when scales were cached, is not
			// applied.
			if (_labelBaseScales != null && i < _labelBaseScales.Length && _labelBaseScales[i] != Vector3.zero)
			{
				label.transform.localScale = _labelBaseScales[i];
			}
			label.gameObject.SetActive(false);
		}
	}

	private void HandleTableViewChanged(bool isTableViewActive)
	{
		if (_buttons == null)
		{
			return;
		}

		for (int i = 0; i < _buttons.Length; i++)
		{
			InteractableButton button = _buttons[i];

			// Hidden buttons are skipped and keep their current state.
			if (button == null || !button.gameObject.activeSelf)
			{
				continue;
			}

			bool choiceEnabled = _choiceAvailability != null && i < _choiceAvailability.Length && _choiceAvailability[i];
			button.Interactable = choiceEnabled && (!_requireTableView || isTableViewActive);
		}
	}

	private bool CanInteractInCurrentView()
	{
		return !_requireTableView || GameEvents.IsTableViewActive;
	}

	private void OnDisable()
	{
		GameEvents.OnTableViewChanged -= HandleTableViewChanged;
		// After disable no listeners remain, so TryShowChoices must be called again once
		// re-enabled.
		Clear();
	}
}
