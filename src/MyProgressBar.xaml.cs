/*
 * Draws a rounded progress bar on a SkiaSharp canvas: a track, a filled part sized by Progress,
 * and tick marks labelled 25%, 50% and 75%. Progress and the three colors are bindable properties
 * whose change callback asks the canvas view to repaint. The paint handler then reads their
 * current values and redraws the whole surface.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SkiaSharp;
using SkiaSharp.Views.Forms;
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace SyraVan
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MyProgressBar : ContentView
    {
        /// <summary>
        /// Progress is a fraction of the full width, so 1.0 fills the bar and the default 0.0 draws
        /// only the track.
        /// </summary>
        public static readonly BindableProperty ProgressProperty =
            BindableProperty.Create(nameof(Progress), typeof(double), typeof(double), 0.0,
                propertyChanged: RedrawCanvas);

        public static readonly BindableProperty BarColorProperty =
            BindableProperty.Create(nameof(BarColor), typeof(Color), typeof(Color), Variables.PrimaryColor.ToFormsColor(),
                BindingMode.OneWay, null, RedrawCanvas, null, null, null);
        public static readonly BindableProperty BackColorProperty =
            BindableProperty.Create(nameof(BackColor), typeof(Color), typeof(Color), Variables.ColorInactive.ToFormsColor(),
                BindingMode.OneWay, null, RedrawCanvas, null, null, null);
        public static readonly BindableProperty TextColorProperty =
            BindableProperty.Create(nameof(TextColor), typeof(Color), typeof(Color), Variables.PrimaryTextColor.ToFormsColor(),
                BindingMode.OneWay, null, RedrawCanvas, null, null, null);

        public double Progress
        {
            get => (double)GetValue(ProgressProperty);
            set => SetValue(ProgressProperty, value);
        }
        public Color BarColor
        {
            get => (Color)GetValue(BarColorProperty);
            set => SetValue(BarColorProperty, value);
        }
        public Color BackColor
        {
            get => (Color)GetValue(BackColorProperty);
            set => SetValue(BackColorProperty, value);
        }
        public Color TextColor
        {
            get => (Color)GetValue(TextColorProperty);
            set => SetValue(TextColorProperty, value);
        }

        public MyProgressBar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds every paint again on each call from the current property values, then draws in
        /// order: clear, track, bar, then ticks and labels on top.
        /// </summary>
        private void canvasView_PaintSurface(object sender, SKPaintSurfaceEventArgs e)
        {
            SKCanvas canvas = e.Surface.Canvas;
            SKImageInfo info = e.Info;
            int height = info.Height;
            int width = info.Width;

            // Caps progress at 1 so the bar never runs wider than the track.
            double progress = System.Math.Min(Progress, 1.0);

            SKPaint backPaint = new SKPaint
            {
                Color = BackColor.ToSKColor(),
                IsAntialias = true,
                Style = SKPaintStyle.Fill
            };
            // Text size is a third of the height by integer division, so a 60 pixel tall surface
            // gives 20.
            SKPaint textPaint = new SKPaint
            {
                Color = TextColor.ToSKColor(),
                IsAntialias = true,
                Style = SKPaintStyle.StrokeAndFill,
                StrokeWidth = 1,
                TextSize = height / 3
            };

            // With shift at -100 every gradient stop falls near -170, before the start of the
            // axis, so Clamp fills the whole bar with the last stop, BarColor.
            float shift = -100.0f;
            SKPaint barPaint = new SKPaint
            {
                Color = BarColor.ToSKColor(),
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
                Shader = SKShader.CreateLinearGradient(
                    new SKPoint(0, 0),
                    new SKPoint(width, 0),
                    new SKColor[]{
                        BarColor.ToSKColor(),
                        TextColor.ToSKColor(),
                        BarColor.ToSKColor()
                    },
                    new float[]{
                        shift * 1.7f - 0.4f,
                        shift * 1.7f - 0.35f,
                        shift * 1.7f - 0.3f,
                    }, SKShaderTileMode.Clamp)
            };
            
            canvas.Clear();
            // A tenth of the shorter side, e.g. 6 for a 300 by 60 surface.
            int cornerRadius = System.Math.Min(height,width) / 10;
            canvas.DrawRoundRect(0,0,width,height,cornerRadius,cornerRadius,backPaint);
            canvas.DrawRoundRect(0,0,width * (float)progress,height, cornerRadius, cornerRadius, barPaint);
            int steps = 4;
            // The loop runs for i from 1 to 3, placing ticks at a quarter, a half and three
            // quarters of the width, e.g. 100, 200 and 300 at width 400.
            for(int i=1;i<steps;++i)
            {
                int x = (width * i) / steps;
                int lineHeight = height / 4;
                int percentage = (100 * i) / steps;
                canvas.DrawLine(x,height,x,height-lineHeight,textPaint);
                // Labels move left by three quarters of the text size (15 for size 20), and their
                // baseline sits 10 pixels above the tick's top.
                canvas.DrawText(Convert.ToString(percentage) + "%",x-(textPaint.TextSize * 3) / 4,height - lineHeight - 10,textPaint);
            }
        }

        /// <summary>
        /// Bindables that are not a MyProgressBar are ignored.
        /// </summary>
        private static void RedrawCanvas(BindableObject bindable, object oldvalue, object newvalue)
        {
            if(bindable is MyProgressBar bar)
            {
                bar.canvasView.InvalidateSurface();
            }
        }

    }
}
