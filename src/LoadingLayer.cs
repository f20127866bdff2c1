/*
 * Shows a spinning loading icon that stays hidden with processing off until ShowLoader resets its
 * rotation and enables both, while HideLoader turns both off again.
 */
using Godot;

public partial class LoadingLayer : CanvasLayer
{
    private TextureRect _icono;

    public override void _Ready()
    {
        _icono = GetNode<TextureRect>("CenterContainer/Icon");
        // Centers the pivot so the icon spins in place.
        _icono.PivotOffset = _icono.Size / 2;
        Hide();
        SetProcess(false);
    }

    public override void _Process(double delta)
    {
        if (_icono == null)
        {
            return;
        }

        // Turns one full circle per second, so a frame with delta 0.5 adds 180 degrees.
        _icono.Rotation += (float)Mathf.DegToRad(360.0 * delta);
    }

    public override void _Notification(int what)
    {
        // The back request is only swallowed while the loader is visible.
        if (what == Node.NotificationWMGoBackRequest && Visible)
        {
            GetViewport().SetInputAsHandled();
        }
    }

    public void ShowLoader()
    {
        if (_icono != null)
        {
            _icono.Rotation = 0;
        }

        Show();
        SetProcess(true);
    }

    public void HideLoader()
    {
        Hide();
        SetProcess(false);
    }
}
