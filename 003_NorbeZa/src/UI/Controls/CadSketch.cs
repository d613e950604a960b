/*
 * Renders a preview on a dark background. For the stair kind it draws a scaled plan of flight and
 * landing bays from the layout built in SetStair. For the other kinds it draws fixed schematic
 * sketches sized to the control. SetStair and ClearStair store the layout and request a redraw.
 * OnRender chooses the drawing by Kind and then adds the caption near the bottom-left. Each render
 * step runs inside a catch-all, so a failure leaves a blank or partial picture instead of an
 * exception.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using NorbeZa.Calculations;
using NorbeZa.Models;

namespace NorbeZa.UI.Controls;

/// <summary>Vector preview for member geometry or generated stair layout (never throws in OnRender).</summary>
public sealed class CadSketch : FrameworkElement
{
    /// <summary>
    /// Defaults to Stair; AffectsRender makes every change trigger OnRender.
    /// </summary>
    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(CadSketchKind), typeof(CadSketch),
            new FrameworkPropertyMetadata(CadSketchKind.Stair, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Empty by default; with AffectsRender, setting a new caption redraws the control.
    /// </summary>
    public static readonly DependencyProperty CaptionProperty =
        DependencyProperty.Register(nameof(Caption), typeof(string), typeof(CadSketch),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Shared static brushes and pens are frozen, so every CadSketch instance reuses the same
    /// immutable objects.
    /// </summary>
    private static readonly Brush BackgroundBrush = Freeze(new SolidColorBrush(Color.FromRgb(11, 18, 32)));
    private static readonly Brush LandingFill = Freeze(new SolidColorBrush(Color.FromArgb(85, 0xF5, 0xC5, 0x18)));
    private static readonly Brush FlightFill = Freeze(new SolidColorBrush(Color.FromRgb(0x16, 0x24, 0x3A)));
    private static readonly Brush CaptionBrush = Freeze(new SolidColorBrush(Color.FromRgb(0xCB, 0xD5, 0xE1)));
    private static readonly Pen CyanPen = FreezePen(Color.FromRgb(0x4E, 0xC3, 0xE0), 2.2);
    private static readonly Pen YellowPen = FreezePen(Color.FromRgb(0xF5, 0xC5, 0x18), 1.2);
    private static readonly Pen TreadPen = FreezePen(Color.FromRgb(0xE8, 0x5D, 0x5D), 0.9);

    private StairGeometry? _stair;
    /// <summary>
    /// Read only by DrawStairPlan, which draws nothing when this is null or has no bays.
    /// </summary>
    private StairPreviewLayout? _layout;

    public CadSketchKind Kind
    {
        get => (CadSketchKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public string Caption
    {
        get => (string)GetValue(CaptionProperty);
        set => SetValue(CaptionProperty, value);
    }

    /// <summary>
    /// Draws the full fabricated stair (multi-flight + landings) or a real plan footprint
    /// when <paramref name="plan"/> is supplied.
    /// </summary>
    public void SetStair(StairGeometry? geometry, StairInput input, FlightPlan? plan = null)
    {
        _stair = geometry;
        try
        {
            // Any exception from Build leaves _layout null, so the plan draws nothing rather than
            // an earlier stair.
            _layout = StairElevationPreview.Build(input, geometry!, plan);
        }
        catch
        {
            _layout = null;
        }

        // _layout is a plain field rather than a dependency property, so WPF would not repaint
        // without this call.
        InvalidateVisual();
    }

    public void ClearStair()
    {
        _stair = null;
        _layout = new StairPreviewLayout();
        // Setting Caption only redraws if the text changes, so the InvalidateVisual below still
        // clears the old plan when the caption is already this text.
        Caption = "Press Test to preview flights and landings";
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        try
        {
            var w = ActualWidth;
            var h = ActualHeight;
            // Skips drawing while the size is zero, non-finite or under 8 px, as it is before the
            // first layout pass.
            if (!IsFinitePositive(w) || !IsFinitePositive(h) || w < 8 || h < 8)
            {
                return;
            }

            // The background is painted first so every later shape sits on top of it.
            dc.DrawRectangle(BackgroundBrush!, null, new Rect(0, 0, w, h));

            switch (Kind)
            {
                case CadSketchKind.Column:
                    DrawColumn(dc, w, h);
                    break;
                case CadSketchKind.Beam:
                    DrawBeam(dc, w, h);
                    break;
                case CadSketchKind.Purlin:
                    DrawPurlin(dc, w, h);
                    break;
                case CadSketchKind.Brace:
                    DrawBrace(dc, w, h);
                    break;
                case CadSketchKind.Mezz:
                    DrawMezz(dc, w, h);
                    break;
                // Reached for Stair and for any value not listed above.
                default:
                    DrawStairPlan(dc, w, h);
                    break;
            }

            if (!string.IsNullOrWhiteSpace(Caption))
            {
                // Falls back to 1.0 when the DPI query throws or returns a non-finite or
                // non-positive value.
                var pixelsPerDip = 1.0;
                try
                {
                    pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
                    if (!IsFinitePositive(pixelsPerDip))
                    {
                        pixelsPerDip = 1.0;
                    }
                }
                catch
                {
                    pixelsPerDip = 1.0;
                }

                var text = new FormattedText(
                    Caption,
                    CultureInfo.CurrentCulture,
                    FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"),
                    11,
                    CaptionBrush!,
                    pixelsPerDip);
                // The caption sits 18 px above the bottom edge, but never higher than y = 4; for
                // example, h = 20 gives y = 4.
                dc.DrawText(text, new Point(8, Math.Max(4, h - 18)));
            }
        }
        catch
        {
            // Visual-only.
        }
    }

    /// <summary>
    /// Fits the layout's millimetre extents inside 22 px side margins and a 44 px vertical reserve:
    /// 14 px at the top, and the rest at the bottom for the caption.
    /// </summary>
    private void DrawStairPlan(DrawingContext dc, double w, double h)
    {
        var layout = _layout;
        if (layout == null || layout.Bays == null || layout.Bays.Count == 0)
        {
            return;
        }

        const double margin = 22;
        var maxBodyW = w - 2 * margin;
        var maxBodyH = h - 44;
        if (maxBodyW < 8 || maxBodyH < 8)
        {
            return;
        }

        // A single scale for both axes keeps the aspect ratio. For example, with maxBodyW 256,
        // maxBodyH 156, ExtentX 4000 and ExtentY 1200, the scale is min(0.064, 0.13) = 0.064. A
        // negative or infinite scale, such as when both extents are zero, stops drawing.
        var scale = Math.Min(maxBodyW / layout.ExtentX, maxBodyH / layout.ExtentY);
        if (!IsFinitePositive(scale))
        {
            return;
        }

        var bodyW = layout.ExtentX * scale;
        var bodyH = layout.ExtentY * scale;
        // Centres the scaled body. With bodyH = 1200 × 0.064 = 76.8, y0 = 14 + (156 − 76.8) / 2 =
        // 53.6.
        var x0 = margin + (maxBodyW - bodyW) / 2;
        var y0 = 14 + (maxBodyH - bodyH) / 2;

        // Converts mm to pixels relative to the layout minimum; larger mm Y is drawn lower, with
        // no axis flip.
        Point Map(double mmX, double mmY) =>
            new(x0 + (mmX - layout.MinX) * scale, y0 + (mmY - layout.MinY) * scale);

        foreach (var bay in layout.Bays)
        {
            // Each bay is a parallelogram. It runs from origin to end and is offset sideways by
            // the width vector (WidthX, WidthY); p0 to p3 trace its outline in order.
            var p0 = Map(bay.OriginX, bay.OriginY);
            var p1 = Map(bay.EndX, bay.EndY);
            var p2 = Map(bay.EndX + bay.WidthX, bay.EndY + bay.WidthY);
            var p3 = Map(bay.OriginX + bay.WidthX, bay.OriginY + bay.WidthY);

            var shape = new StreamGeometry();
            using (StreamGeometryContext ctx = shape.Open())
            {
                ctx.BeginFigure(p0, isFilled: true, isClosed: true);
                ctx.LineTo(p1, isStroked: true, isSmoothJoin: false);
                ctx.LineTo(p2, isStroked: true, isSmoothJoin: false);
                ctx.LineTo(p3, isStroked: true, isSmoothJoin: false);
            }

            if (shape.CanFreeze)
            {
                shape.Freeze();
            }

            // Flights get a dark fill with a cyan outline; landings get a translucent yellow fill
            // with a yellow outline.
            var fill = bay.Kind == StairPreviewBayKind.Flight ? FlightFill : LandingFill;
            var pen = bay.Kind == StairPreviewBayKind.Flight ? CyanPen : YellowPen;
            dc.DrawGeometry(fill, pen, shape);

            if (bay.Kind == StairPreviewBayKind.Flight)
            {
                var ax = bay.EndX - bay.OriginX;
                var ay = bay.EndY - bay.OriginY;
                // A run of 1 mm or less is skipped before normalising, so the division never uses
                // a near-zero length.
                var runLen = Math.Sqrt(ax * ax + ay * ay);
                if (runLen > 1)
                {
                    var ux = ax / runLen;
                    var uy = ay / runLen;
                    // Draws at most 48 tread lines per flight. Each starts at its mm offset along
                    // the run and spans the bay width.
                    var treads = Math.Min(bay.TreadOffsetsAlongRunMm.Count, 48);
                    for (var ti = 0; ti < treads; ti++)
                    {
                        var off = bay.TreadOffsetsAlongRunMm[ti];
                        var sx = bay.OriginX + ux * off;
                        var sy = bay.OriginY + uy * off;
                        var ex = sx + bay.WidthX;
                        var ey = sy + bay.WidthY;
                        dc.DrawLine(TreadPen, Map(sx, sy), Map(ex, ey));
                    }
                }
            }

            // The midpoint of origin and far corner (end plus width) is the parallelogram's
            // centre, where the label goes.
            var centre = Map((bay.OriginX + bay.EndX + bay.WidthX) / 2, (bay.OriginY + bay.EndY + bay.WidthY) / 2);
            DrawLabel(dc, bay.Label, centre);
        }
    }

    /// <summary>
    /// Centres the text on the point using its measured width and height. Unlike the caption,
    /// pixelsPerDip is fixed at 1.0.
    /// </summary>
    private static void DrawLabel(DrawingContext dc, string text, Point centre)
    {
        var ft = new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            new Typeface("Segoe UI"),
            11,
            CaptionBrush!,
            1.0);
        dc.DrawText(ft, new Point(centre.X - ft.Width / 2, centre.Y - ft.Height / 2));
    }

    /// <summary>
    /// Also rejects values of 1e12 or more, so huge sizes or scales are treated like invalid ones.
    /// </summary>
    private static bool IsFinitePositive(double v) => !double.IsNaN(v) && !double.IsInfinity(v) && v > 0 && v < 1e12;

    private static Brush Freeze(SolidColorBrush brush)
    {
        if (brush.CanFreeze)
        {
            brush.Freeze();
        }

        return brush;
    }

    private static Pen FreezePen(Color color, double thickness)
    {
        var pen = new Pen(Freeze(new SolidColorBrush(color)), thickness) { LineJoin = PenLineJoin.Round };
        if (pen.CanFreeze)
        {
            pen.Freeze();
        }

        return pen;
    }

    /// <summary>
    /// The square section is 55% of the smaller side, centred at 52% of the height. The inner
    /// square is 38% of it, and a hole is inset 4 px. For w=300, h=200: outer 110, inner 41.8, and
    /// bolt dots 35.2 px from centre on each axis.
    /// </summary>
    private static void DrawColumn(DrawingContext dc, double w, double h)
    {
        var section = new SolidColorBrush(Color.FromRgb(214, 222, 232));
        var web = new SolidColorBrush(Color.FromRgb(78, 195, 224));
        var hole = new SolidColorBrush(Color.FromRgb(11, 18, 32));
        var cx = w * 0.5;
        var cy = h * 0.52;
        var outer = Math.Min(w, h) * 0.55;
        var inner = outer * 0.38;
        dc.DrawRectangle(section, new Pen(Brushes.White, 1), new Rect(cx - outer / 2, cy - outer / 2, outer, outer));
        dc.DrawRectangle(web, null, new Rect(cx - inner / 2, cy - inner / 2, inner, inner));
        dc.DrawRectangle(hole, null, new Rect(cx - inner / 2 + 4, cy - inner / 2 + 4, inner - 8, inner - 8));
        var bolt = outer * 0.18;
        foreach (var (sx, sy) in new[] { (-1, -1), (1, -1), (-1, 1), (1, 1) })
        {
            dc.DrawEllipse(hole, null, new Point(cx + sx * (outer / 2 - bolt), cy + sy * (outer / 2 - bolt)), 4, 4);
        }
    }

    /// <summary>
    /// Draws a 28 px tall outline inset 24 px from the sides over a dashed centre line that extends
    /// 8 px further out on each side.
    /// </summary>
    private static void DrawBeam(DrawingContext dc, double w, double h)
    {
        var beam = new Pen(new SolidColorBrush(Color.FromRgb(78, 195, 224)), 4);
        var com = new Pen(new SolidColorBrush(Color.FromRgb(245, 197, 24)), 1) { DashStyle = DashStyles.Dash };
        var cy = h * 0.5;
        dc.DrawLine(com, new Point(16, cy), new Point(w - 16, cy));
        dc.DrawLine(beam, new Point(24, cy - 14), new Point(w - 24, cy - 14));
        dc.DrawLine(beam, new Point(24, cy + 14), new Point(w - 24, cy + 14));
        dc.DrawLine(beam, new Point(24, cy - 14), new Point(24, cy + 14));
        dc.DrawLine(beam, new Point(w - 24, cy - 14), new Point(w - 24, cy + 14));
    }

    /// <summary>
    /// Draws a horizontal line ending in hooked end strokes 12 px long, with a dot 36 px in from
    /// each side.
    /// </summary>
    private static void DrawPurlin(DrawingContext dc, double w, double h)
    {
        var sec = new Pen(new SolidColorBrush(Color.FromRgb(232, 119, 34)), 2.4);
        var cy = h * 0.55;
        dc.DrawLine(sec, new Point(20, cy), new Point(w - 20, cy));
        dc.DrawLine(sec, new Point(20, cy - 10), new Point(20, cy + 10));
        dc.DrawLine(sec, new Point(20, cy + 10), new Point(32, cy + 10));
        dc.DrawLine(sec, new Point(w - 20, cy - 10), new Point(w - 20, cy + 10));
        dc.DrawLine(sec, new Point(w - 20, cy + 10), new Point(w - 32, cy + 10));
        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(245, 197, 24)), null, new Point(36, cy), 3, 3);
        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(245, 197, 24)), null, new Point(w - 36, cy), 3, 3);
    }

    /// <summary>
    /// Draws an X brace between corners inset 28 px, with a 22×16 gusset block at each corner.
    /// </summary>
    private static void DrawBrace(DrawingContext dc, double w, double h)
    {
        var brace = new Pen(new SolidColorBrush(Color.FromRgb(78, 195, 224)), 2.2);
        var gusset = new SolidColorBrush(Color.FromRgb(148, 163, 184));
        var inset = 28.0;
        dc.DrawRectangle(gusset, null, new Rect(inset - 10, inset - 10, 22, 16));
        dc.DrawRectangle(gusset, null, new Rect(w - inset - 12, inset - 10, 22, 16));
        dc.DrawRectangle(gusset, null, new Rect(inset - 10, h - inset - 6, 22, 16));
        dc.DrawRectangle(gusset, null, new Rect(w - inset - 12, h - inset - 6, 22, 16));
        dc.DrawLine(brace, new Point(inset, inset), new Point(w - inset, h - inset));
        dc.DrawLine(brace, new Point(w - inset, inset), new Point(inset, h - inset));
    }

    /// <summary>
    /// Draws a deck outline split into 4 bays by 3 dividers, with 7 grating lines (8 strips). Plate
    /// markers sit at all 5×4 = 20 bay and row grid points.
    /// </summary>
    private static void DrawMezz(DrawingContext dc, double w, double h)
    {
        var deck = new Pen(new SolidColorBrush(Color.FromRgb(78, 195, 224)), 2.5);
        var grating = new Pen(new SolidColorBrush(Color.FromRgb(232, 119, 34)), 1.1);
        var plate = new SolidColorBrush(Color.FromRgb(226, 232, 240));
        var margin = 22.0;
        var bayCount = 4;
        var spanRows = 3;
        dc.DrawRectangle(null, deck, new Rect(margin, margin, w - margin * 2, h - margin * 2 - 8));
        for (var index = 1; index < bayCount; index++)
        {
            var x = margin + (w - margin * 2) * index / bayCount;
            dc.DrawLine(deck, new Point(x, margin), new Point(x, h - margin - 8));
        }
        for (var index = 1; index < 8; index++)
        {
            var y = margin + (h - margin * 2 - 8) * index / 8.0;
            dc.DrawLine(grating, new Point(margin, y), new Point(w - margin, y));
        }
        for (var nx = 0; nx <= bayCount; nx++)
        {
            for (var ny = 0; ny <= spanRows; ny++)
            {
                var px = margin + (w - margin * 2) * nx / bayCount;
                var py = margin + (h - margin * 2 - 8) * ny / spanRows;
                dc.DrawRectangle(plate, null, new Rect(px - 3, py - 3, 6, 6));
            }
        }
    }
}
