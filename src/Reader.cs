/*
 * Lays out a prompter script as wrapped lines with WPF's TextFormatter, keeps a pixel scroll
 * offset, and draws only the lines in view. SetScript normalizes the text and calls Rebuild.
 * Rebuild discards the old lines, formats new ones at the current width, and measures the empty
 * space above the ink of the first line with content. It then restores the earlier reading
 * position by character and by fraction of a line, and raises LayoutReady. TopCharacter,
 * CharacterAt and ScrollToCharacter convert between pixels and characters by scanning the lines in
 * order.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace CameraPrompter
{
  /// <summary>
  /// A text layout view built on TextFormatter: wrapping comes from the
  /// control width, and vertical position is in pixels.
  /// </summary>
  sealed class Reader : FrameworkElement, IDisposable
  {
    /// <summary>
    /// Filled in ascending Y and Character order, so every scan can stop at the first line past its
    /// target.
    /// </summary>
    readonly List<ScriptLine> lines = new List<ScriptLine>();
    readonly TextFormatter formatter = TextFormatter.Create(
      TextFormattingMode.Ideal);
    string text = "";
    /// <summary>
    /// lastWidth starts at -1 so the first real width always differs from it and triggers a
    /// rebuild.
    /// </summary>
    double size = 48, spacing = 1.28, lastWidth = -1, offset, firstInkTop;

    public event EventHandler LayoutReady;
    public double MaxOffset { get; private set; }
    public int LineCount { get { return lines.Count; } }
    public double InkTop { get { return firstInkTop; } }
    public double TextSize { get { return size; } }
    public string Script { get { return text; } }
    public int FirstContentCharacter
    {
      get
      {
        var index = 0;
        while (index < text.Length && char.IsWhiteSpace(text[index]))
          ++index;
        return index;
      }
    }
    public double Offset
    {
      get { return offset; }
      set
      {
        offset = Settings.Clamp(value, 0, MaxOffset, 0);
        InvalidateVisual();
      }
    }

    public Reader()
    {
      ClipToBounds = true; Focusable = true;
      SnapsToDevicePixels = false;
      TextOptions.SetTextRenderingMode(this,
        TextRenderingMode.ClearType);
      AutomationProperties.SetName(this, "Текст суфлёра");
      SizeChanged += delegate
      {
        // Only width affects wrapping, so height-only changes and sub-0.1 px jitter skip the
        // rebuild.
        if (Math.Abs(ActualWidth - lastWidth) > 0.1) Rebuild(true);
      };
    }

    static public string Normalize(string value)
    {
      // Strips a leading BOM, turns CRLF and lone CR into LF, and expands tabs to four spaces, so
      // indices into text can differ from the raw input.
      return (value ?? "").TrimStart('\uFEFF').Replace("\r\n", "\n")
        .Replace('\r', '\n').Replace("\t", "    ");
    }
    /// <summary>
    /// Normalizes the raw prefix to map an index, e.g. "a\r\nb" with index 3 gives prefix "a\r\n",
    /// then "a\n", so the result is 2.
    /// </summary>
    static public int NormalizedIndex(string value, int index)
    {
      var source = value ?? "";
      index = Math.Max(0, Math.Min(source.Length, index));
      return Math.Min(Normalize(source).Length,
        Normalize(source.Substring(0, index)).Length);
    }
    public int TopCharacter
    {
      get
      {
        var result = 0;
        foreach (var item in lines)
        {
          // Keeps the last line whose top is at or above the offset, with a 0.01 px tolerance.
          if (item.Y > offset + .01) break;
          result = item.Character;
        }
        return result;
      }
    }
    public int CharacterAt(Point point)
    {
      if (lines.Count == 0) return 0;
      var row = lines[0];
      foreach (var item in lines)
      {
        // Adds offset and firstInkTop because OnRender draws every line shifted up by both.
        if (item.Y > point.Y + offset + firstInkTop) break;
        row = item;
      }
      var hit = row.Line.GetCharacterHitFromDistance(
        Math.Max(0, point.X));
      // Adding TrailingLength puts the caret after the hit character when the point falls on its
      // trailing half.
      return Math.Max(0, Math.Min(text.Length,
        hit.FirstCharacterIndex + hit.TrailingLength));
    }
    public void ScrollToCharacter(int character)
    {
      var target = 0.0;
      foreach (var item in lines)
      {
        if (item.Character > character) break;
        target = item.Y;
      }
      Offset = target;
    }
    public void SetScript(string value, double fontSize, double lineSpacing,
      bool preserve)
    {
      text = Normalize(value); size = fontSize; spacing = lineSpacing;
      Rebuild(preserve);
    }
    public void Rebuild(bool preserve)
    {
      // With no width there is nothing to wrap; SizeChanged calls Rebuild again later.
      if (ActualWidth < 1) return;
      var startCharacter = 0;
      var startRatio = 0.0;
      if (preserve && lines.Count > 0)
      {
        for (var index = 0; index < lines.Count; ++index)
        {
          if (lines[index].Y > offset + .01) break;
          startCharacter = lines[index].Character;
          // Fraction of the top line already scrolled past, e.g. offset 130, line Y 100, height 60
          // gives 0.5.
          startRatio = (offset - lines[index].Y) / lines[index].Line.Height;
        }
      }
      foreach (var item in lines) item.Dispose();
      lines.Clear(); lastWidth = ActualWidth;
      var source = new ScriptSource(text, size);
      var style = new ParagraphStyle(size, spacing);
      var start = 0; var y = 0.0;
      TextLineBreak previousBreak = null;
      try
      {
        while (start < text.Length)
        {
          var line = formatter.FormatLine(source, start,
            Math.Max(1, ActualWidth), style, previousBreak);
          // The previous break is disposed only after FormatLine has used it to continue the next
          // line.
          if (previousBreak != null) previousBreak.Dispose();
          previousBreak = line.GetTextLineBreak();
          lines.Add(new ScriptLine(){ Line = line,
            Y = y, Character = start });
          // Math.Max(1, ...) guarantees progress even if a line reports zero length.
          start += Math.Max(1, line.Length); y += line.Height;
        }
      }
      finally { if (previousBreak != null) previousBreak.Dispose(); }
      firstInkTop = 0;
      var textStart = FirstContentCharacter;
      if (textStart < text.Length)
        foreach (var item in lines)
          if (item.Character + item.Line.Length > textStart)
          {
            // Height plus OverhangAfter is the ink bottom from the line top, so subtracting Extent
            // gives the blank space above the ink.
            firstInkTop = Math.Max(0, item.Line.Height +
              item.Line.OverhangAfter - item.Line.Extent);
            break;
          }
      // The last line may scroll up to the top edge but not beyond.
      MaxOffset = lines.Count == 0 ? 0 : lines[lines.Count - 1].Y;
      var target = 0.0;
      if (preserve)
        foreach (var item in lines)
        {
          if (item.Character > startCharacter) break;
          // Rebuilds the old position from the line holding the saved character plus the saved
          // fraction of its new height.
          target = item.Y + startRatio * item.Line.Height;
        }
      Offset = target;
      var handler = LayoutReady; if (handler != null) handler(this, EventArgs.Empty);
    }
    protected override void OnRender(DrawingContext drawing)
    {
      drawing.DrawRectangle(Theme.Background, null,
        new Rect(0, 0, ActualWidth, ActualHeight));
      if (lines.Count == 0)
      {
        var hint = new FormattedText(
          "Нажми здесь и вставь текст",
          System.Globalization.CultureInfo.GetCultureInfo("ru-RU"),
          FlowDirection.LeftToRight, new Typeface("Segoe UI"), size,
          Theme.Muted, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        hint.MaxTextWidth = Math.Max(1, ActualWidth);
        // Shifts the hint up by its glyph bounds so its ink touches the top edge, matching the
        // firstInkTop shift.
        drawing.DrawText(hint, new Point(0,
          -hint.BuildGeometry(new Point()).Bounds.Top));
        return;
      }
      // Estimates the first visible line from the nominal line height and backs off two lines; the
      // continue below skips any still above.
      var first = Math.Max(0, (int)((offset + firstInkTop) /
        (size * spacing)) - 2);
      for (var index = first; index < lines.Count; ++index)
      {
        var item = lines[index];
        var top = item.Y - firstInkTop - offset;
        // Lines are sorted by Y, so the first line below the bottom ends drawing.
        if (top > ActualHeight) return;
        if (top + item.Line.Height < 0) continue;
        item.Line.Draw(drawing, new Point(0, top), InvertAxes.None);
      }
    }
    public void Dispose()
    {
      foreach (var item in lines) item.Dispose(); lines.Clear();
      formatter.Dispose();
    }
  }
}
