/*
 * Lets the user drag the logo, QR and message previews to place them, storing each position in the
 * view model as percentages. A left-button press on an element chooses a target and canvas from
 * its Tag, switches that target to custom positioning, records where the pointer grabbed it and
 * captures the mouse. Each move while the button is held turns the element's new top-left corner
 * into percentages through SetPosition. Releasing the button or losing capture clears the shared
 * drag state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BelriNix.Player.Windows.ViewModels;

namespace BelriNix.Player.Windows.Views;

public partial class ScreenCompositionView : UserControl
{
    /// <summary>
    /// These drag fields are set together on press and cleared together by ClearDrag, and a move
    /// does nothing unless all are set.
    /// </summary>
    private FrameworkElement? _draggedElement;
    private Grid? _dragCanvas;
    private Point _dragOffset;
    private string? _dragTarget;

    public ScreenCompositionView()
    {
        InitializeComponent();
    }

    private void PreviewElement_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element || DataContext is not PersonalizationViewModel viewModel)
        {
            return;
        }

        // Clicks on an element whose Tag is missing or unrecognised are ignored.
        var target = element.Tag as string;
        var canvas = target switch
        {
            "Logo" => LogoPreviewCanvas,
            "Qr" => QrPreviewCanvas,
            "Message" => MessagePreviewCanvas,
            _ => null
        };
        if (canvas is null || target is null)
        {
            return;
        }

        var pointerOnCanvas = e.GetPosition(canvas);
        var elementOnCanvas = element.TranslatePoint(new Point(0, 0), canvas);
        // The pointer's offset inside the element, floored at zero, keeps the grab point under the
        // cursor rather than snapping the corner to it.
        _dragOffset = new Point(Math.Max(0, pointerOnCanvas.X - elementOnCanvas.X), Math.Max(0, pointerOnCanvas.Y - elementOnCanvas.Y));
        SetCustomMode(viewModel, target);
        // Writing the current position on press pins the element where it is shown even if it is
        // never moved.
        SetPosition(viewModel, target, elementOnCanvas.X, elementOnCanvas.Y);
        _draggedElement = element;
        _dragCanvas = canvas;
        _dragTarget = target;
        // Capture keeps move and up events arriving after the pointer leaves the element.
        element.CaptureMouse();
        e.Handled = true;
    }

    private void PreviewElement_MouseMove(object sender, MouseEventArgs e)
    {
        if (_draggedElement is null || _dragCanvas is null || _dragTarget is null ||
            DataContext is not PersonalizationViewModel viewModel || e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }

        var pointer = e.GetPosition(_dragCanvas);
        SetPosition(viewModel, _dragTarget, pointer.X - _dragOffset.X, pointer.Y - _dragOffset.Y);
        e.Handled = true;
    }

    private void PreviewElement_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_draggedElement is not null)
        {
            // Releasing capture raises LostMouseCapture, which clears again, so the double clear
            // is harmless.
            Mouse.Capture(null);
        }

        ClearDrag();
        e.Handled = true;
    }

    private void PreviewElement_LostMouseCapture(object sender, MouseEventArgs e) => ClearDrag();

    private static void SetCustomMode(PersonalizationViewModel viewModel, string target)
    {
        if (target == "Logo") viewModel.Position = "Posição personalizada";
        else if (target == "Qr") viewModel.QrCodePosition = "Posição personalizada";
        else if (target == "Message") viewModel.MessagePosition = "Posição personalizada";
    }

    private static void SetPosition(PersonalizationViewModel viewModel, string target, double left, double top)
    {
        // Max(1, ...) keeps the divisor positive when an element is as large as the extent; for
        // example, a logo with PreviewWidth 160 at left 400 gives 400 / 800 * 100 = 50.
        var (availableWidth, availableHeight) = target switch
        {
            "Logo" => (Math.Max(1, 960 - viewModel.PreviewWidth), Math.Max(1, 540 - viewModel.PreviewWidth)),
            "Qr" => (Math.Max(1, 960 - viewModel.PreviewQrBoxSize), Math.Max(1, 540 - viewModel.PreviewQrBoxSize - 30)),
            _ => (Math.Max(1, 960 - viewModel.PreviewMessageWidth), 390)
        };

        // Clamping keeps values within 0 to 100 when dragged past an edge.
        var x = Math.Clamp(left / availableWidth * 100, 0, 100);
        var y = Math.Clamp(top / availableHeight * 100, 0, 100);

        if (target == "Logo")
        {
            viewModel.PositionXPercent = x;
            viewModel.PositionYPercent = y;
        }
        else if (target == "Qr")
        {
            viewModel.QrPositionXPercent = x;
            viewModel.QrPositionYPercent = y;
        }
        else
        {
            viewModel.MessagePositionXPercent = x;
            viewModel.MessagePositionYPercent = y;
        }
    }

    private void ClearDrag()
    {
        _draggedElement = null;
        _dragCanvas = null;
        _dragTarget = null;
    }
}
