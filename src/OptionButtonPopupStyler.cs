using Godot;

/// <summary>
/// Gives an OptionButton's drop-down list the light card look of the app's inputs. Visual only;
/// a second call on the same button does nothing.
/// </summary>
public static class OptionButtonPopupStyler
{
	private const string StyledMetaKey = "option_popup_styled";

	public static void Attach(OptionButton optionButton)
	{
		if (optionButton == null || optionButton.HasMeta(StyledMetaKey)) return;
		optionButton.SetMeta(StyledMetaKey, true);

		PopupMenu popup = optionButton.GetPopup();

		var panelStyle = new StyleBoxFlat { BgColor = new Color("#FFFFFF"), BorderColor = new Color("#DDE3EA") };
		panelStyle.SetBorderWidthAll(1);
		panelStyle.SetCornerRadiusAll(8);
		popup.AddThemeStyleboxOverride("panel", panelStyle);

		var hoverStyle = new StyleBoxFlat { BgColor = new Color("#EFF6FF") };
		hoverStyle.SetCornerRadiusAll(6);
		popup.AddThemeStyleboxOverride("hover", hoverStyle);

		popup.AddThemeColorOverride("font_color", new Color("#1F2937"));
		popup.AddThemeColorOverride("font_hover_color", new Color("#2348B8"));
	}
}
