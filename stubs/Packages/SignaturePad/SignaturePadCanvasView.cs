// Stand-in for the package SignaturePad.Forms, which no registry here serves. The touch screen is
// a device: strokes come in through AddStroke; SkiaSharp draws them into the PNG.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SkiaSharp;
using Xamarin.Forms;

namespace SignaturePad.Forms
{
    public enum SignatureImageFormat
    {
        Png,
        Jpeg,
    }

    public class SignaturePadCanvasView : View
    {
        readonly List<List<Point>> strokes = new List<List<Point>>();

        public event EventHandler StrokeCompleted;

        public Color StrokeColor { get; set; } = Color.Black;

        public float StrokeWidth { get; set; } = 2;

        /// <summary>
        /// The points of all strokes in order; setting them shows them as one stroke.
        /// </summary>
        public IEnumerable<Point> Points
        {
            get => strokes.SelectMany(s => s).ToList();
            set
            {
                strokes.Clear();
                if (value != null && value.Any())
                    strokes.Add(value.ToList());
            }
        }

        public int StrokeCount => strokes.Count;

        /// <summary>
        /// A finger drew these points: kept as one stroke, then StrokeCompleted is raised. Refused
        /// while the pad is disabled.
        /// </summary>
        public bool AddStroke(IEnumerable<Point> points)
        {
            if (!IsEnabled || points == null || !points.Any())
                return false;
            strokes.Add(points.ToList());
            StrokeCompleted?.Invoke(this, EventArgs.Empty);
            return true;
        }

        public void Clear()
        {
            strokes.Clear();
        }

        /// <summary>
        /// The strokes as an image, cropped to them when shouldCrop is set; null when nothing is
        /// drawn.
        /// </summary>
        public Task<Stream> GetImageStreamAsync(SignatureImageFormat format, bool shouldCrop = true, bool keepAspectRatio = true)
        {
            var all = strokes.SelectMany(s => s).ToList();
            if (all.Count == 0)
                return Task.FromResult<Stream>(null);

            float pad = StrokeWidth;
            float left = shouldCrop ? (float)all.Min(p => p.X) - pad : 0;
            float top = shouldCrop ? (float)all.Min(p => p.Y) - pad : 0;
            int width = (int)Math.Ceiling(all.Max(p => p.X) + pad - left);
            int height = (int)Math.Ceiling(all.Max(p => p.Y) + pad - top);

            using (var surface = SKSurface.Create(new SKImageInfo(width, height)))
            using (var paint = new SKPaint { Color = ToSk(StrokeColor), StrokeWidth = StrokeWidth, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeCap = SKStrokeCap.Round, StrokeJoin = SKStrokeJoin.Round })
            {
                var canvas = surface.Canvas;
                canvas.Clear(BackgroundColor.IsDefault ? SKColors.Transparent : ToSk(BackgroundColor));
                canvas.Translate(-left, -top);
                foreach (var stroke in strokes)
                {
                    using (var path = new SKPath())
                    {
                        path.MoveTo((float)stroke[0].X, (float)stroke[0].Y);
                        foreach (var p in stroke.Skip(1))
                            path.LineTo((float)p.X, (float)p.Y);
                        if (stroke.Count == 1)
                            path.LineTo((float)stroke[0].X, (float)stroke[0].Y);
                        canvas.DrawPath(path, paint);
                    }
                }

                using (var image = surface.Snapshot())
                using (var data = image.Encode(format == SignatureImageFormat.Png ? SKEncodedImageFormat.Png : SKEncodedImageFormat.Jpeg, 100))
                    return Task.FromResult<Stream>(new MemoryStream(data.ToArray()));
            }
        }

        static SKColor ToSk(Color color)
        {
            return new SKColor((byte)(color.R * 255), (byte)(color.G * 255), (byte)(color.B * 255), (byte)(color.A * 255));
        }
    }
}
