// Stand-in for the FaceRecognitionDotNet library, which no registry here serves. It reads no
// model: a face is a connected region of dark pixels on a light picture, big enough not to be
// noise, and its encoding is its bounding box resampled to a grid of mean brightness.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace FaceRecognitionDotNet
{
    public enum Model { Hog }

    public enum PredictorModel { Small }

    public class Image : IDisposable
    {
        // Brightness of each pixel, from 0 (black) to 1 (white), as [x, y].
        internal readonly double[,] Brightness;

        internal Image(double[,] brightness) => Brightness = brightness;

        public void Dispose() { }
    }

    public class Location
    {
        public int Left, Top, Right, Bottom;
    }

    public class FaceEncoding : IDisposable
    {
        private readonly double[] encoding;

        internal FaceEncoding(double[] encoding) => this.encoding = encoding;

        public double[] GetRawEncoding() => (double[])encoding.Clone();

        public void Dispose() { }
    }

    public class FaceRecognition : IDisposable
    {
        private const double Dark = 0.5;
        private const int MinimumPixels = 20;
        private const int GridWidth = 8, GridHeight = 16;

        /// <summary>
        /// The directory is ignored and no model is loaded, while the library's Create loads its
        /// model files from that directory.
        /// </summary>
        public static FaceRecognition Create(string directory) => new FaceRecognition();

        public static Image LoadImageFile(string path)
        {
            using (var bitmap = new Bitmap(path)) return LoadImage(bitmap);
        }

        public static Image LoadImage(Bitmap bitmap)
        {
            var brightness = new double[bitmap.Width, bitmap.Height];
            for (int x = 0; x < bitmap.Width; x++)
                for (int y = 0; y < bitmap.Height; y++) brightness[x, y] = bitmap.GetPixel(x, y).GetBrightness();

            return new Image(brightness);
        }

        public static FaceEncoding LoadFaceEncoding(double[] encoding) => new FaceEncoding(encoding);

        public static IEnumerable<double> FaceDistances(IEnumerable<FaceEncoding> faceEncodings, FaceEncoding faceToCompare) =>
            faceEncodings.Select(e => Math.Sqrt(e.GetRawEncoding().Zip(faceToCompare.GetRawEncoding(), (a, b) => (a - b) * (a - b)).Sum())).ToList();

        /// <summary>
        /// Finds each connected region of dark pixels, in the order of its first pixel from the top.
        /// </summary>
        public IEnumerable<Location> FaceLocations(Image image, int numberOfTimesToUpsample, Model model)
        {
            // numberOfTimesToUpsample and model are ignored here, while in the library they set
            // the upsampling and the detector.
            var pixels = image.Brightness;
            int width = pixels.GetLength(0), height = pixels.GetLength(1);
            var seen = new bool[width, height];
            var locations = new List<Location>();

            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    if (seen[x, y] || pixels[x, y] >= Dark) continue;

                    var location = new Location { Left = x, Top = y, Right = x + 1, Bottom = y + 1 };
                    var count = 0;
                    var pending = new Stack<Point>();
                    seen[x, y] = true;
                    pending.Push(new Point(x, y));

                    while (pending.Count > 0)
                    {
                        var p = pending.Pop();
                        count++;
                        location.Left = Math.Min(location.Left, p.X);
                        location.Right = Math.Max(location.Right, p.X + 1);
                        location.Bottom = Math.Max(location.Bottom, p.Y + 1);

                        foreach (var n in new[] { new Point(p.X - 1, p.Y), new Point(p.X + 1, p.Y), new Point(p.X, p.Y - 1), new Point(p.X, p.Y + 1) })
                        {
                            if (n.X < 0 || n.Y < 0 || n.X >= width || n.Y >= height || seen[n.X, n.Y] || pixels[n.X, n.Y] >= Dark) continue;
                            seen[n.X, n.Y] = true;
                            pending.Push(n);
                        }
                    }

                    if (count >= MinimumPixels) locations.Add(location);
                }

            return locations;
        }

        /// <summary>
        /// Encodes each location, in order, as the mean brightness of a grid laid over its box.
        /// </summary>
        public IEnumerable<FaceEncoding> FaceEncodings(Image image, IEnumerable<Location> knownFaceLocations, int numJitters, PredictorModel predictorModel)
        {
            // numJitters and predictorModel are ignored here, while in the library they set the
            // jittered resampling and the landmark model.
            var pixels = image.Brightness;

            return (knownFaceLocations ?? FaceLocations(image, 1, Model.Hog)).Select(l =>
            {
                var encoding = new double[GridWidth * GridHeight];
                int width = l.Right - l.Left, height = l.Bottom - l.Top;

                for (int gx = 0; gx < GridWidth; gx++)
                    for (int gy = 0; gy < GridHeight; gy++)
                    {
                        int x0 = l.Left + gx * width / GridWidth, x1 = Math.Max(x0 + 1, l.Left + (gx + 1) * width / GridWidth);
                        int y0 = l.Top + gy * height / GridHeight, y1 = Math.Max(y0 + 1, l.Top + (gy + 1) * height / GridHeight);
                        double sum = 0;

                        for (int x = x0; x < x1; x++)
                            for (int y = y0; y < y1; y++) sum += pixels[x, y];

                        encoding[gy * GridWidth + gx] = sum / ((x1 - x0) * (y1 - y0));
                    }

                return new FaceEncoding(encoding);
            }).ToList();
        }

        /// <summary>
        /// Dispose does nothing here, while the library's objects free their native memory.
        /// </summary>
        public void Dispose() { }
    }
}
