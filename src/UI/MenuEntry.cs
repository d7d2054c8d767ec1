/*
 * Wraps a menu item with a description line that changes with selection and with conditions that
 * can enable it. The fluent With methods fill in the description source or add conditions and
 * return the same entry. OnEnter and OnExit mark selection, and UpdateDescription then shows or
 * hides the description item.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.InputDisplay.UI;

internal record MenuEntry {
  private static readonly Color DefaultDescriptionColor = Color.Gray;

  /// <summary>
  /// Marked required, so the implicit conversion below has to set it, even if only to null.
  /// </summary>
  public required Func<(string description, Color color)> DescriptionProvider;
  public readonly List<Func<bool>> EnableConditions = new();
  public Action OnRegenerate;
  public required TextMenu.Item Item;
  public TextMenuExt.EaseInSubHeaderExt DescriptionItem;

  public MenuEntry WithDescription(string text, Color? color = null) {
    // Each With call replaces the earlier provider, so the last one wins.
    DescriptionProvider = () => (text, (color ?? DefaultDescriptionColor));
    return this;
  }

  public MenuEntry WithDynamicDescription(Func<string> text, Color? color = null) {
    DescriptionProvider = () => (text(), (color ?? DefaultDescriptionColor));
    return this;
  }

  /// <summary>
  /// Conditions are only gathered here, not checked.
  /// </summary>
  public MenuEntry WithCondition(Func<bool> condition) {
    EnableConditions.Add(condition);
    return this;
  }

  public static implicit operator MenuEntry(TextMenu.Item item) => new() { Item = item, DescriptionProvider = null };

  private bool isSelected;

  public void OnEnter() {
    isSelected = true;
    UpdateDescription();
  }

  public void OnExit() {
    isSelected = false;
    UpdateDescription();
  }

  public void UpdateDescription() {
    if (DescriptionItem == null) return;
    if (!isSelected) {
      DescriptionItem.FadeVisible = false;
      return;
    }

    // With no provider and the entry selected, visibility is left unchanged; blank or whitespace
    // text hides it.
    if (DescriptionProvider is { } provider) {
      var (text, color) = provider();
      if (string.IsNullOrWhiteSpace(text)) {
        DescriptionItem.FadeVisible = false;
        return;
      }

      DescriptionItem.Title = text;
      DescriptionItem.TextColor = color;
      DescriptionItem.FadeVisible = true;
    }
  }
}
