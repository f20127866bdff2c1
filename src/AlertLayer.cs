using Godot;
using System;

public partial class AlertLayer : CanvasLayer
{
	private Label _lblTitle;
	private Label _lblMsg;
	private Label _floatingMsg;
	private PanelContainer _panel;
	private PanelContainer _floatingPanel;
	private ColorRect _backdrop;
	private ColorRect _topStripe;
	private Button _btnOk;
	private ScrollContainer _scroll;
	private CenterContainer _modalContainer;
	private Timer _floatingTimer;

	public override void _Ready()
	{
		// ColorRect: interactivo (MouseFilter Stop)
		_backdrop = GetNode<ColorRect>("ColorRect");
		// CenterContainer: no interrumpe la interacción (MouseFilter Ignore)
		_modalContainer = GetNode<CenterContainer>("CenterContainer");

		// PanelContainer: contiene todo el contenido del modal
		_panel = GetNode<PanelContainer>("CenterContainer/PanelContainer");
		_topStripe = GetNode<ColorRect>("CenterContainer/PanelContainer/VBoxContainer/TopStripe");
		// Title: el título del modal
		_lblTitle = GetNode<Label>("CenterContainer/PanelContainer/VBoxContainer/Title");
		// ScrollContainer: contiene el área scrollable del mensaje
		_scroll = GetNode<ScrollContainer>("CenterContainer/PanelContainer/VBoxContainer/ScrollContainer");
		// Message: el mensaje principal
		_lblMsg = GetNode<Label>("CenterContainer/PanelContainer/VBoxContainer/ScrollContainer/Message");
		// BtnOk: botón para cerrar el modal
		_btnOk = GetNode<Button>("CenterContainer/PanelContainer/VBoxContainer/BtnOk");

		_floatingPanel = GetNodeOrNull<PanelContainer>("FloatingMargin/FloatingPanel");
		_floatingMsg = GetNodeOrNull<Label>("FloatingMargin/FloatingPanel/FloatingMessage");

		_btnOk.Pressed += HideModal;

		// Forzar al ScrollContainer a no desplegar scroll horizontal
		_scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
		// Configurar scroll vertical para que aparezca cuando el mensaje sea largo
		_scroll.VerticalScrollMode = ScrollContainer.ScrollMode.Auto;

		// Configurear el texto para que se vea completo: envolver palabras y no cortar
		_lblMsg.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_lblMsg.ClipText = false;
		// Centrar el texto para que no se desplace al hacer scroll
		_lblMsg.HorizontalAlignment = HorizontalAlignment.Center;
		_lblMsg.VerticalAlignment = VerticalAlignment.Center;
		// Hacer que el Label ocupe todo el espacio centrado
		_lblMsg.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		_lblMsg.SizeFlagsVertical = Control.SizeFlags.ExpandFill;

		// Recalcular tamaño del modal al cambiar la ventana
		GetViewport().SizeChanged += RecalculateAlertSize;
		_floatingTimer = new Timer();
		_floatingTimer.OneShot = true;
		_floatingTimer.WaitTime = 4;
		_floatingTimer.Timeout += HideFloatingNotice;
		// The timer is a child of this layer, so it only runs while this node is in the tree.
		AddChild(_floatingTimer);

		// Al inicio, el nodo raíz (CanvasLayer) debe ser visible para recibir inputs,
		// pero su CanvasItem principal (backdrop / modal container) se mantiene oculto.
		HideModal();
		HideFloatingNotice();
		Visible = true;
	}

	public override void _Notification(int what)
	{
		if (what == NotificationWMGoBackRequest)
		{
			if (_modalContainer != null && _modalContainer.Visible)
			{
				HideModal();
				// The back request is consumed only while the modal is open. Otherwise it passes
				// on untouched.
				GetViewport().SetInputAsHandled();
				return;
			}
		}
	}

	/// <summary>
	/// Muestra el modal de alerta con un mensaje y un tipo de alerta
	/// </summary>
	/// <param name="message">Mensaje a mostrar en la alerta</param>
	/// <param name="type">Tipo de alerta: "error", "success", "info" o "warning"</param>
	public void ShowAlert(string message, string type = "error")
	{
		// Null or blank types fall back to "error". Comparison is lowercase, so "Warning" also
		// matches. Unknown types get the error title and colours.
		string alertType = string.IsNullOrWhiteSpace(type) ? "error" : type.ToLower();

		// Establecer el título según el tipo seleccionado
		_lblTitle.Text = alertType switch
		{
			"success" => Tr("KEY_SUCCESS"),
			"info" => Tr("KEY_INFO"),
			"warning" => Tr("KEY_WARNING"),
			_ => Tr("KEY_ERROR")
		};

		// Sanear el mensaje para quitar errores técnicos y trazas de código antes de mostrarlo
		_lblMsg.Text = SanitizeVisibleMessage(message);

		// El nodo raíz (CanvasLayer) debe mantenerse visible para recibir input events
		Visible = true;
		// El backdrop y el contenedor del modal se muestran/ocultan para controlar la UI visible
		if (_backdrop != null)
		{
			_backdrop.Visible = true;
		}
		if (_modalContainer != null)
		{
			_modalContainer.Visible = true;
		}

		// Deferred so it runs after the modal is visible, because RecalculateAlertSize returns
		// early while _modalContainer is hidden. It also lets the new text be laid out before
		// sizes are read.
		CallDeferred(nameof(RecalculateAlertSize));

		ApplyAlertTypeStyle(alertType);
	}

	public void ShowFloatingNotice(string message, string type = "success")
	{
		// The floating nodes are optional (GetNodeOrNull). Without them, notices are silently
		// dropped.
		if (_floatingPanel == null || _floatingMsg == null)
		{
			return;
		}

		// "success" and any unknown type use the same blue accent as "info" in
		// ApplyFloatingNoticeStyle.
		string noticeType = string.IsNullOrWhiteSpace(type) ? "success" : type.ToLower();
		Visible = true;

		Vector2 viewportSize = GetViewport().GetVisibleRect().Size;
		// Width is the window minus a 16 px margin on each side, kept between 260 and 520. For
		// example, 400 gives 368, 200 gives 260 and 1200 gives 520.
		float floatingWidth = Mathf.Min(520f, Mathf.Max(260f, viewportSize.X - 32f));
		_floatingPanel.CustomMinimumSize = new Vector2(floatingWidth, 0);
		_floatingMsg.Text = SanitizeVisibleMessage(message);
		ApplyFloatingNoticeStyle(noticeType);
		_floatingPanel.Visible = true;
		// Start restarts the one-shot countdown, so a new notice stays the full 4 seconds even if
		// an earlier one was still showing.
		_floatingTimer?.Start();
	}

	private void HideModal()
	{
		// Mantener el nodo raíz visible para poder recibir nuevos eventos de input incluso estando "oculto".
		if (_backdrop != null)
		{
			_backdrop.Visible = false;
		}
		if (_modalContainer != null)
		{
			_modalContainer.Visible = false;
		}
	}

	private void HideFloatingNotice()
	{
		if (_floatingPanel != null)
		{
			_floatingPanel.Visible = false;
		}
	}
	/// <summary>
	/// Limpia mensajes visibles para el usuario final, en lugar de mostrar errores técnicos como:
	/// "System.Exception: No se pudo conectar..." o "at Backend.SqlClient.SqlDatabase.Query()"
	/// </summary>
	private string SanitizeVisibleMessage(string message)
	{
		// Null, empty or whitespace-only messages show an empty label rather than throwing.
		if (string.IsNullOrWhiteSpace(message))
			return "";

		string m = message.Replace("\r\n", "\n").Trim();
		// The order matters. The stack trace is cut first, then the inner exception marker, then
		// the type prefix. For example, "System.Exception: No se pudo conectar\n   at X" becomes
		// "No se pudo conectar". Both three-space and one-space "at" indents are accepted.
		int stackStart = m.IndexOf("\n   at ", StringComparison.Ordinal);
		if (stackStart < 0) stackStart = m.IndexOf("\n at ", StringComparison.Ordinal);
		if (stackStart >= 0)
			m = m.Substring(0, stackStart).Trim();

		int innerStart = m.IndexOf("\n ---> ", StringComparison.Ordinal);
		if (innerStart >= 0)
			m = m.Substring(0, innerStart).Trim();

		int sep = m.IndexOf(": ", StringComparison.Ordinal);
		// The prefix is only stripped when the text before the first ": " contains "Exception".
		// Ordinary messages with a colon stay whole. sep > 0 also leaves a leading ": " alone.
		if (sep > 0 && m.Substring(0, sep).Contains("Exception"))
			m = m.Substring(sep + 2).Trim();

		return m;
	}

	private StyleBoxFlat CreateButtonStyle(Color color)
	{
		var style = new StyleBoxFlat
		{
			BgColor = color
		};
		style.SetCornerRadiusAll(12);
		style.SetContentMargin(Side.Top, 14);
		style.SetContentMargin(Side.Bottom, 14);
		style.SetContentMargin(Side.Left, 18);
		style.SetContentMargin(Side.Right, 18);
		return style;
	}

	private void ApplyAlertTypeStyle(string alertType)
	{
		Color accentColor;
		Color buttonColor;
		Color buttonHoverColor;

		switch (alertType)
		{
			case "success":
				accentColor = new Color("#22C55E");
				buttonColor = new Color("#16A34A");
				buttonHoverColor = new Color("#15803D");
				break;
			case "info":
				accentColor = new Color("#2348B8");
				buttonColor = new Color("#1F40A8");
				buttonHoverColor = new Color("#19368F");
				break;
			case "warning":
				accentColor = new Color("#F59E0B");
				buttonColor = new Color("#D97706");
				buttonHoverColor = new Color("#B45309");
				break;
			default:
				accentColor = new Color("#E63946");
				buttonColor = new Color("#D62839");
				buttonHoverColor = new Color("#B91C1C");
				break;
		}

		if (_topStripe != null)
		{
			_topStripe.Color = accentColor;
		}

		_btnOk?.AddThemeStyleboxOverride("normal", CreateButtonStyle(buttonColor));
		_btnOk?.AddThemeStyleboxOverride("hover", CreateButtonStyle(buttonHoverColor));
		_btnOk?.AddThemeStyleboxOverride("pressed", CreateButtonStyle(buttonHoverColor));
	}

	private void ApplyFloatingNoticeStyle(string noticeType)
	{
		if (_floatingPanel == null)
		{
			return;
		}

		var accentColor = noticeType switch
		{
			"warning" => new Color("#F59E0B"),
			"error" => new Color("#E63946"),
			"info" => new Color("#2348B8"),
			_ => new Color("#2348B8")
		};

		var style = new StyleBoxFlat
		{
			BgColor = new Color("#FFFFFF"),
			BorderColor = accentColor,
			ShadowColor = new Color(0f, 0f, 0f, 0.18f),
			ShadowSize = 14,
			ShadowOffset = new Vector2(0, 6)
		};
		style.SetBorderWidthAll(1);
		style.SetCornerRadiusAll(12);
		style.SetContentMargin(Side.Top, 18);
		style.SetContentMargin(Side.Bottom, 18);
		style.SetContentMargin(Side.Left, 14);
		style.SetContentMargin(Side.Right, 14);
		_floatingPanel.AddThemeStyleboxOverride("panel", style);
	}

	private void RecalculateAlertSize()
	{
		if (_modalContainer == null || !_modalContainer.Visible || _panel == null || _scroll == null || _lblMsg == null)
		{
			return;
		}

		var viewportSize = GetViewport().GetVisibleRect().Size;
		float maxWidth = viewportSize.X * 0.88f;
		float maxHeight = viewportSize.Y * 0.82f;

		// For example, a window 1000 wide gives maxWidth 880, a panel of 720 and content of 656. A
		// window 300 wide gives a panel of 264, but the content floor is 220 instead of 200.
		float panelWidth = Mathf.Min(720, maxWidth);
		float contentWidth = Mathf.Max(220, panelWidth - 64);

		_panel.CustomMinimumSize = new Vector2(panelWidth, 0);
		// The scroll modes and autowrap are set again on every resize, not only in _Ready.
		_scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
		_scroll.VerticalScrollMode = ScrollContainer.ScrollMode.Auto;
		_scroll.CustomMinimumSize = new Vector2(contentWidth, 0);
		_lblMsg.AutowrapMode = TextServer.AutowrapMode.WordSmart;
		_lblMsg.CustomMinimumSize = new Vector2(contentWidth, 0);
		_lblMsg.Size = new Vector2(contentWidth, 0);

		// A second deferral, so the label's wrapped minimum height in ApplyScrollLimit reflects
		// the width set just above and not the previous one.
		CallDeferred(nameof(ApplyScrollLimit), maxHeight);
	}

	private void ApplyScrollLimit(float maxPanelHeight)
	{
		if (_modalContainer == null || !_modalContainer.Visible || _panel == null || _scroll == null || _lblMsg == null || _btnOk == null || _lblTitle == null)
		{
			return;
		}

		float titleHeight = _lblTitle.GetCombinedMinimumSize().Y;
		float okHeight = _btnOk.GetCombinedMinimumSize().Y;
		// Reserves room for the title, the button and 100 px of padding and spacing. For example,
		// with a window 800 high, maxPanelHeight is 656. A title of 30 and a button of 50 reserve
		// 180, leaving 476 for the message. The result never drops below 120, even on very short
		// windows.
		float reservedHeight = titleHeight + okHeight + 100;
		float availableHeight = Mathf.Max(120, maxPanelHeight - reservedHeight);
		// Si el mensaje es más corto que ese tamaño, usar solo su altura real
		float mensajeMinimumHeight = _lblMsg.GetCombinedMinimumSize().Y;
		// A short message gets its real height and a long one is capped at the available height.
		// The ScrollContainer then shows a vertical bar for the rest.
		float scrollHeight = Mathf.Min(mensajeMinimumHeight, availableHeight);

		_scroll.HorizontalScrollMode = ScrollContainer.ScrollMode.Disabled;
		_scroll.VerticalScrollMode = ScrollContainer.ScrollMode.Auto;

		float scrollWidth = _scroll.CustomMinimumSize.X;
		_scroll.CustomMinimumSize = new Vector2(scrollWidth, scrollHeight);
		_scroll.Size = new Vector2(scrollWidth, scrollHeight);

		bool needsScroll = mensajeMinimumHeight > availableHeight;
		float messageHeight = needsScroll ? mensajeMinimumHeight : scrollHeight;

		_lblMsg.HorizontalAlignment = HorizontalAlignment.Center;
		// While scrolling, the text is aligned to the top so the start of the message shows first.
		// Centering is kept only when everything fits.
		_lblMsg.VerticalAlignment = needsScroll ? VerticalAlignment.Top : VerticalAlignment.Center;
		_lblMsg.SizeFlagsHorizontal = Control.SizeFlags.ExpandFill;
		_lblMsg.SizeFlagsVertical = Control.SizeFlags.ShrinkBegin;

		_lblMsg.CustomMinimumSize = new Vector2(scrollWidth, messageHeight);
		_lblMsg.Size = new Vector2(scrollWidth, messageHeight);
		// Resets the label to the scroll origin after it is resized, so no earlier offset is left
		// over.
		_lblMsg.Position = Vector2.Zero;
	}
}
