/*
 * Adds a dropdown to a panel builder: it clones the builder's dropdown asset, fills in the options
 * and current selection, and passes each change to the callback. It also reshapes the dropdown's
 * template so each option row shows a small right-aligned image instead of the checkmark.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using TMPro;
using UI.Builder;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace MapEnhancer;

public static class Extensions
{
	public static RectTransform AddDropdown(
		this UIPanelBuilder builder,
		[NotNull] List<TMP_Dropdown.OptionData> options,
		int currentSelectedIndex,
		Action<int> onSelect)
	{
		TMP_Dropdown dropdown = builder.InstantiateInContainer(builder._assets.dropdownControl);
		dropdown.ClearOptions();
		dropdown.AddOptions(options);
		dropdown.value = currentSelectedIndex;
		dropdown.onValueChanged.AddListener( index =>
		{
			onSelect(index);
		});
		// The template's height follows the option count at 20 per row plus 8, so 5 options give
		// 108.
		dropdown.template.sizeDelta = new Vector2(0, options.Count * 20f + 8f);

		GameObject dropdownItemImage = new GameObject("Item Image");
		// Placed under the template's item row, so every option row cloned from the template has
		// its own image.
		dropdownItemImage.transform.SetParent(dropdown.template.transform.Find("Viewport/Content/Item"), false);

		Image itemImage = dropdownItemImage.AddComponent<Image>();
		RectTransform itemImageRect = itemImage.rectTransform;
		itemImageRect.anchorMin = new Vector2(1, 0f);
		itemImageRect.anchorMax = new Vector2(1, 1f);
		// Pinned to the item's right edge and centred vertically before being sized to 15 by 15.
		itemImageRect.pivot = new Vector2(1, 0.5f);
		itemImageRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, 15f);
		itemImageRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, 15f);

		dropdown.itemImage = itemImage;

		// Removed at once, so the dropdown's option list is already built without the checkmark.
		Object.DestroyImmediate(dropdown.template.transform.Find("Viewport/Content/Item/Item Checkmark").gameObject);

		RectTransform itemTextRect = dropdown.template.transform.Find("Viewport/Content/Item/Item Label")
			.GetComponent<RectTransform>();
		// Moves the label's lower-left corner in by 10 horizontally and 1 vertically.
		itemTextRect.offsetMin = new Vector2(10, 1f);

		return dropdown.GetComponent<RectTransform>();
	}
}
