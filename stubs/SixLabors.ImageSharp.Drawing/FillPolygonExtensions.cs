// Stand-in for the SixLabors.ImageSharp.Drawing library (its NuGet releases are licence-restricted or an early beta):
// only what the agents call, the FillPolygon(Color, params PointF[]) extension, on ImageSharp 2.1.13.
using System;
using System.Collections.Generic;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using SixLabors.ImageSharp.Processing.Processors;

namespace SixLabors.ImageSharp.Drawing
{
	// The agents name this namespace in a using line only.
	internal static class DrawingNamespace
	{
	}
}

namespace SixLabors.ImageSharp.Drawing.Processing
{
	public static class FillPolygonExtensions
	{
		/// <summary>
		/// Fills the closed polygon through the points with the colour (even-odd rule). Coordinates are continuous:
		/// pixel (x, y) is the square [x, x+1] x [y, y+1]. A pixel is set when the polygon covers it entirely;
		/// pixels the outline only cuts through are left as they are, since the edges are not antialiased.
		/// </summary>
		public static IImageProcessingContext FillPolygon(this IImageProcessingContext source, Color color, params PointF[] points)
		{
			if (source == null)
				throw new ArgumentNullException(nameof(source));
			if (points == null)
				throw new ArgumentNullException(nameof(points));

			return source.ApplyProcessor(new FillPolygonProcessor(color, points));
		}
	}

	internal sealed class FillPolygonProcessor : IImageProcessor
	{
		private const double Tolerance = 1e-3;

		public FillPolygonProcessor(Color color, PointF[] points)
		{
			Color = color;
			Points = (PointF[])points.Clone();
		}

		public Color Color { get; }

		public PointF[] Points { get; }

		public IImageProcessor<TPixel> CreatePixelSpecificProcessor<TPixel>(Configuration configuration, Image<TPixel> source, Rectangle sourceRectangle)
			where TPixel : unmanaged, IPixel<TPixel>
		{
			return new FillPolygonProcessor<TPixel>(configuration, this, source, sourceRectangle);
		}

		/// <summary>
		/// Returns, for pixel row y, the x ranges that the polygon covers over the whole band y..y+1.
		/// The band is cut at every vertex height inside it; within each slice the edges are straight, so the
		/// covered range of each even-odd span is the overlap of its ends at the top and bottom of the slice.
		/// </summary>
		internal List<(double Left, double Right)> CoveredSpans(int y)
		{
			var cuts = new List<double> { y, y + 1 };
			foreach (var point in Points)
			{
				if (point.Y > y && point.Y < y + 1)
					cuts.Add(point.Y);
			}

			cuts.Sort();

			List<(double Left, double Right)> covered = null;
			for (var i = 0; i + 1 < cuts.Count; i++)
			{
				if (cuts[i + 1] - cuts[i] <= 0)
					continue;

				var slice = SliceSpans(cuts[i], cuts[i + 1]);
				covered = covered == null ? slice : Intersect(covered, slice);

				if (covered.Count == 0)
					break;
			}

			return covered ?? new List<(double Left, double Right)>();
		}

		// Even-odd spans between heights top and bottom, where no vertex lies strictly between them.
		private List<(double Left, double Right)> SliceSpans(double top, double bottom)
		{
			var middle = (top + bottom) / 2;
			var crossings = new List<(double AtMiddle, double AtTop, double AtBottom)>();

			for (var i = 0; i < Points.Length; i++)
			{
				var a = Points[i];
				var b = Points[(i + 1) % Points.Length];

				if (a.Y == b.Y)
					continue;

				var low = Math.Min((double)a.Y, b.Y);
				var high = Math.Max((double)a.Y, b.Y);
				if (middle <= low || middle >= high)
					continue;

				crossings.Add((XAt(a, b, middle), XAt(a, b, top), XAt(a, b, bottom)));
			}

			crossings.Sort((p, q) => p.AtMiddle.CompareTo(q.AtMiddle));

			var spans = new List<(double Left, double Right)>();
			for (var i = 0; i + 1 < crossings.Count; i += 2)
			{
				var left = Math.Max(crossings[i].AtTop, crossings[i].AtBottom);
				var right = Math.Min(crossings[i + 1].AtTop, crossings[i + 1].AtBottom);

				if (left <= right)
					spans.Add((left, right));
			}

			return spans;
		}

		private static double XAt(PointF a, PointF b, double y)
		{
			return a.X + ((double)b.X - a.X) * (y - a.Y) / ((double)b.Y - a.Y);
		}

		private static List<(double Left, double Right)> Intersect(List<(double Left, double Right)> first, List<(double Left, double Right)> second)
		{
			var result = new List<(double Left, double Right)>();

			foreach (var p in first)
			{
				foreach (var q in second)
				{
					var left = Math.Max(p.Left, q.Left);
					var right = Math.Min(p.Right, q.Right);

					if (left <= right)
						result.Add((left, right));
				}
			}

			return result;
		}

		internal static void PixelRange((double Left, double Right) span, out int first, out int last)
		{
			// Pixel x is covered when Left <= x and x + 1 <= Right, give or take rounding.
			first = (int)Math.Ceiling(span.Left - Tolerance);
			last = (int)Math.Floor(span.Right + Tolerance) - 1;
		}
	}

	internal sealed class FillPolygonProcessor<TPixel> : ImageProcessor<TPixel>
		where TPixel : unmanaged, IPixel<TPixel>
	{
		private readonly FillPolygonProcessor definition;

		public FillPolygonProcessor(Configuration configuration, FillPolygonProcessor definition, Image<TPixel> source, Rectangle sourceRectangle)
			: base(configuration, source, sourceRectangle)
		{
			this.definition = definition;
		}

		protected override void OnFrameApply(ImageFrame<TPixel> source)
		{
			if (definition.Points.Length < 3)
				return;

			var pixel = definition.Color.ToPixel<TPixel>();
			var bounds = Rectangle.Intersect(SourceRectangle, source.Bounds());

			var minY = float.MaxValue;
			var maxY = float.MinValue;
			foreach (var point in definition.Points)
			{
				minY = Math.Min(minY, point.Y);
				maxY = Math.Max(maxY, point.Y);
			}

			var firstRow = Math.Max(bounds.Top, (int)Math.Floor(minY));
			var lastRow = Math.Min(bounds.Bottom - 1, (int)Math.Ceiling(maxY) - 1);

			source.ProcessPixelRows(accessor =>
			{
				for (var y = firstRow; y <= lastRow; y++)
				{
					var row = accessor.GetRowSpan(y);

					foreach (var span in definition.CoveredSpans(y))
					{
						FillPolygonProcessor.PixelRange(span, out var first, out var last);
						first = Math.Max(first, bounds.Left);
						last = Math.Min(last, bounds.Right - 1);

						for (var x = first; x <= last; x++)
							row[x] = pixel;
					}
				}
			});
		}
	}
}
