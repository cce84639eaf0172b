/*
 * A spinning-arc busy indicator whose geometry is built from template parts. Diameter, stroke
 * thickness and active state are dependency properties. Their change callbacks await a task that
 * OnApplyTemplate completes, so values set before the template exists are applied once the parts
 * are found. IsActive switches visibility between Visible and Hidden, which keeps the ring's
 * layout space while it is idle.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace beltetro.ellaLin.Controls;

public class ProgressRing : Control
{
    /// <summary>
    /// These names must match x:Name values in the control template; any part that is missing is
    /// simply skipped by the callbacks.
    /// </summary>
    private const string PathFigureName = "PathFigure";
    private const string ArcSegmentName = "ArcSegment";
    private const string RotateTransformName = "RotateTransform";
    private const string PathName = "Path";
    private const int DefaultStrokeThickness = 3;

    /// <summary>
    /// Completed once by the first OnApplyTemplate; a later call cannot complete it again, and
    /// awaiting a completed task continues straight away.
    /// </summary>
    private readonly TaskCompletionSource<bool> _applyTemplateTaskSource = new();

    private PathFigure? _pathFigure;
    private ArcSegment? _arcSegment;
    private Path? _path;
    private RotateTransform? _rotateTransform;

    public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
        nameof(IsActive), typeof(bool), typeof(ProgressRing),
        new PropertyMetadata(false, OnIsActiveChanged));

    public static readonly DependencyProperty DiameterProperty = DependencyProperty.Register(
        nameof(Diameter), typeof(int), typeof(ProgressRing),
        new PropertyMetadata(0, OnDiameterChanged));

    public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
        nameof(StrokeThickness), typeof(int), typeof(ProgressRing),
        new PropertyMetadata(DefaultStrokeThickness, OnStrokeThicknessChanged));

    public int StrokeThickness
    {
        get => (int)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public int Diameter
    {
        get => (int)GetValue(DiameterProperty);
        set => SetValue(DiameterProperty, value);
    }

    public bool IsActive
    {
        get => (bool)GetValue(IsActiveProperty);
        set => SetValue(IsActiveProperty, value);
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _pathFigure = GetTemplateChild(PathFigureName) as PathFigure;
        _arcSegment = GetTemplateChild(ArcSegmentName) as ArcSegment;
        _rotateTransform = GetTemplateChild(RotateTransformName) as RotateTransform;
        // GetTemplateChild returns null for absent or wrongly typed parts, and each use below
        // checks for null.
        _path = GetTemplateChild(PathName) as Path;

        if (_path != null)
        {
            // The default thickness is applied first. A StrokeThickness callback that is waiting
            // on the template then overwrites it with the property value once the task completes.
            _path.StrokeThickness = DefaultStrokeThickness;
        }

        // Sets the visibility directly here because an IsActive value that was never changed fires
        // no callback.
        Visibility = IsActive ? Visibility.Visible : Visibility.Hidden;

        _applyTemplateTaskSource.TrySetResult(true);
    }

    /// <summary>
    /// async void is required to await inside a property-changed callback. The default Diameter 0
    /// fires no callback, so the template's own geometry stays until a value is set.
    /// </summary>
    private static async void OnDiameterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ProgressRing ring)
        {
            await ring._applyTemplateTaskSource.Task;

            // Example: Diameter 40 gives half 20, so the arc starts at (20,0), ends at (20,40)
            // with radius 20, and rotates around (20,20).
            var halfDiameter = ring.Diameter / 2.0;

            if (ring._pathFigure != null)
                ring._pathFigure.StartPoint = new System.Windows.Point(halfDiameter, 0);

            if (ring._arcSegment != null)
            {
                ring._arcSegment.Point = new System.Windows.Point(halfDiameter, ring.Diameter);
                ring._arcSegment.Size = new System.Windows.Size(halfDiameter, halfDiameter);
            }

            if (ring._rotateTransform != null)
            {
                ring._rotateTransform.CenterX = halfDiameter;
                ring._rotateTransform.CenterY = halfDiameter;
            }
        }
    }

    private static async void OnStrokeThicknessChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ProgressRing ring)
        {
            await ring._applyTemplateTaskSource.Task;
            if (ring._path != null)
                ring._path.StrokeThickness = ring.StrokeThickness;
        }
    }

    /// <summary>
    /// Waits for the template so that visibility changes made before it loads are not overwritten
    /// by OnApplyTemplate.
    /// </summary>
    private static async void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ProgressRing ring)
        {
            await ring._applyTemplateTaskSource.Task;
            ring.Visibility = ring.IsActive ? Visibility.Visible : Visibility.Hidden;
        }
    }
}
