/*
 * Draws a circular progress gauge with SkiaSharp on three canvases: a 270-degree arc filled in
 * proportion to Progress, a ring of three numeric labels around it, and a central plus button that
 * opens a QR scanner page modally. Setting Progress or Total redraws the arc and label canvases.
 * The label painter is the only place the shared geometry (radius, surface size, centre) is
 * measured, so the arc and button painters use whatever it last recorded, or zeros before its
 * first paint. Touches on the plus button track whether the finger is inside its circle, animate
 * its scale, and on release push the scanner. Three buttons pick which label faces the user by
 * rotating the label canvas.
 */
using System;
using System.Globalization;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using SkiaSharp;
using SkiaSharp.Views.Forms;

using System.Threading.Tasks;


namespace SyraVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ProgressView : ContentView
    {
        /// <summary>
        /// Sweep of the gauge in degrees; the remaining 90 degrees form the gap centred at the
        /// bottom.
        /// </summary>
        int arc_width = 270;
        int empty_angle;
        int arc_starting_position;
        int radius;
        int true_height;
        int true_width;
        /// <summary>
        /// Touch state: sign_button_pressed means the finger is currently inside the button,
        /// valid_movement means the gesture began inside it, and loading_scanner blocks all touches
        /// while the scanner is being opened.
        /// </summary>
        bool sign_button_pressed = false;
        bool loading_scanner = false;
        bool valid_movement = false;
        int text_rotation_degrees;
        SKPoint mid_point;
        int selectedText = 1;
        public int SelectedText
        {
            get { return selectedText; }
            set
            {
                selectedText = value;
                // Each step turns the label canvas 120 degrees over 250 ms, so 0 gives -120, 1
                // gives 0 and 2 gives 120; no range check is made on the value.
                infoProgress.RotateTo(120 * (selectedText-1), 250, Easing.SpringOut);
            }
        }
        /// <summary>
        /// Recomputed on every access from the sizes last stored by InfoProgress_PaintSurface.
        /// </summary>
        private SKPoint mid_arc_point { get { return new SKPoint(true_width / 2, true_height / 2); } }
        /// <summary>
        /// One scanner page is created with the view and reused for every open, which is why
        /// loadScanner reinitializes it first.
        /// </summary>
        QRScannerPage scanner = new EventQRScanner();
        public ProgressView()
        {
            InitializeComponent();

            empty_angle = 360 - arc_width;
            // Skia measures angles clockwise from the positive x axis, so with a 270 sweep this
            // gives 90 + 45 = 135, the lower left, and the arc ends at 405, the lower right.
            arc_starting_position = 90 + empty_angle / 2;
            // Binding HeightRequest to the view's own Width keeps the control square.
            this.SetBinding(ProgressView.HeightRequestProperty, new Binding("Width", source: this));
            addButton.InvalidateSurface();
        }
        public static readonly BindableProperty ProgressProperty = BindableProperty.Create("Progress", typeof(double), typeof(double), null, BindingMode.OneWay, propertyChanged: RedrawCanvas);

        public double Progress
        {
            get { return (double)GetValue(ProgressProperty); }
            set { SetValue(ProgressProperty, value); }
        }

        public static readonly BindableProperty TotalProperty = BindableProperty.Create("Total", typeof(float), typeof(float), null, BindingMode.OneWay, propertyChanged: RedrawCanvas);
        public float Total
        {
            get { return (float)GetValue(TotalProperty); }
            set { SetValue(TotalProperty, value); }
        }
        private void ProgressBar_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            SKCanvas canvas = e.Surface.Canvas;

            // Progress above 1 draws a full arc; it is not clamped below, so a negative value
            // reaches AddArc as a negative sweep.
            double p = Math.Min(Progress, 1);

            canvas.RotateDegrees(text_rotation_degrees, true_width / 2, true_height / 2);


            SKRect rect = new SKRect(true_width / 2 - radius, true_height / 2 - radius,
            true_width / 2 + radius, true_height / 2 + radius);

            SKPaint blur = new SKPaint
            {
                Color = Variables.ColorInactiveOpaque,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = radius / 3,
                StrokeCap = SKStrokeCap.Round,
            };

            SKPaint paint = new SKPaint
            {
                Color = Variables.PrimaryColor,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeWidth = blur.StrokeWidth,
                StrokeCap = SKStrokeCap.Round
            };
            canvas.Clear();
            SKPath path = new SKPath();

            // The inactive track is drawn in full first, then the path is reset and reused for the
            // filled part on top; for p = 0.5 the fill sweeps 135 degrees, from 135 to 270, ending
            // at the top.
            path.AddArc(rect, arc_starting_position, arc_width);
            canvas.DrawPath(path, blur);

            path.Reset();

            path.AddArc(rect, arc_starting_position, arc_width * (float)p);
            canvas.DrawPath(path, paint);
        }
        private SKPoint getAbsoluteArcPoint(float progress)
        {
            // Converts a fraction of the sweep to an angle in radians; progress 0 gives 135
            // degrees, so x is about -0.707 times the radius, and the point is offset from the
            // surface centre.
            int x = (int)(radius * Math.Cos((arc_starting_position + arc_width * progress) * Math.PI / 180));
            int y = (int)(radius * Math.Sin((arc_starting_position + arc_width * progress) * Math.PI / 180));

            return new SKPoint(true_width / 2 + x, true_height / 2 + y);
        }
        static void RedrawCanvas(BindableObject bindable, object oldvalue, object newvalue)
        {
            var control = bindable as ProgressView;
            if (control != null)
            {
                // Only the arc and label canvases depend on Progress and Total, so the add button
                // is not redrawn here.
                control.progressBar.InvalidateSurface();
                control.infoProgress.InvalidateSurface();
            }
        }
        // Event handler for the add Add button
        private async void AddButton_Touch(object sender, SKTouchEventArgs e)
        {
            
            // While the scanner is loading, touches return unhandled, with no redraw or animation.
            if (loading_scanner)
                return;

            switch (e.ActionType)
            {
                case SKTouchAction.Pressed:
                    // The hit radius is divided by the current scale; with radius 100 it is 50 at
                    // scale 1 and 62.5 at scale 0.8.
                    if (getDistance(e.Location, mid_arc_point) <= (radius / addButton.Scale / 2))
                    {
                        sign_button_pressed = true;
                        valid_movement = true;
                    }
                    break;
                // Only gestures that started inside the button are tracked; crossing the circle
                // edge flips sign_button_pressed, and a move that does not change it returns early
                // so no redraw or scale animation runs.
                case SKTouchAction.Moved:
                    if (valid_movement)
                    {
                        if (getDistance(e.Location, mid_arc_point) > (radius / addButton.Scale / 2))
                        {
                            if (!sign_button_pressed)
                            {
                                e.Handled = true;
                                return;
                            }
                            else
                                sign_button_pressed = false;
                        }
                        else
                        {
                            if (sign_button_pressed)
                            {
                                e.Handled = true;
                                return;
                            }
                            else
                                sign_button_pressed = true;
                        }
                    }
                    break;
                case SKTouchAction.Released:
                    if (sign_button_pressed)
                    {
                        loading_scanner = true;
                        // loading_scanner is cleared at the end of loadScanner, not here.
                        await loadScanner();
                        sign_button_pressed = false;
                    }
                    valid_movement = false;
                    break;
                default:
                    // least common states are caught here, if the whole loop is completed
                    // and no action is appropriate we leave the handle as unconsumed in
                    // order to keep the event handeling in chain
                    return;
            }
            // This part is reached only if the action is appropriately consumed.
            e.Handled = true;
            ((SKCanvasView)sender).InvalidateSurface();
            // Pressed outside the button also reaches this point and simply settles the button at
            // scale 1.
            if (sign_button_pressed)
                await addButton.ScaleTo(0.8, 250);
            else
                await addButton.ScaleTo(1, 250);
        }
        private async Task loadScanner()
        {
            // The page is reinitialized before the shrink animation and modal push; the button
            // then springs back and touches are accepted again.
            scanner.Reinitialize();
            await addButton.ScaleTo(0.8, 250);
            await Navigation.PushModalAsync(scanner);
            await addButton.ScaleTo(1, 250);
            loading_scanner = false;
        }
        private static double getDistance(SKPoint p1, SKPoint p2)
        {
            return Math.Sqrt(Math.Pow(p1.X - p2.X, 2.0) + Math.Pow(p1.Y - p2.Y, 2.0));
        }
        private void AddButton_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            SKCanvas canvas = e.Surface.Canvas;

            SKPaint paint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
            };
            SKPaint line_paint = new SKPaint
            {
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                StrokeCap = SKStrokeCap.Round,
                StrokeWidth = radius / 15,
            };
            if (sign_button_pressed)
            {
                paint.Color = Variables.SecondaryColor;
                line_paint.Color = Variables.SecondaryTextColor;
            }
            else
            {
                paint.Color = Variables.PrimaryColor;
                line_paint.Color = Variables.PrimaryTextColor;
            }

            canvas.Clear();
            canvas.DrawCircle(mid_point, radius / 2, paint);

            canvas.DrawLine(mid_point.X, mid_point.Y - radius / 4, mid_point.X, mid_point.Y + radius / 4, line_paint);
            canvas.DrawLine(mid_point.X - radius / 4, mid_point.Y, mid_point.X + radius / 4, mid_point.Y, line_paint);
        }
        private void InfoProgress_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            SKCanvas canvas = e.Surface.Canvas;
            SKImageInfo info = e.Info;

            // The gauge radius is four fifths of the half size of the shorter side; a 500 by 500
            // surface gives 250 * 4 / 5 = 200, using integer division.
            radius = (Math.Min(info.Width / 2, info.Height / 2) * 4) / 5;
            true_height = info.Height;
            true_width = info.Width;
            mid_point = new SKPoint(true_width / 2, true_height / 2);
            canvas.Clear();
            SKPath path = new SKPath();
            float text_width;
            float text_size = radius / 4;
            // Labels sit a quarter of the text size outside the gauge radius; radius 200 gives
            // text size 50 and a circle of radius 212.5.
            float r = radius + 0.25f * text_size;
            path.AddCircle(mid_arc_point.X, mid_arc_point.Y, r, SKPathDirection.CounterClockwise);

            SKPaint paint = new SKPaint
            {
                Color = Variables.SecondaryColor,
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
                StrokeWidth = 1,
                StrokeCap = SKStrokeCap.Round
            };
            paint.TextSize = text_size;
            SKPathMeasure pm = new SKPathMeasure(path);
            // One offset is a 24th of the circle, 15 degrees, so the three labels start at 15, 75
            // and 135 degrees along the path, each shifted back by a quarter of its own measured
            // width.
            float offset = pm.Length / 24.0f;
            string label;

            double done = Progress * Total;

            // Done is not clamped but remaining is; Progress 0.25 and Total 40 give "-30.0",
            // "10.0" and "25.0%", while Progress 1.2 gives "-0.0", "48.0" and "100.0%".
            float remaining = Math.Max(this.Total - (float)done, 0);
            // The en-US culture keeps a dot as the decimal separator whatever the device culture.
            label = "-" + remaining.ToString("F1", new CultureInfo("en-US"));
            text_width = paint.MeasureText(label);
            canvas.DrawTextOnPath(label, path, offset - text_width / 4, 0, paint);


            label = done.ToString("F1", new CultureInfo("en-US"));
            text_width = paint.MeasureText(label);
            canvas.DrawTextOnPath(label, path, 5 * offset - text_width / 4, 0, paint);


            label = Math.Min(100.0, Progress * 100.0).ToString("F1", new CultureInfo("en-US")) + "%";
            text_width = paint.MeasureText(label);
            canvas.DrawTextOnPath(label, path, 9 * offset - text_width / 4, 0, paint);
        }
        /// <summary>
        /// Each button marks itself active, clears the other two, and sets SelectedText (done 0,
        /// percentage 1, remaining 2), which starts the rotation.
        /// </summary>
        private void BtnDone_Clicked(object sender, EventArgs e)
        {
            btnDone.IsActive = true;
            btnRemaining.IsActive = false;
            btnPercentage.IsActive = false;

            SelectedText = 0;
        }

        private void BtnPercentage_Clicked(object sender, EventArgs e)
        {
            btnDone.IsActive = false;
            btnRemaining.IsActive = false;
            btnPercentage.IsActive = true;
            SelectedText = 1;
        }

        private void BtnRemaining_Clicked(object sender, EventArgs e)
        {
            btnDone.IsActive = false;
            btnRemaining.IsActive = true;
            btnPercentage.IsActive = false;
            SelectedText = 2;
        }
        /// <summary>
        /// Unlike RedrawCanvas, this also redraws the add button.
        /// </summary>
        public void RefreshViews()
        {
            progressBar.InvalidateSurface();
            infoProgress.InvalidateSurface();
            addButton.InvalidateSurface();
        }
    }
}
