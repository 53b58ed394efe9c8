using System;
using System.Linq;
using System.Windows.Media;
using System.Windows.Input;
using ZalsaRix;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Collections.Generic;

namespace PdfEditorApp.Class
{
    /// <summary>
    /// Manages text selection state, rendering highlights, and copy-to-clipboard for PDF pages.
    /// Works at the MuPDF glyph level - each character found via Pdf_ExtractPageText
    /// provides its exact bitmap position for precise highlighting.
    /// </summary>
    internal class TextSelectionManager
    {
		// Debug log to file for diagnosing selection issues
		private static readonly string _logPath = @"C:\temp\textsel_debug.log";
		private static bool _logFileInitialized = false;

		// Selection highlight color (semi-transparent blue, like Adobe Reader)
		private static readonly SolidColorBrush HighlightBrush = new(
			Color.FromArgb(80, 51, 133, 255));
		private static bool _debugShownOnce = false;

		// Selection highlight for search results
		private static readonly SolidColorBrush SearchHighlightBrush = new(
			Color.FromArgb(120, 255, 220, 50));

		// Active search result highlight (brighter orange)
		private static readonly SolidColorBrush SearchActiveHighlightBrush = new(
			Color.FromArgb(160, 255, 140, 0));

		#region Private Data

		private class PageTextData
		{
			public PdfTextGlyph[] Glyphs = Array.Empty<PdfTextGlyph>();
			public int GlyphCount;
			public bool IsExtracted;
		}

		// Cached extracted text per page
		private readonly Dictionary<int, PageTextData> _pageData = new();

		// Link data per page (extracted on demand)
		private class PageLinkData
		{
			public List<PdfLinkInfo> Links = new();
			public bool IsExtracted;
		}
		private readonly Dictionary<int, PageLinkData> _pageLinkData = new();

		// Canvas references for re-drawing highlights
		private readonly Dictionary<int, Canvas> _canvases = new();

		// Page sizes and rotation in PDF points (for link coordinate transformation)
		private readonly Dictionary<int, (double width, double height, int rotation)> _pageSizes = new();

		// Current selection state
		private int _startPage = -1;
		/// <summary>
		/// -1 means unset. HasSelection needs all four set.
		/// </summary>
		private int _startGlyph = -1;
		private int _endPage = -1;
		private int _endGlyph = -1;
		private System.Windows.Point _startBitmapPos;
		private System.Windows.Point _endBitmapPos;
		private bool _isDragging;

		// Past the bottom right of any page (bitmap coords): finite, so that its distance to each line still tells them apart
		private static readonly System.Windows.Point PageEndBitmapPos = new(1e9, 1e9);

		// Spatial selection cache: pageIndex → list of glyph indices to highlight/copy
		// Reset whenever start/end points change
		private readonly Dictionary<int, List<int>> _spatialSelectionCache = new();

		// Current zoom level (bitmap px per PDF point)
		private double _zoom = 1.0;

		// MuPDF document handle
		private IntPtr _docHandle;
        #endregion

        #region Document and Selection

		// DEBUG LOGGING 
		private static void LogToFile(string msg)
		{
			try
			{
				if (!_logFileInitialized)
				{
					System.IO.Directory.CreateDirectory(@"C:\temp");
					System.IO.File.WriteAllText(_logPath, "=== TextSelectionManager Debug Log === " + DateTime.Now + "\n");
					_logFileInitialized = true;
				}
				System.IO.File.AppendAllText(_logPath, msg + "\n");
			}
			catch
			{
			}
		}

		// DOCUMENT 
		public void SetDocument(IntPtr doc)
		{
			_docHandle = doc;
			// ClearAll also forgets every canvas, so pages must register again after a document
			// change.
			ClearAll();
			_debugShownOnce = false;
		}

		public void SetZoom(double zoom)
		{
			// Changes under 0.001 are ignored. Highlights are drawn in canvas pixels, so a real
			// zoom change redraws them.
			if (Math.Abs(_zoom - zoom) < 0.001)
				return;
			_zoom = zoom;
			RedrawHighlights();
		}

		// CANVAS REGISTRATION 
		public void RegisterCanvas(int pageIndex, Canvas canvas)
		{
			_canvases[pageIndex] = canvas;
		}

		public void UnregisterCanvas(int pageIndex)
		{
			_canvases.Remove(pageIndex);
		}

		public void ClearAll()
		{
			_pageData.Clear();
			_pageLinkData.Clear();
			_pageSizes.Clear();
			_canvases.Clear();
			_spatialSelectionCache.Clear();
			ClearSelection();
		}

		public void SetPageSize(int pageIndex, double widthPt, double heightPt, int rotation = 0)
		{
			_pageSizes[pageIndex] = (widthPt, heightPt, rotation);
		}

		// SELECTION API 
		public void ClearSelection()
		{
			_isDragging = false;
			_startPage = _startGlyph = _endPage = _endGlyph = -1;
			_startBitmapPos = default;
			_endBitmapPos = default;
			_spatialSelectionCache.Clear();
			ClearAllCanvasHighlights();
		}

		public bool HasSelection =>
			_startPage >= 0 && _startGlyph >= 0 && _endPage >= 0 && _endGlyph >= 0;

		/// <summary>Extract glyph data for a page (called lazily before hit-testing).</summary>
		private bool EnsureExtracted(int pageIndex)
		{
			if (_docHandle == IntPtr.Zero)
				return false;

			// A page is cached once extracted, even with no glyphs, so a text-less page is never
			// sent to the engine again.
			if (_pageData.TryGetValue(pageIndex, out var existing) && existing.IsExtracted)
				return true;

			var count = NativePdf.Pdf_ExtractPageText(_docHandle, pageIndex);
			// A count of zero or less leaves Glyphs empty.
			var data = new PageTextData { GlyphCount = count, IsExtracted = true };

			if (count > 0)
			{
				data.Glyphs = new PdfTextGlyph[count];
				NativePdf.Pdf_GetExtractedGlyphs(_docHandle, pageIndex, data.Glyphs, count);
			}

			_pageData[pageIndex] = data;
			// False both with no document and for a page without text. Callers treat both the same
			// way.
			return count > 0;
		}

		/// <summary>Mouse down - start a new selection at the glyph under the cursor.</summary>
		public void OnMouseDown(int pageIndex, System.Windows.Point canvasPos)
		{
			// Pressing outside any glyph clears the selection and starts no drag.
			if (!EnsureExtracted(pageIndex))
			{
				ClearSelection();
				return;
			}

			var glyphIndex = HitTest(pageIndex, canvasPos);
			if (glyphIndex < 0)
			{
				ClearSelection();
				return;
			}

			ClearSelection();
			_isDragging = true;
			_startPage = _endPage = pageIndex;
			_startGlyph = _endGlyph = glyphIndex;
			// Stored in bitmap coordinates, so a later zoom change does not move the selection.
			_startBitmapPos = new System.Windows.Point(canvasPos.X / _zoom, canvasPos.Y / _zoom);
			_endBitmapPos = _startBitmapPos;

			_spatialSelectionCache.Clear();
		}

		public void OnMouseMove(int pageIndex, System.Windows.Point canvasPos)
		{
			if (!_isDragging) return;

			if (!EnsureExtracted(pageIndex)) return;
			var glyphIndex = HitTest(pageIndex, canvasPos);
			if (glyphIndex < 0)
			{
				// The end glyph snaps to the nearest glyph. The stored end position stays at the
				// raw point, and that position drives the spatial selection.
				glyphIndex = FindNearest(pageIndex, canvasPos);
			}

			// The end can be on another page than the start. Pages in between are selected whole.
			_endPage = pageIndex;
			_endGlyph = glyphIndex;
			_endBitmapPos = new System.Windows.Point(canvasPos.X / _zoom, canvasPos.Y / _zoom);

			_spatialSelectionCache.Clear();
			RedrawHighlights();
		}

		public void OnMouseUp(int pageIndex, System.Windows.Point canvasPos)
		{
			if (!_isDragging) return;
			// The drag ends even on a page without text. The end then keeps the value from the
			// last move.
			_isDragging = false;

			if (!EnsureExtracted(pageIndex)) return;

			var glyphIndex = HitTest(pageIndex, canvasPos);
			if (glyphIndex < 0)
			{
				glyphIndex = FindNearest(pageIndex, canvasPos);
			}

			_endPage = pageIndex;
			_endGlyph = glyphIndex;
			_endBitmapPos = new System.Windows.Point(canvasPos.X / _zoom, canvasPos.Y / _zoom);

			_spatialSelectionCache.Clear();
			RedrawHighlights();
		}

		/// <summary>Double-click to select a word.</summary>
		public void OnDoubleClick(int pageIndex, System.Windows.Point canvasPos)
		{
			if (!EnsureExtracted(pageIndex)) return;

			var glyphIndex = HitTest(pageIndex, canvasPos);
			if (glyphIndex < 0) return;

			if (!_pageData.TryGetValue(pageIndex, out var data))
				return;

			// Find word boundaries (spaces)
			int wordStart = glyphIndex;
			// The word is grown along the engine's glyph order, not by position. It stops at
			// whitespace or at a line change.
			while (wordStart > 0 && !data.Glyphs[wordStart - 1].IsSpace &&
				   AreOnSameLine(ref data.Glyphs[wordStart], ref data.Glyphs[wordStart - 1]))
			{
				wordStart--;
			}

			int wordEnd = glyphIndex;
			while (wordEnd < data.GlyphCount - 1 && !data.Glyphs[wordEnd + 1].IsSpace &&
				   AreOnSameLine(ref data.Glyphs[wordEnd], ref data.Glyphs[wordEnd + 1]))
			{
				wordEnd++;
			}

			_startPage = _endPage = pageIndex;
			_startGlyph = wordStart;
			_endGlyph = wordEnd;

			// Compute bitmap positions from word boundaries
			var startG = data.Glyphs[wordStart];
			var endG = data.Glyphs[wordEnd];
			// Vertical centres make FindSegmentAt land on this line. Left and right edges put both
			// end glyph centres inside the X range.
			_startBitmapPos = new System.Windows.Point(startG.X, startG.Y + startG.Height * 0.5);
			_endBitmapPos = new System.Windows.Point(endG.X + endG.Width, endG.Y + endG.Height * 0.5);

			// Clear spatial cache since start/end point changed
			_spatialSelectionCache.Clear();
			RedrawHighlights();
		}

		/// <summary>Select all glyphs on a page.</summary>
		public void SelectAllOnPage(int pageIndex)
		{
			if (!EnsureExtracted(pageIndex)) return;
			if (!_pageData.TryGetValue(pageIndex, out var data) || data.GlyphCount == 0)
				return;

			_startPage = _endPage = pageIndex;
			_startGlyph = 0;
			// The glyph indices only satisfy HasSelection. The glyphs actually selected come from
			// the two bitmap positions.
			_endGlyph = data.GlyphCount - 1;

			_startBitmapPos = new System.Windows.Point(0, 0);
			_endBitmapPos = PageEndBitmapPos;

			_spatialSelectionCache.Clear();
			RedrawHighlights();
		}
		#endregion

		#region Copy / Clipboard
		/// <summary>Copy the selected text to the system clipboard.</summary>
		public bool CopySelectionToClipboard()
		{
			var text = GetSelectedText();
			if (string.IsNullOrEmpty(text))
				return false;

			try
			{
				System.Windows.Clipboard.SetText(text);
				return true;
			}
			catch { return false; }
		}

		/// <summary>Get the selected text using spatial (bitmap-position) selection.</summary>
		public string GetSelectedText()
		{
			if (!HasSelection)
				return "";

			if (_startPage == _endPage)
			{
				// Single page selection
				var indices = GetOrBuildSpatialSelection(_startPage);
				return ExtractTextFromIndices(_startPage, indices);
			}

			// Multi-page selection
			var sb = new System.Text.StringBuilder();
			int first = Math.Min(_startPage, _endPage);
			int last = Math.Max(_startPage, _endPage);

			for (int pi = first; pi <= last; pi++)
			{
				// Pages never extracted are left out of the copied text.
				if (!_pageData.TryGetValue(pi, out var data) || data.GlyphCount == 0)
					continue;

				var indices = GetOrBuildSpatialSelection(pi);
				sb.Append(ExtractTextFromIndices(pi, indices));
				// Pages are joined by one newline.
				if (pi < last)
					sb.AppendLine();
			}

			return sb.ToString();
		}

		/// <summary>Extract text from glyph indices, re-sorted by reading order (top-to-bottom, left-to-right).</summary>
		private string ExtractTextFromIndices(int page, List<int> indices)
		{
			if (!_pageData.TryGetValue(page, out var data))
				return "";
			if (indices.Count == 0)
				return "";

			// Re-sort indices by reading order: top-to-bottom (Y), then left-to-right (X)
			var sortedIndices = indices.OrderBy(i => data.Glyphs[i].Y).ThenBy(i => data.Glyphs[i].X).ToList();

			// A new line starts when Y jumps by more than half the smaller height. Heights 12 and
			// 10 give 5, so Y 100→104 stays on the line and 100→106 breaks it.
			var sb = new System.Text.StringBuilder();
			double lastY = data.Glyphs[sortedIndices[0]].Y;

			for (int i = 0; i < sortedIndices.Count; i++)
			{
				ref var g = ref data.Glyphs[sortedIndices[i]];
				if (i > 0)
				{
					// Add line break when Y changes
					double yThreshold = Math.Min(data.Glyphs[sortedIndices[i - 1]].Height, g.Height) * 0.5;
					if (Math.Abs(g.Y - lastY) > yThreshold)
					{
						sb.AppendLine();
					}
				}
				// Characters are already assembled by native code
				sb.Append(g.ToChar());
				// Each glyph is compared with the previous one, not the line start, so slowly
				// drifting baselines stay on one line.
				lastY = g.Y;
			}

			return sb.ToString();
		}
		#endregion

		#region Spatial Selection

		/// <summary>Line segment info - a horizontal span of consecutive glyphs on one line.</summary>
		private struct LineInfo
		{
			/// <summary>
			/// Y is the first glyph's Y. Height grows to the tallest glyph in the line.
			/// </summary>
			public double Y;           // Top Y of the line (bitmap coords)
			public double Height;      // Line height
			public double MinX;        // Leftmost X of any glyph in this line
			public double MaxX;        // Rightmost X of any glyph in this line
			public List<int> GlyphIndices;
		}

		/// <summary>Build sorted line segments from glyph data for a page.
		/// Sorts glyphs by Y then X, then groups into lines by Y proximity,
		/// then splits wide groups at large X gaps.</summary>
		private List<LineInfo> BuildLineSegments(int pageIndex)
		{
			if (!_pageData.TryGetValue(pageIndex, out var data) || data.GlyphCount == 0)
				return new List<LineInfo>();

			// Sort glyph indices by Y (top to bottom), then X (left to right)
			var glyphs = data.Glyphs;
			int[] sortedIndices = Enumerable.Range(0, data.GlyphCount).ToArray();
			Array.Sort(sortedIndices, (a, b) =>
			{
				int cmp = glyphs[a].Y.CompareTo(glyphs[b].Y);
				return cmp != 0 ? cmp : glyphs[a].X.CompareTo(glyphs[b].X);
			});

			// Group sorted glyphs into lines by Y proximity
			var lines = new List<LineInfo>();
			int i = 0;
			while (i < sortedIndices.Length)
			{
				double lineY = glyphs[sortedIndices[i]].Y;
				double lineH = glyphs[sortedIndices[i]].Height;
				var lineIdx = new List<int> { sortedIndices[i] };
				i++;

				while (i < sortedIndices.Length)
				{
					ref var g = ref glyphs[sortedIndices[i]];
					// Glyphs are tested against the first glyph's Y. Using the smaller height
					// keeps a tall glyph from widening the tolerance.
					double yTolerance = Math.Min(lineH, g.Height) * 0.5;
					if (Math.Abs(g.Y - lineY) <= yTolerance)
					{
						lineIdx.Add(sortedIndices[i]);
						lineH = Math.Max(lineH, g.Height);
						i++;
					}
					else
						break;
				}

				// Sort this line's glyph indices by X
				lineIdx.Sort((a, b) => glyphs[a].X.CompareTo(glyphs[b].X));

				// If line spans a huge X gap (multi-column), start separate segments
				if (lineIdx.Count <= 1)
				{
					// A one-glyph line is never split.
					ref var g0 = ref glyphs[lineIdx[0]];
					lines.Add(new LineInfo
					{
						Y = lineY,
						Height = lineH,
						MinX = g0.X,
						MaxX = g0.X + g0.Width,
						GlyphIndices = lineIdx
					});
				}
				else
				{
					// Calculate gap threshold: 2x average glyph width (min = lineH*1.2)
					double avgW = 0;
					for (int gi = 0; gi < lineIdx.Count; gi++)
						avgW += glyphs[lineIdx[gi]].Width;
					// Example: 10 glyphs totalling 60 px wide give 6 × 2 = 12. A line height of 14
					// gives 16.8, so only gaps over 16.8 px split the line.
					double maxGap = Math.Max(avgW / lineIdx.Count * 2.0, lineH * 1.2);

					// Split at large X gaps
					int start = 0;
					for (int end = 0; end <= lineIdx.Count - 1; end++)
					{
						bool split = false;
						if (end == lineIdx.Count - 1)
						{
							split = true; // end of line
						}
						else
						{
							double currEnd = glyphs[lineIdx[end]].X + glyphs[lineIdx[end]].Width;
							double nextStart = glyphs[lineIdx[end + 1]].X;
							if (nextStart - currEnd > maxGap)
								split = true;
						}

						if (split)
						{
							var segment = lineIdx.GetRange(start, end - start + 1);
							double segMinX = glyphs[segment[0]].X;
							double segMaxX = glyphs[segment[segment.Count - 1]].X + glyphs[segment[segment.Count - 1]].Width;
							lines.Add(new LineInfo
							{
								Y = lineY,
								Height = lineH,
								MinX = segMinX,
								MaxX = segMaxX,
								GlyphIndices = segment
							});
							start = end + 1;
						}
					}
				}
			}
			// Diagnostic: log all line segments
			LogToFile($"\n--- BuildLineSegments page={pageIndex}: {lines.Count} segments ---");
			for (int li = 0; li < lines.Count; li++)
			{
				var ln = lines[li];
				var sbLine = new System.Text.StringBuilder();
				foreach (int gi in ln.GlyphIndices)
					sbLine.Append(glyphs[gi].ToChar());
				LogToFile($"  seg[{li}]: Y={ln.Y:F1} H={ln.Height:F1} X=[{ln.MinX:F1},{ln.MaxX:F1}] glyphs={ln.GlyphIndices.Count} \"{sbLine}\"");

				// For wide segments, log the large gaps between neighbouring glyphs
				if (ln.MaxX - ln.MinX > 500 && ln.GlyphIndices.Count > 30)
				{
					for (int gi = 0; gi < ln.GlyphIndices.Count; gi++)
					{
						ref var g = ref glyphs[ln.GlyphIndices[gi]];
						if (gi > 0)
						{
							ref var prev = ref glyphs[ln.GlyphIndices[gi - 1]];
							double gap = g.X - (prev.X + prev.Width);
							if (gap > 10.0)
								LogToFile($"    GAP={gap:F1} before glyph[{gi}] '{g.ToChar()}' X={g.X:F1} W={g.Width:F1}  (prev: '{prev.ToChar()}' X={prev.X:F1} W={prev.Width:F1} rightEdge={prev.X + prev.Width:F1})");
						}
					}
				}
			}
			return lines;
		}

		/// <summary>Find the line segment nearest to a given Y position.
		/// Optionally biases toward segments containing a target X position.</summary>
		private static int FindNearestSegment(List<LineInfo> segs, double y, double targetX = double.NaN)
		{
			int best = -1;
			double bestDist = double.MaxValue;

			for (int i = 0; i < segs.Count; i++)
			{
				// If targetX specified, only consider segments that could contain it
				if (!double.IsNaN(targetX))
				{
					// The X filter widens each segment by its own height on both sides.
					double margin = segs[i].Height;
					if (targetX < segs[i].MinX - margin || targetX > segs[i].MaxX + margin)
						continue;
				}

				double centerY = segs[i].Y + segs[i].Height * 0.5;
				double dist = Math.Abs(y - centerY);
				if (dist < bestDist)
				{
					bestDist = dist;
					best = i;
				}
			}

			// If no segments matched X filter, retry without the constraint
			if (best < 0 && !double.IsNaN(targetX))
			{
				// When the X filter rejects every segment, the nearest segment by Y alone is used.
				return FindNearestSegment(segs, y);
			}

			return best;
		}

		/// <summary>Check if two line segments are in the same column region.
		/// Returns true if the segments overlap horizontally - meaning they're on
		/// the same visual link / column. Asymmetric lines (e.g., superscripts, RIS
		/// references) overlap partially and must merge. Non-overlapping segments
		/// from different columns must stay separate.</summary>
		private static bool AreInSameColumnRegion(LineInfo a, LineInfo b)
		{
			double aW = a.MaxX - a.MinX;
			double bW = b.MaxX - b.MinX;

			double overlapMin = Math.Max(a.MinX, b.MinX);
			double overlapMax = Math.Min(a.MaxX, b.MaxX);
			double overlap = overlapMax - overlapMin;

			if (overlap > 0)
			{
				// Segments overlap in X - check overlap quality
				double minW = Math.Min(aW, bW);

				// For narrow segments (< 30pt), the shorter one's midpoint must be
				// within the wider one's X range  handles hyphenated words,
				// punctuation near line edges, and soft-hyphen lines
				if (minW < 30)
				{
					// The narrow segment's midpoint must lie inside the wider one. Example:
					// [100,110] against [105,300] has midpoint 105, so they match.
					double midNarrow;
					double wideMin;
					double wideMax;
					if (aW < bW)
					{
						midNarrow = (a.MinX + a.MaxX) / 2.0;
						wideMin = b.MinX;
						wideMax = b.MaxX;
					}
					else
					{
						midNarrow = (b.MinX + b.MaxX) / 2.0;
						wideMin = a.MinX;
						wideMax = a.MaxX;
					}
					return midNarrow >= wideMin && midNarrow <= wideMax;
				}

				// For wider segments, require overlap >= 30% of the narrower one
				// This prevents superscript/RIS doubling while still merging normal body lines
				double overlapRatio = overlap / minW;
				// Example: [0,200] and [150,400] overlap by 50 of a 200-wide narrower segment,
				// giving 0.25, so they count as different columns.
				return overlapRatio >= 0.30;
			}
			// Segments that only touch or do not meet are never in the same column.
			return false;
		}

		/// <summary>
		/// Build a set of glyph indices for spatial selection based on bitmap positions.
		/// This properly handles links, tables, superscripts, and all visual positioning.
		/// </summary>
		private List<int> GetSpatialSelection(int pageIndex, System.Windows.Point startBmp, System.Windows.Point endBmp)
		{
			var segments = BuildLineSegments(pageIndex);
			if (segments.Count == 0)
				return new List<int>();

			if (!_pageData.TryGetValue(pageIndex, out var data))
				return new List<int>();

			// Start and end at the same spot: select only the glyph under that point
			if (Math.Abs(startBmp.X - endBmp.X) < 1.0 && Math.Abs(startBmp.Y - endBmp.Y) < 1.0)
			{
				// A click without a drag (under 1 px on both axes) selects only the glyph under
				// the point, or nothing.
				for (int gi = 0; gi < data.GlyphCount; gi++)
				{
					ref var g = ref data.Glyphs[gi];
					if (startBmp.X >= g.X && startBmp.X <= g.X + g.Width &&
						startBmp.Y >= g.Y && startBmp.Y <= g.Y + g.Height)
						return new List<int> { gi };
				}
				return new List<int>();
			}

			// Determine top (primary) and bottom (fixed) points
			System.Windows.Point topPos, bottomPos;
			if (startBmp.Y <= endBmp.Y)
			{
				topPos = startBmp;
				bottomPos = endBmp;
			}
			else
			{
				topPos = endBmp;
				bottomPos = startBmp;
			}

			// Segments are built in Y order, so a lower index is higher on the page. Segments from
			// the same line follow in X order.
			int topSeg = FindSegmentAt(segments, topPos);
			int botSeg = FindSegmentAt(segments, bottomPos);

			// Diagnostic logging
			LogToFile($"\n--- GetSpatialSelection: topPos=({topPos.X:F1},{topPos.Y:F1}) bottomPos=({bottomPos.X:F1},{bottomPos.Y:F1}) ---");
			LogToFile($"  FindSegmentAt -> startSeg={topSeg}, endSeg={botSeg}");

			// If either position didn't land on a segment,
			// snap to nearest segment maintaining X bias toward the dragged position
			if (topSeg < 0)
				topSeg = FindNearestSegment(segments, topPos.Y, topPos.X);
			if (botSeg < 0)
				botSeg = FindNearestSegment(segments, bottomPos.Y, bottomPos.X);

			// If still no segments, bail
			if (topSeg < 0 || botSeg < 0)
				return new List<int>();

			// If both segments ended up in different X columns,
			// try to find a better end segment in the same column as the start
			if (!AreInSameColumnRegion(segments[topSeg], segments[botSeg]))
			{
				// When the bottom end lands in another column, it is replaced by the segment in
				// the top segment's column whose top Y is closest to the bottom point.
				int bestFallback = -1;
				double bestFallbackDist = double.MaxValue;
				for (int i = 0; i < segments.Count; i++)
				{
					if (AreInSameColumnRegion(segments[i], segments[topSeg]))
					{
						double d = Math.Abs(segments[i].Y - bottomPos.Y);
						if (d < bestFallbackDist)
						{
							bestFallbackDist = d;
							bestFallback = i;
						}
					}
				}
				if (bestFallback >= 0)
					botSeg = bestFallback;
			}

			// If segments are backwards (end is above start), swap them
			if (topSeg > botSeg)
			{
				// The fallback may sit above the top segment, so the indices are swapped
				// afterwards.
				int temp = botSeg;
				botSeg = topSeg;
				topSeg = temp;
			}

			// Collect all glyph indices from top..bottom range, filtering by X position
			LogToFile($"  Final: startSeg={topSeg} X=[{segments[topSeg].MinX:F1},{segments[topSeg].MaxX:F1}], endSeg={botSeg} X=[{segments[botSeg].MinX:F1},{segments[botSeg].MaxX:F1}]");
			var selectedIndices = new List<int>();

			for (int si = topSeg; si <= botSeg; si++)
			{
				var seg = segments[si];
				// Segments between the two ends that lie in another column are skipped.
				if (!AreInSameColumnRegion(seg, segments[topSeg]))
				{
					LogToFile($"  SKIP seg[{si}] X=[{seg.MinX:F1},{seg.MaxX:F1}] - not in column");
					continue;
				}

				LogToFile($"  INCLUDE seg[{si}] X=[{seg.MinX:F1},{seg.MaxX:F1}]");

				if (si == topSeg && si == botSeg)
				{
					// Single-line selection: filter by both X coords
					double selMinX = Math.Min(topPos.X, bottomPos.X);
					double selMaxX = Math.Max(topPos.X, bottomPos.X);
					foreach (int gi in seg.GlyphIndices)
					{
						// A glyph counts when its horizontal centre lies between the two X
						// positions.
						double glyphCenter = data.Glyphs[gi].X + data.Glyphs[gi].Width * 0.5;
						if (glyphCenter >= selMinX && glyphCenter <= selMaxX)
							selectedIndices.Add(gi);
					}
				}
				else if (si == topSeg)
				{
					// First segment: include from startX to end of segment
					foreach (int gi in seg.GlyphIndices)
					{
						if (data.Glyphs[gi].X + data.Glyphs[gi].Width * 0.5 >= topPos.X)
							selectedIndices.Add(gi);
					}
				}
				else if (si == botSeg)
				{
					// Last segment: include from start of segment to endX
					foreach (int gi in seg.GlyphIndices)
					{
						if (data.Glyphs[gi].X + data.Glyphs[gi].Width * 0.5 <= bottomPos.X)
							selectedIndices.Add(gi);
					}
				}
				else
				{
					// Middle segment: include all glyphs
					selectedIndices.AddRange(seg.GlyphIndices);
				}
			}

			return selectedIndices;
		}

		/// <summary>Find which line segment is under a given bitmap position.
		/// Uses adjusted Y bounds and X containment check with tolerance.</summary>
		private static int FindSegmentAt(List<LineInfo> segments, System.Windows.Point bmpPos)
		{
			int best = -1;
			double bestDist = double.MaxValue;

			for (int i = 0; i < segments.Count; i++)
			{
				// The Y window runs from 0.3 heights above the top to 1.3 heights below it. H=10
				// at Y=100 gives 97 to 113.
				var seg = segments[i];

				// Y containment with tolerance: 30% above, 30% below line
				double top = seg.Y - seg.Height * 0.3;
				double bottom = seg.Y + seg.Height * 1.3;

				if (bmpPos.Y < top || bmpPos.Y > bottom)
					continue;

				// X containment with tolerance: extend segment bounds by one glyph height
				double xTol = seg.Height;
				if (bmpPos.X < seg.MinX - xTol || bmpPos.X > seg.MaxX + xTol)
					continue;

				// Score = Y center distance + X containment distance (0 = perfect)
				double centerY = seg.Y + seg.Height * 0.5;
				double yDist = Math.Abs(bmpPos.Y - centerY);
				double xDist = 0;
				if (bmpPos.X < seg.MinX) xDist = seg.MinX - bmpPos.X;
				else if (bmpPos.X > seg.MaxX) xDist = bmpPos.X - seg.MaxX;

				// X distance weighs half as much as Y distance, so the vertically closest line
				// usually wins.
				double score = yDist + xDist * 0.5;
				if (score < bestDist)
				{
					best = i;
					bestDist = score;
				}
			}

			return best;
		}

		/// <summary>Get or build spatial selection for a page. Cached between calls.</summary>
		private List<int> GetOrBuildSpatialSelection(int pageIndex)
		{
			// The cache is per page and is emptied whenever either end point changes.
			if (_spatialSelectionCache.TryGetValue(pageIndex, out var cached))
				return cached;

			// Normalize: determine which point is "start" and which is "end"
			int first = Math.Min(_startPage, _endPage);
			int last = Math.Max(_startPage, _endPage);

			// startBmp is the point on the earlier page, whichever end was pressed first.
			System.Windows.Point startBmp = _startPage <= _endPage ? _startBitmapPos : _endBitmapPos;
			System.Windows.Point endBmp = _startPage <= _endPage ? _endBitmapPos : _startBitmapPos;

			List<int> result;
			// On a single page, the unordered points are passed on, since GetSpatialSelection
			// orders them itself. Middle pages take every glyph in engine order, with no column
			// filter.
			if (first == last && pageIndex == first)
			{
				// Single page selection
				result = GetSpatialSelection(pageIndex, _startBitmapPos, _endBitmapPos);
			}
			else if (pageIndex == first)
			{
				// First page: start position to bottom of page
				result = GetSpatialSelection(pageIndex, startBmp, PageEndBitmapPos);
			}
			else if (pageIndex == last)
			{
				// Last page: top of page to end position
				result = GetSpatialSelection(pageIndex, new System.Windows.Point(0, 0), endBmp);
			}
			else
			{
				// Middle page: all glyphs in reading order
				if (_pageData.TryGetValue(pageIndex, out var data))
					result = Enumerable.Range(0, data.GlyphCount).ToList();
				else
					result = new List<int>();
			}

			_spatialSelectionCache[pageIndex] = result;
			return result;
		}
		#endregion

		#region Hit-Testing Helpers

		/// <summary>
		/// Hit-test using actual glyph bitmap positions. This is the core "proper" approach -
		/// each character knows its exact bitmap rect, so we test against real positions instead
		/// of guessing. Returns the glyph index under the cursor, or -1 if none.
		/// </summary>
		private int HitTest(int pageIndex, System.Windows.Point canvasPos)
		{
			if (!_pageData.TryGetValue(pageIndex, out var data) || data.GlyphCount == 0)
				return -1;

			// Convert canvas position to bitmap coordinates (glyph positions are bitmap-space)
			double px = canvasPos.X / _zoom;
			double py = canvasPos.Y / _zoom;

			// Test each glyph's bitmap rect containment
			for (int i = 0; i < data.GlyphCount; i++)
			{
				// Where glyph boxes overlap, the first glyph in engine order wins.
				ref var g = ref data.Glyphs[i];

				// Containment test with full glyph bounding box
				if (px >= g.X && px <= g.X + g.Width &&
					py >= g.Y && py <= g.Y + g.Height)
				{
					return i;
				}
			}
			// No hit found
			return -1;
		}

		/// <summary>Find the nearest glyph to a position (fallback when exact hit misses).</summary>
		private int FindNearest(int pageIndex, System.Windows.Point canvasPos)
		{
			if (!_pageData.TryGetValue(pageIndex, out var data) || data.GlyphCount == 0)
				return -1;

			double px = canvasPos.X / _zoom;
			double py = canvasPos.Y / _zoom;

			// First try: find glyphs on the same line (similar Y)
			int bestIdx = -1;
			double bestDist = double.MaxValue;
			for (int i = 0; i < data.GlyphCount; i++)
			{
				ref var g = ref data.Glyphs[i];
				var centerY = g.Y + g.Height * 0.5;
				// The first pass only considers glyphs whose vertical centre is within one glyph
				// height of the point. It compares squared distances.
				if (Math.Abs(py - centerY) > g.Height) continue; // not on this line
				double dx = px - (g.X + g.Width * 0.5);
				double dy = py - centerY;
				double dist = dx * dx + dy * dy;
				if (dist < bestDist) { bestDist = dist; bestIdx = i; }
			}

			// If the first pass found nothing, bestDist is still MaxValue, so the fallback scan
			// starts fresh.
			if (bestIdx >= 0) return bestIdx;

			// Fallback: find nearest glyph by center distance
			for (int i = 0; i < data.GlyphCount; i++)
			{
				ref var g = ref data.Glyphs[i];
				double dx = px - (g.X + g.Width * 0.5);
				double dy = py - (g.Y + g.Height * 0.5);
				double dist = dx * dx + dy * dy;
				if (dist < bestDist) { bestDist = dist; bestIdx = i; }
			}

			return bestIdx;
		}

		private static bool AreOnSameLine(ref PdfTextGlyph a, ref PdfTextGlyph b)
		{
			var yTolerance = Math.Min(a.Height, b.Height) * 0.5;
			return Math.Abs(a.Y - b.Y) <= yTolerance;
		}
		#endregion

		#region Highlight Rendering

		private void RedrawHighlights()
		{
			// Every registered canvas is cleared, including pages outside the new range.
			ClearAllCanvasHighlights();
			if (!HasSelection) return;

			int first = Math.Min(_startPage, _endPage);
			int last = Math.Max(_startPage, _endPage);

			for (int pi = first; pi <= last; pi++)
			{
				// Pages without a canvas are skipped, but their selection is still built and
				// cached.
				if (!_canvases.TryGetValue(pi, out var canvas)) continue;
				if (!_pageData.TryGetValue(pi, out var data) || data.GlyphCount == 0) continue;

				var indices = GetOrBuildSpatialSelection(pi);
				DrawHighlightsSpatial(canvas, data.Glyphs, indices);
			}
		}

		/// <summary>Draw highlights using spatial indices (handles rotated/columnar text correctly).</summary>
		private void DrawHighlightsSpatial(Canvas canvas, PdfTextGlyph[] glyphs, List<int> indices)
		{
			if (indices.Count == 0) return;

			// Sort indices by reading order: top-to-bottom (Y), then left-to-right (X)
			var sortedIndices = indices.OrderBy(i => glyphs[i].Y).ThenBy(i => glyphs[i].X).ToList();

			// Calculate average glyph width to determine appropriate gap threshold
			double avgWidth = 0;
			foreach (var iIdx in sortedIndices)
				avgWidth += glyphs[iIdx].Width;
			// The gap limit is in canvas pixels. An average width of 6 at zoom 1.5 gives 18.
			double maxHorizontalGap = avgWidth / sortedIndices.Count * 2.0 * _zoom;

			var rects = new List<Rect>();
			// While runMinX >= runMaxX the run is empty, so the first glyph never flushes a
			// rectangle.
			double runY = -99999;
			double runMinX = double.MaxValue;
			double runMaxX = 0;
			double maxH = 0;
			double threshold = 0;

			foreach (var idx in sortedIndices)
			{
				ref var g = ref glyphs[idx];
				double hx = g.X * _zoom;
				double vy = g.Y * _zoom;
				double hw = g.Width * _zoom;
				double hh = g.Height * _zoom;

				// A line change is a Y difference of more than 40% of the previous glyph's height.
				if (Math.Abs(vy - runY) > threshold && runMinX < runMaxX)
				{
					// New line detected (Y changed)
					rects.Add(new Rect(runMinX, runY, runMaxX - runMinX, maxH));
					runMinX = double.MaxValue;
					runMaxX = 0;
				}
				else if (runMaxX < hx && hx - runMaxX > maxHorizontalGap && runMinX < runMaxX)
				{
					// Same line but large horizontal gap - new highlight rect
					rects.Add(new Rect(runMinX, runY, runMaxX - runMinX, maxH));
					runMinX = double.MaxValue;
					runMaxX = 0;
				}

				runY = vy;
				// The rectangle height is taken from the run's last glyph.
				maxH = hh;
				threshold = hh * 0.4;
				runMinX = Math.Min(runMinX, hx);
				runMaxX = Math.Max(runMaxX, hx + hw);
			}

			// Flush the last run
			if (runMinX < runMaxX)
				rects.Add(new Rect(runMinX, runY, runMaxX - runMinX, maxH));

			foreach (var r in rects)
			{
				// Tag "TS" marks selection rectangles, so clearing them leaves the search
				// rectangles tagged "SR".
				var rect = new Rectangle
				{
					Width = Math.Max(r.Width, 1),
					Height = Math.Max(r.Height, 1),
					Fill = HighlightBrush,
					IsHitTestVisible = false,
					Tag = "TS"
				};

				Canvas.SetLeft(rect, r.X);
				Canvas.SetTop(rect, r.Y);
				canvas.Children.Add(rect);
			}
		}

		private void ClearAllCanvasHighlights()
		{
			foreach (var canvas in _canvases.Values)
			{
				// The matches are copied first, because removing children while enumerating
				// Children throws.
				foreach (var child in canvas.Children.OfType<Rectangle>().Where(r => r.Tag as string == "TS").ToList())
					canvas.Children.Remove(child);
			}
		}
		#endregion

		#region Search Highlight Methods
		/// <summary>Get glyph data for a specific page (for search result hit-testing).</summary>
		public PdfTextGlyph[]? GetPageGlyphs(int pageIndex)
		{
			// Returns the cached array itself, or null for a page without text.
			EnsureExtracted(pageIndex);
			if (_pageData.TryGetValue(pageIndex, out var data) && data.GlyphCount > 0)
				return data.Glyphs;
			return null;
		}

		/// <summary>Ensure that text has been extracted from a page (needed for search).</summary>
		public bool EnsurePageExtracted(int pageIndex)
		{
			return EnsureExtracted(pageIndex);
		}

		/// <summary>Draw search match highlight rectangles on a specific page's canvas,
		/// one rectangle per visual line of matched glyphs.</summary>
		public void DrawSearchHighlights(int pageIndex, List<int> glyphIndices, bool isActive)
		{
			if (!_canvases.TryGetValue(pageIndex, out var canvas)) return;
			if (!_pageData.TryGetValue(pageIndex, out var data) || data.GlyphCount == 0) return;
			if (glyphIndices.Count == 0) return;

			var glyphs = data.Glyphs;

			// Sort by reading order: top-to-bottom, left-to-right
			var sortedIndices = glyphIndices.OrderBy(i => glyphs[i].Y).ThenBy(i => glyphs[i].X).ToList();

			var brush = isActive ? SearchActiveHighlightBrush : SearchHighlightBrush;

			var rects = new List<Rect>();
			double runY = -99999;
			double runMinX = double.MaxValue;
			double runMaxX = 0;
			double maxH = 0;
			double threshold = 0;

			foreach (var idx in sortedIndices)
			{
				// Indices outside the glyph array are skipped.
				if (idx < 0 || idx >= glyphs.Length) continue;
				ref var g = ref glyphs[idx];
				double hx = g.X * _zoom;
				double vy = g.Y * _zoom;
				double hw = g.Width * _zoom;
				double hh = g.Height * _zoom;

				if (Math.Abs(vy - runY) > threshold && runMinX < runMaxX)
				{
					rects.Add(new Rect(runMinX, runY, runMaxX - runMinX, maxH));
					runMinX = double.MaxValue;
					runMaxX = 0;
				}

				runY = vy;
				maxH = hh;
				threshold = hh * 0.4;
				runMinX = Math.Min(runMinX, hx);
				runMaxX = Math.Max(runMaxX, hx + hw);
			}

			if (runMinX < runMaxX)
				rects.Add(new Rect(runMinX, runY, runMaxX - runMinX, maxH));

			foreach (var r in rects)
			{
				var rect = new Rectangle
				{
					Width = Math.Max(r.Width, 1),
					Height = Math.Max(r.Height, 1),
					Fill = brush,
					IsHitTestVisible = false,
					Tag = "SR"
				};
				Canvas.SetLeft(rect, r.X);
				Canvas.SetTop(rect, r.Y);
				canvas.Children.Add(rect);
			}
		}

		/// <summary>Clear ALL search highlight rectangles from all canvases.</summary>
		public void ClearSearchHighlights()
		{
			foreach (var canvas in _canvases.Values)
			{
				foreach (var child in canvas.Children.OfType<Rectangle>().Where(r => r.Tag as string == "SR").ToList())
					canvas.Children.Remove(child);
			}
		}
		#endregion

		#region Link Detection
		/// <summary>Lazily extract links on a page (called when we need them or on mouse events).</summary>
		private bool EnsureLinksExtracted(int pageIndex)
		{
			if (_docHandle == IntPtr.Zero) return false;
			// Links are cached per page. A page without links returns false without asking the
			// engine again.
			if (_pageLinkData.TryGetValue(pageIndex, out var existing) && existing.IsExtracted)
				return existing.Links.Count > 0;

			var data = new PageLinkData { IsExtracted = true };
			int count = NativePdf.Pdf_GetPageLinkCount(_docHandle, pageIndex);
			if (count > 0)
			{
				var exportLinks = new PdfLinkExport[count];
				// All URIs of the page share these 4096 bytes. retrieved can be lower than count.
				var uriBuffer = new byte[4096];
				int retrieved = NativePdf.Pdf_GetPageLinks(_docHandle, pageIndex, exportLinks, count, uriBuffer, uriBuffer.Length);
				// The size set through SetPageSize is used when present. Otherwise it is read from
				// the engine and cached.
				if (!_pageSizes.TryGetValue(pageIndex, out var pageSize))
				{
					NativePdf.Pdf_GetPageSize(_docHandle, pageIndex, out var pw, out var ph);
					var prot = NativePdf.Pdf_GetPageRotate(_docHandle, pageIndex);
					pageSize = (pw, ph, prot);
					_pageSizes[pageIndex] = pageSize;
				}

				for (int j = 0; j < retrieved; j++)
				{
					var link = new PdfLinkInfo
					{
						PdfX1 = exportLinks[j].X1,
						PdfY1 = exportLinks[j].Y1,
						PdfX2 = exportLinks[j].X2,
						PdfY2 = exportLinks[j].Y2,
						DestPage = exportLinks[j].DestPage
					};

					double pw = pageSize.width;
					double ph = pageSize.height;
					int prot = pageSize.rotation;

					switch (prot)
					{
						case 0: // No rotation (most common)
							// 1.3333 converts points to 96-dpi pixels (96/72). Y is flipped
							// because PDF's origin is bottom left. Example: page height 792 and
							// link Y 700–720 give Y1 = 96 and Y2 ≈ 122.67.
							link.X1 = link.PdfX1 * 1.3333333333333333;
							link.X2 = link.PdfX2 * 1.3333333333333333;
							link.Y1 = (ph - link.PdfY2) * 1.3333333333333333;
							link.Y2 = (ph - link.PdfY1) * 1.3333333333333333;
							break;
						case 90:
							link.X1 = link.PdfY1 * 1.3333333333333333;
							link.X2 = link.PdfY2 * 1.3333333333333333;
							link.Y1 = link.PdfX1 * 1.3333333333333333;
							link.Y2 = link.PdfX2 * 1.3333333333333333;
							break;
						case 180:
							link.X1 = (pw - link.PdfX2) * 1.3333333333333333;
							link.X2 = (pw - link.PdfX1) * 1.3333333333333333;
							link.Y1 = link.PdfY1 * 1.3333333333333333;
							link.Y2 = link.PdfY2 * 1.3333333333333333;
							break;
						case 270:
							link.X1 = (ph - link.PdfY2) * 1.3333333333333333;
							link.X2 = (ph - link.PdfY1) * 1.3333333333333333;
							link.Y1 = (pw - link.PdfX2) * 1.3333333333333333;
							link.Y2 = (pw - link.PdfX1) * 1.3333333333333333;
							break;
						// Any other rotation value is treated as 0.
						default:
							link.X1 = link.PdfX1 * 1.3333333333333333;
							link.X2 = link.PdfX2 * 1.3333333333333333;
							link.Y1 = (ph - link.PdfY2) * 1.3333333333333333;
							link.Y2 = (ph - link.PdfY1) * 1.3333333333333333;
							break;
					}

					// Normalize so X1<X2 and Y1<Y2
					if (link.X1 > link.X2)
					{
						// Normalised after the rotation, so HitTestLink can assume X1 <= X2 and Y1
						// <= Y2.
						var tmp = link.X1;
						link.X1 = link.X2;
						link.X2 = tmp;
					}
					if (link.Y1 > link.Y2)
					{
						var tmp = link.Y1;
						link.Y1 = link.Y2;
						link.Y2 = tmp;
					}

					// Extract URI string if available
					if (exportLinks[j].UriOffset >= 0 && exportLinks[j].UriLength > 0)
					{
						link.Uri = System.Text.Encoding.UTF8.GetString(uriBuffer, exportLinks[j].UriOffset, exportLinks[j].UriLength);
					}

					data.Links.Add(link);
				}
			}

			_pageLinkData[pageIndex] = data;
			return data.Links.Count > 0;
		}

		/// <summary>Hit-test for a link at the given canvas position.</summary>
		public PdfLinkInfo? HitTestLink(int pageIndex, System.Windows.Point canvasPos)
		{
			if (!EnsureLinksExtracted(pageIndex))
				return null;

			if (!_pageLinkData.TryGetValue(pageIndex, out var data) || data.Links.Count == 0)
				return null;

			// Convert canvas position to bitmap coordinates
			double px = canvasPos.X / _zoom;
			double py = canvasPos.Y / _zoom;

			foreach (var link in data.Links)
			{
				// With overlapping links, the first in engine order wins.
				if (px >= link.X1 && px <= link.X2 && py >= link.Y1 && py <= link.Y2)
				{
					return link;
				}
			}
			return null;
		}

		/// <summary>Check if a position is over a link (for cursor changes).</summary>
		public bool IsOverLink(int pageIndex, System.Windows.Point canvasPos)
		{
			return HitTestLink(pageIndex, canvasPos) != null;
		}

		/// <summary>Get the cursor type for a given position.</summary>
		public Cursor GetCursorForPosition(int pageIndex, System.Windows.Point canvasPos)
		{
			// Links take precedence over text for the cursor.
			if (IsOverLink(pageIndex, canvasPos))
				return Cursors.Hand;

			if (!EnsureExtracted(pageIndex)) return Cursors.Arrow;

			// Check if over text
			int idx = HitTest(pageIndex, canvasPos);
			if (idx >= 0)
				return Cursors.IBeam;

			return Cursors.Arrow;
		}
		#endregion
	}
}
