/*
 * Builds a horizontal row of option prefabs under a content root for the active event card and
 * reports the chosen index once. Open clears old options, stores the callback, shows the panel and
 * lays the row out centred on x = 0. Close and OnDisable drop the callback and destroy the spawned
 * options. HandleSelected clears the callback before invoking it, so later clicks until the next
 * Open do nothing.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

/// <summary>
/// Панель выбора игрока для активной карточки события.
/// </summary>
public sealed class PlayerChoicePanel : MonoBehaviour
{
	[Header("Content")]
	[SerializeField]
	private RectTransform _contentRoot;

	[SerializeField]
	private NodeEventOptionChoiceView _optionPrefab;

	[Header("Layout")]
	[SerializeField]
	private Vector2 _optionSize = new Vector2(360.0f, 84.0f);

	[SerializeField]
	[Min(0.0f)]
	private float _spacing = 40.0f;

	[SerializeField]
	[Min(1.0f)]
	private float _fontSize = 30;

	private readonly List<NodeEventOptionChoiceView> _spawnedOptions = new List<NodeEventOptionChoiceView>();

	private Action<int> _selected;

	/// <summary>
	/// The this != null check makes a destroyed panel report false instead of throwing.
	/// </summary>
	public bool IsOpen => this != null && gameObject.activeSelf;

	public void Open(IReadOnlyList<string> labels, Action<int> selected)
	{
		ClearOptions();
		_selected = selected;
		// The panel is shown before validation, so on a setup error it stays open and empty.
		gameObject.SetActive(true);

		if (_contentRoot == null || _optionPrefab == null || labels == null)
		{
			Debug.LogError($"[PlayerChoicePanel] Content Root или Option Prefab не назначен.", this);
			return;
		}

		// With 3 options 360 wide and spacing 40: total 1080 + 80 = 1160, startX = -580 + 180 =
		// -400, so centres sit at -400, 0 and 400.
		float totalWidth = labels.Count * _optionSize.x + Mathf.Max(0, labels.Count - 1) * _spacing;
		float startX = -totalWidth * 0.5f + _optionSize.x * 0.5f;

		for (int i = 0; i < labels.Count; i++)
		{
			int choiceIndex = i;
			NodeEventOptionChoiceView optionView = Instantiate(_optionPrefab, _contentRoot);
			optionView.name = $"Choice_{i + 1}";

			if (optionView.transform is RectTransform optionRect)
			{
				// Centre anchors and pivot make anchoredPosition an offset from the content root's
				// centre, matching the centred layout maths.
				optionRect.anchorMin = new Vector2(0.5f, 0.5f);
				optionRect.anchorMax = new Vector2(0.5f, 0.5f);
				optionRect.pivot = new Vector2(0.5f, 0.5f);
				optionRect.sizeDelta = _optionSize;
				optionRect.anchoredPosition = new Vector2(startX + i * (_optionSize.x + _spacing), 0.0f);
				optionRect.localScale = Vector3.one;
			}

			TMP_Text label = optionView.GetComponentInChildren<TMP_Text>(true);

			if (label != null)
			{
				label.fontSize = _fontSize;
			}

			optionView.Bind(labels[i], true, () => HandleSelected(choiceIndex));
			_spawnedOptions.Add(optionView);
		}
	}

	public void Close()
	{
		// Close can be reached on an already destroyed panel and then does nothing.
		if (this == null)
		{
			return;
		}

		_selected = null;
		ClearOptions();

		if (gameObject.activeSelf)
		{
			gameObject.SetActive(false);
		}
	}

	private void HandleSelected(int index)
	{
		// Clearing before invoking keeps selection to one call, and a callback that reopens the
		// panel keeps the new callback Open stored.
		Action<int> callback = _selected;
		_selected = null;
		callback?.Invoke(index);
	}

	private void OnDisable()
	{
		_selected = null;
		ClearOptions();
	}

	private void ClearOptions()
	{
		foreach (NodeEventOptionChoiceView optionView in _spawnedOptions)
		{
			if (optionView != null)
			{
				Destroy(optionView.gameObject);
			}
		}

		_spawnedOptions.Clear();
	}
}
