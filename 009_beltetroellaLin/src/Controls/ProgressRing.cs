using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace beltetro.ellaLin.Controls
{
    /// <summary>
    /// Represents a control that displays its progress with a circular arc rotating around its center point. 
    /// </summary>
    public class ProgressRing : Control
    {
        /// <summary>
        /// Identifies the IsActive property.
        /// </summary>
        public static readonly DependencyProperty IsActiveProperty = DependencyProperty.Register(
            "IsActive", typeof(bool), typeof(ProgressRing), new PropertyMetadata(false, OnIsActiveChanged));

        /// <summary>
        /// Identifies the Diameter property.
        /// </summary>
        public static readonly DependencyProperty DiameterProperty =
            DependencyProperty.Register("Diameter", typeof(int), typeof(ProgressRing), new PropertyMetadata(default(int), OnDiameterChanged));

        /// <summary>
        /// Identifies the StrokeThickness property.
        /// </summary>
        public static readonly DependencyProperty StrokeThicknessProperty =
            DependencyProperty.Register("StrokeThickness", typeof(int), typeof(ProgressRing), new PropertyMetadata(DefaultStrokeThickness, OnStrokeThicknessChanged));

        // ReSharper disable once InconsistentNaming
        private const string PathFigureName = "PathFigure";
        // ReSharper disable once InconsistentNaming
        private const string ArcSegmentName = "ArcSegment";
        // ReSharper disable once InconsistentNaming
        private const string RotateTransformName = "RotateTransform";
        // ReSharper disable once InconsistentNaming
        private const string PathName = "Path";
        private const int DefaultStrokeThickness = 3;

        /// <summary>
        /// OnApplyTemplate completes this. The property callbacks await it, so values set before
        /// the template exists are applied once the template parts have been found. TrySetResult
        /// lets a later template reapplication pass without throwing.
        /// </summary>
        private readonly TaskCompletionSource<bool> _applyTemplateTaskSource = new TaskCompletionSource<bool>();
        private PathFigure _pathFigure;
        private ArcSegment _arcSegment;
        private Path _path;
        private RotateTransform _rotateTransform;

        /// <summary>
        /// Gets or sets whether the ProgressRing is visible.
        /// </summary>
        public bool IsActive
        {
            get { return (bool)GetValue(IsActiveProperty); }
            set { SetValue(IsActiveProperty, value); }
        }

        /// <summary>
        /// Gets or sets the diameter.
        /// </summary>
        public int Diameter
        {
            get { return (int)GetValue(DiameterProperty); }
            set { SetValue(DiameterProperty, value); }
        }

        /// <summary>
        /// Gets or sets the thickness of the arc.
        /// </summary>
        public int StrokeThickness
        {
            get { return (int)GetValue(StrokeThicknessProperty); }
            set { SetValue(StrokeThicknessProperty, value); }
        }

        /// <summary>
        /// Invoked whenever application code or internal processes (such as a rebuilding layout pass) call <see cref="M:System.Windows.Controls.Control.ApplyTemplate"/>. In simplest terms, this means the method is called just before a UI element displays in an application. For more information, see Remarks.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _pathFigure = GetTemplateChild(PathFigureName) as PathFigure;
            _arcSegment = GetTemplateChild(ArcSegmentName) as ArcSegment;
            _rotateTransform = GetTemplateChild(RotateTransformName) as RotateTransform;
            _path = GetTemplateChild(PathName) as Path;

            if (_path != null)
            {
                _path.StrokeThickness = DefaultStrokeThickness;
            }

            // The IsActive callback never fires for the default false, so visibility has to be set
            // here. An inactive ring starts collapsed.
            Visibility = IsActive ? Visibility.Visible : Visibility.Collapsed;

            _applyTemplateTaskSource.TrySetResult(true);
        }

        /// <summary>
        /// async void: if the template isn't applied yet, the callback returns at the await and the
        /// geometry is updated later on the dispatcher. The default Diameter of 0 never triggers
        /// it.
        /// </summary>
        private static async void OnDiameterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ProgressRing progressRing)
            {
                await progressRing._applyTemplateTaskSource.Task;

                // Example: Diameter 40 gives a half of 20. The arc runs from (20,0) to (20,40)
                // with radius 20 and rotates about (20,20), making a half circle around the
                // centre.
                var halfDiameter = progressRing.Diameter / 2d;

                var pathFigure = progressRing._pathFigure;
                // Each template part is optional; a missing one is simply not updated.
                if (pathFigure != null)
                {
                    pathFigure.StartPoint = new Point(halfDiameter, 0);
                }

                var arcSegment = progressRing._arcSegment;
                if (arcSegment != null)
                {
                    arcSegment.Point = new Point(halfDiameter, progressRing.Diameter);
                    arcSegment.Size = new Size(halfDiameter, halfDiameter);
                }

                var rotateTransform = progressRing._rotateTransform;
                if (rotateTransform != null)
                {
                    rotateTransform.CenterX = halfDiameter;
                    rotateTransform.CenterY = halfDiameter;
                }
            }
        }

        private static async void OnStrokeThicknessChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ProgressRing progressRing)
            {
                await progressRing._applyTemplateTaskSource.Task;

                var path = progressRing._path;
                if (path != null)
                {
                    path.StrokeThickness = progressRing.StrokeThickness;
                }
            }
        }

        /// <summary>
        /// An inactive ring is collapsed rather than hidden, so it takes no layout space.
        /// </summary>
        private static async void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is ProgressRing progressRing)
            {
                await progressRing._applyTemplateTaskSource.Task;
                progressRing.Visibility = progressRing.IsActive ? Visibility.Visible : Visibility.Collapsed;
            }
        }
    }
}
