/*
 * Places a CadSketch under a title text block and forwards the Title and Kind properties to those
 * child elements. For stairs it passes the data to the sketch. It then builds the sketch caption
 * and the title text from the resolved flights and the preview layout.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using NorbeZa.Calculations;
using NorbeZa.Models;

namespace NorbeZa.UI.Controls;

/// <summary>Labelled CAD-style preview in the ribbon example row.</summary>
public partial class ExampleBox : UserControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(ExampleBox),
            new PropertyMetadata("Example", OnTitleChanged));

    public static readonly DependencyProperty KindProperty =
        DependencyProperty.Register(nameof(Kind), typeof(CadSketchKind), typeof(ExampleBox),
            new PropertyMetadata(CadSketchKind.Stair, OnKindChanged));

    public ExampleBox()
    {
        InitializeComponent();
        // Default property values never raise the change callbacks, so Loaded copies the current
        // Title and Kind into the children once.
        Loaded += (_, _) =>
        {
            TitleBlock.Text = Title;
            Sketch.Kind = Kind;
        };
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public CadSketchKind Kind
    {
        get => (CadSketchKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    /// <summary>Shows the full mm staircase labelled as flights and landings.</summary>
    public void SetStair(StairGeometry? geometry, StairInput input, FlightPlan? plan = null)
    {
        // The sketch is updated even for null geometry, so its stored layout is replaced before
        // the early return.
        Sketch.SetStair(geometry, input, plan);
        if (geometry == null)
        {
            Sketch.Caption = "Press Test to preview flights and landings";
            Title = "NORLATRA spec stair — plan";
            return;
        }

        var flights = StairElevationPreview.ResolveFlights(input, geometry, plan);
        // Build runs here as well as inside Sketch.SetStair; here any exception propagates to the
        // caller.
        var layout = StairElevationPreview.Build(input, geometry, plan);
        Sketch.Caption = StairElevationPreview.Caption(geometry, layout);
        // Flights are joined with " + ". For example, flights shown as 12 and 10 with one
        // intermediate landing give "… — 12 + 10, 1 landing(s)".
        Title = layout.IntermediateLandingCount == 0
            ? $"NORLATRA spec stair — {string.Join(" + ", flights)} (no mid landing)"
            : $"NORLATRA spec stair — {string.Join(" + ", flights)}, {layout.IntermediateLandingCount} landing(s)";
    }

    public void ClearStair()
    {
        Sketch.ClearStair();
        Title = "NORLATRA spec stair — plan (press Test)";
    }

    /// <summary>
    /// The null check covers changes that arrive before InitializeComponent has created TitleBlock;
    /// Loaded applies the value later.
    /// </summary>
    private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ExampleBox box && box.TitleBlock != null)
        {
            box.TitleBlock.Text = (string)e.NewValue;
        }
    }

    /// <summary>
    /// The same guard as for Title, covering changes that arrive before InitializeComponent has
    /// created Sketch.
    /// </summary>
    private static void OnKindChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ExampleBox box && box.Sketch != null)
        {
            box.Sketch.Kind = (CadSketchKind)e.NewValue;
        }
    }
}
