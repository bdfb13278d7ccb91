/*
 * Finds where subtitles sit in a video frame by running Tesseract OCR over a set of sampled
 * grayscale frames and picking the text line that recurs most convincingly. LocateText first looks
 * for a dark band along the bottom of the frames and reads inverted text inside it. If that yields
 * nothing, it reads the lower half of the frame, first as is and then inverted. The local
 * RecognizeLines collects plausible line boxes from every sample, and SelectBestLine clusters them
 * by position and scores each cluster. The result is a padded crop expressed as fractions of the
 * frame, together with the timestamp of the first sample in the winning cluster.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Tesseract;

namespace Activation
{
    internal static class TextLineFinder
    {
        public static SubtitleRegion? LocateText(TesseractEngine engine, IReadOnlyList<FrameSample> samples, int ImageWidth, int ImageHeight, CancellationToken cancelToken)
        {
            // FindEdgeRow returns ImageHeight when no band is found. Keeping only rows above
            // ImageHeight - 6 drops frames whose band is missing or very thin, and sorting lets
            // the middle element act as a median.
            var alignments = samples.Select(frame => FindEdgeRow(frame.Pixels, ImageWidth, ImageHeight)).Where(row => row < ImageHeight - 6).Order().ToArray();
            // At least half the samples, rounded up, must show a band; with 5 samples, 3 bands are
            // needed.
            if (alignments.Length >= Math.Max(1, (samples.Count + 1) / 2))
            {
                var expectedAlignment = alignments[alignments.Length / 2];
                // The area runs from the median band top down to 2 rows above the bottom, inset 2
                // pixels on each side.
                var blackBar = new RegionRect(2, expectedAlignment, ImageWidth - 4, ImageHeight - expectedAlignment - 2);
                var line = SelectBestLine(RecognizeLines(blackBar, PageSegMode.SingleBlock, invert: true), expectedAlignment);
                if (line is not null) return line;
            }
            var lowerHalf = new RegionRect(2, ImageHeight / 2, ImageWidth - 4, ImageHeight - ImageHeight / 2 - 2);
            var result = SelectBestLine(RecognizeLines(lowerHalf, PageSegMode.SparseText, invert: false), lowerHalf.Y);
            result ??= SelectBestLine(RecognizeLines(lowerHalf, PageSegMode.SparseText, invert: true), lowerHalf.Y);
            return result;

            List<TextLine> RecognizeLines(RegionRect area, PageSegMode mode, bool invert)
            {
                var lines = new List<TextLine>();
                using var pix = Pix.Create(area.Width, area.Height, 8);
                var data = pix.GetData();
                var buffer = new int[data.WordsPerLine * pix.Height];
                // The area is enlarged at most twice, and by less when that would make it wider
                // than 1800 pixels; an area 1276 wide is scaled by about 1.41.
                var scale = Math.Min(2f, 1800f / area.Width);
                for (var index = 0; index < samples.Count; index++)
                {
                    cancelToken.ThrowIfCancellationRequested();
                    // The offset is the area's top-left pixel in the row-major frame buffer.
                    VideoProcessor.LoadPixels(pix, data, buffer, samples[index].Pixels, ImageWidth, area.Y * ImageWidth + area.X, invert);
                    using var scaled = pix.Scale(scale, scale);
                    using var page = engine.Process(scaled, mode);
                    using var iterator = page.GetIterator();
                    iterator.Begin();
                    do
                    {
                        // Inside a do-while, continue jumps to the while condition, so the
                        // iterator still advances past skipped lines.
                        if (!iterator.TryGetBoundingBox(PageIteratorLevel.TextLine, out var box)) continue;
                        var confidence = iterator.GetConfidence(PageIteratorLevel.TextLine) / 100f;
                        // Only letters and digits are kept, compatibility-normalized and
                        // upper-cased, so the same caption read in different frames compares
                        // equal.
                        var text = string.Concat((iterator.GetText(PageIteratorLevel.TextLine)?.Trim() ?? "").Normalize(NormalizationForm.FormKC).Where(char.IsLetterOrDigit)).ToUpperInvariant();
                        if (text.Length < 2 || confidence < 0.5f) continue;
                        // Divides by the scale to map the box back from the enlarged image to
                        // full-frame coordinates.
                        var bounds = new Rect((int)(box.X1 / scale) + area.X, (int)(box.Y1 / scale) + area.Y, (int)Math.Ceiling(box.Width / scale), (int)Math.Ceiling(box.Height / scale));
                        var center = (bounds.X1 + bounds.X2) / 2d / ImageWidth;
                        var offCenter = center < 0.22 || center > 0.78;
                        // The line must be centred within 22%–78% of the width, 0.9%–9.5% of the
                        // height tall (at least 4 px) and 2.4%–94% of the width wide; at 1080 rows
                        // that allows heights of about 9.7 to 102.6 px.
                        if (offCenter
                            || bounds.Height < Math.Max(4d, ImageHeight * 0.009)
                            || bounds.Height > ImageHeight * 0.095
                            || bounds.Width < ImageWidth * 0.024
                            || bounds.Width > ImageWidth * 0.94) continue;
                        lines.Add(new TextLine(index, bounds, text, confidence));
                    }
                    while (iterator.Next(PageIteratorLevel.TextLine));
                }
                return lines;
            }

            SubtitleRegion? SelectBestLine(List<TextLine> lines, int minTop)
            {
                TextLine[]? best = null;
                var bestScore = 0d;
                foreach (var line in lines)
                {
                    var tolerance = Math.Max(ImageHeight * 0.045, line.Bounds.Height * 1.35);
                    // Each group contains the line itself plus every line whose middle and centre
                    // lie within the tolerances.
                    var group = lines.Where(other => Math.Abs(Middle(other.Bounds) - Middle(line.Bounds)) <= tolerance
                                                     && Math.Abs(Center(other.Bounds) - Center(line.Bounds)) <= ImageWidth * 0.3).ToArray();
                    var frameCount = group.Select(l => l.Frame).Distinct().Count();
                    var textCount = group.Select(l => l.Text).Distinct().Count();
                    var confidence = group.Average(l => l.Confidence);
                    // A line seen in only one frame must have high average confidence: 0.93 with
                    // more than 3 samples, otherwise 0.84.
                    if (frameCount == 1 && confidence < (samples.Count > 3 ? 0.93 : 0.84)) continue;
                    // Frames seen count most. Each distinct text adds 0.6, up to 5 texts, and
                    // confidence and lower placement add up to 1 each; 3 frames, 2 texts, 0.9
                    // confidence and middle at 85% give 5.95.
                    var score = frameCount + Math.Min(textCount, 5) * 0.6 + confidence + (double)Middle(line.Bounds) / ImageHeight;
                    if (score > bestScore)
                    {
                        best = group;
                        bestScore = score;
                    }
                }
                if (best is null) return null;
                // The padding grows with frame size; the result is clamped to a 2-pixel margin,
                // and the top is kept no higher than minTop.
                var padX = Math.Max(8, ImageWidth / 27);
                var padY = Math.Max(3, ImageHeight / 95);
                var left = Math.Max(2, best.Min(l => l.Bounds.X1) - padX);
                var top = Math.Max(minTop, best.Min(l => l.Bounds.Y1) - padY);
                var right = Math.Min(ImageWidth - 2, best.Max(l => l.Bounds.X2) + padX);
                var bottom = Math.Min(ImageHeight - 2, best.Max(l => l.Bounds.Y2) + padY);
                var firstFrame = best.Min(l => l.Frame);
                return new SubtitleRegion(
                    new CropRegion((double)left / ImageWidth, (double)top / ImageHeight, (double)(right - left) / ImageWidth, (double)(bottom - top) / ImageHeight),
                    samples[firstFrame].Timestamp);
            }
        }

        /// <summary>
        /// Scans upward from the second-to-last row through the bottom 30%, sampling every third
        /// pixel in strips from width/40 to width/5 in from each side. It returns the top row of
        /// the dark run touching the bottom, or height if there is none. With width 1920, each row
        /// gives 224 samples, and at least 202 must be 24 or darker.
        /// </summary>
        private static int FindEdgeRow(byte[] pixels, int width, int height)
        {
            var columns = Math.Max(1, width / 40);
            var edge = Math.Max(columns + 1, width / 5);
            var end = height;
            for (var row = height - 2; row >= height * 0.7; row--)
            {
                var dark = 0;
                var totalNeighbors = 0;
                for (var offset = columns; offset < edge; offset += 3)
                {
                    dark += pixels[row * width + offset] <= 24 ? 1 : 0;
                    dark += pixels[row * width + width - 1 - offset] <= 24 ? 1 : 0;
                    totalNeighbors += 2;
                }
                if (dark < totalNeighbors * 0.9) break;   // transition found
                end = row;
            }
            return end;
        }

        /// <summary>
        /// Frame is the index into samples.
        /// </summary>
        private sealed record TextLine(int Frame, Rect Bounds, string Text, float Confidence);

        private static int Center(Rect region) => (region.X1 + region.X2) / 2;
        private static int Middle(Rect region) => (region.Y1 + region.Y2) / 2;
    }
}
