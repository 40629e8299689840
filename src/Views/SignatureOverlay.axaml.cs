/*
 * Collects a handwritten signature on Pad. A press starts a new black, round-capped polyline, each
 * move adds the pointer position to it, and the release ends it. CapturePng renders the finished
 * strokes to PNG bytes, and ClearPad throws them away. _stroke is the only state the pointer
 * handlers share, and it is null between strokes.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Media.Imaging;

namespace IxveVio.Views;

/// <summary>Drawing pad for the customer's signature; each pointer stroke becomes a polyline.</summary>
public partial class SignatureOverlay : UserControl
{
    /// <summary>
    /// The stroke being drawn right now; it is null while no button is held, so a move without a
    /// press draws nothing.
    /// </summary>
    private Polyline? _stroke;

    public SignatureOverlay()
    {
        InitializeComponent();
    }

    /// <summary>The pad as PNG bytes, or null when nothing is drawn.</summary>
    public byte[]? CapturePng()
    {
        if (Pad.Children.Count == 0)
            return null;

        // The bitmap takes its size from Pad's set Width and Height, cut down to whole pixels, so
        // a width of 300.7 becomes 300.
        var size = new PixelSize((int)Pad.Width, (int)Pad.Height);
        using var bitmap = new RenderTargetBitmap(size);
        bitmap.Render(Pad);
        using var stream = new MemoryStream();
        bitmap.Save(stream);
        return stream.ToArray();
    }

    public void ClearPad()
    {
        _stroke = null;
        Pad.Children.Clear();
    }

    private void OnClearClicked(object? sender, RoutedEventArgs e) => ClearPad();

    private void OnPadPressed(object? sender, PointerPressedEventArgs e)
    {
        var point = e.GetPosition(Pad);
        // The press point is added twice so that a tap with no movement still leaves a two-point
        // line on the pad.
        _stroke = new Polyline
        {
            Stroke = Brushes.Black,
            StrokeThickness = 2.5,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
            Points = new Points { point, point }
        };
        Pad.Children.Add(_stroke);
        // Capturing the pointer keeps move and release events going to Pad after the pointer
        // leaves it, so the stroke still ends on release.
        e.Pointer.Capture(Pad);
    }

    private void OnPadMoved(object? sender, PointerEventArgs e)
    {
        if (_stroke == null)
            return;

        // A new list makes the polyline rebuild its geometry.
        _stroke.Points = new Points(_stroke.Points) { e.GetPosition(Pad) };
    }

    private void OnPadReleased(object? sender, PointerReleasedEventArgs e)
    {
        _stroke = null;
        e.Pointer.Capture(null);
    }
}
