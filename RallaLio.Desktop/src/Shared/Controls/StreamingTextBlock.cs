/*
 * Draws streamed text so that newly appended grapheme clusters fade in one after another.
 * StreamingTextReveal keeps the timeline. Reset treats the whole text as already shown, Append
 * schedules new graphemes as spans with staggered start times, and Advance moves the clock and
 * folds finished spans into StableLength. On each render, StreamingTextBlock draws its normal text
 * layout through an opacity mask built from that state. When ObservePerformance is on, it also
 * raises MessageTextPaintedEventArgs with the on-screen rectangles of painted, non-whitespace
 * text. GetOpacity reads the time stored by the last Advance or Append, so the clock must be moved
 * before rendering.
 */
using System.Globalization;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;

namespace RallaLio.Desktop.Shared.Controls;

internal sealed class StreamingTextBlock : SelectableTextBlock
{
    private bool observePerformance;
    private bool firstPaintReported;

    public StreamingTextBlock()
    {
        TextOptions.SetTextRenderingMode(this, TextRenderingMode.Antialias);
    }

    internal StreamingTextReveal Reveal { get; } = new();

    internal string PresentationText { get; set; } = string.Empty;

    internal bool HasRenderedCurrentText { get; private set; }

    internal bool ObservePerformance
    {
        get => observePerformance;
        set
        {
            // Switching observation on re-arms first-paint reporting, so the next painted text
            // raises the event again.
            if (value && !observePerformance)
                firstPaintReported = false;
            observePerformance = value;
        }
    }

    /// <summary>
    /// Only RenderTextLayout sets this flag again, and only after a full paint with no reveal
    /// running.
    /// </summary>
    internal void InvalidatePresentation() => HasRenderedCurrentText = false;

    protected override void RenderTextLayout(DrawingContext context, Point origin)
    {
        if (!Reveal.IsActive || Bounds.Width <= 0 || Bounds.Height <= 0)
        {
            base.RenderTextLayout(context, origin);
            // A zero-size pass or an empty stable prefix leaves the flag false, so a later real
            // paint still counts.
            HasRenderedCurrentText = !Reveal.IsActive && Bounds.Width > 0 && Bounds.Height > 0 && Reveal.StableLength > 0;
            if (HasRenderedCurrentText)
                NotifyPainted(origin, 0, Reveal.StableLength);
            return;
        }

        HasRenderedCurrentText = false;
        var bounds = new Rect(Bounds.Size);
        // The mask paints the stable prefix opaque, each span white at its eased opacity, and the
        // rest transparent, so graphemes whose fade has not begun stay invisible.
        var revealMask = new DrawingGroup();
        using (var maskContext = revealMask.Open())
        {
            maskContext.FillRectangle(Brushes.Transparent, bounds);
            DrawRange(maskContext, origin, 0, Reveal.StableLength, Brushes.White);
            foreach (var span in Reveal.Spans)
            {
                var opacity = Reveal.GetOpacity(span);
                if (opacity > 0)
                    DrawRange(maskContext, origin, span.Start, span.Length, new SolidColorBrush(Colors.White, opacity));
            }
        }

        // Absolute rectangles with Stretch.None keep the mask aligned pixel for pixel with the
        // control bounds.
        var mask = new DrawingBrush(revealMask)
        {
            SourceRect = new RelativeRect(bounds, RelativeUnit.Absolute),
            DestinationRect = new RelativeRect(bounds, RelativeUnit.Absolute),
            Stretch = Stretch.None
        };
        using (context.PushOpacityMask(mask, bounds))
            base.RenderTextLayout(context, origin);
        if (Reveal.StableLength > 0)
            NotifyPainted(origin, 0, Reveal.StableLength);
        foreach (var span in Reveal.Spans)
            if (Reveal.GetOpacity(span) > 0)
                NotifyPainted(origin, span.Start, span.Length);
    }

    private void NotifyPainted(Point origin, int start, int length)
    {
        // While a reveal runs, reporting stops after the first handled event; once it ends, each
        // full paint reports again.
        if (!ObservePerformance || (firstPaintReported && Reveal.IsActive))
            return;
        var end = Math.Min(PresentationText.Length, start + length);
        // Leading whitespace is skipped so rectangles cover visible ink; a whitespace-only range
        // reports nothing.
        while (start < end && char.IsWhiteSpace(PresentationText[start]))
            start++;
        if (start >= end)
            return;
        foreach (var rectangle in TextLayout.HitTestTextRange(start, end - start))
        {
            var args = new MessageTextPaintedEventArgs(this, rectangle.Translate(new Vector(origin.X, origin.Y)));
            RaiseEvent(args);
            // A handler that marks the event handled ends reporting for the remaining rectangles
            // of this paint.
            if (args.Handled)
            {
                firstPaintReported = true;
                return;
            }
        }
    }

    private void DrawRange(DrawingContext context, Point origin, int start, int length, IBrush brush)
    {
        if (length <= 0)
            return;
        foreach (var rectangle in TextLayout.HitTestTextRange(start, length))
            context.FillRectangle(brush, rectangle.Translate(new Vector(origin.X, origin.Y)));
    }
}

/// <summary>
/// The rectangle is the layout hit-test box shifted by the render origin.
/// </summary>
internal sealed class MessageTextPaintedEventArgs(StreamingTextBlock text, Rect inkBounds)
    : RoutedEventArgs(MarkdownMessageView.TextPaintedEvent)
{
    public StreamingTextBlock Text { get; } = text;
    public Rect InkBounds { get; } = inkBounds;
}

internal sealed class StreamingTextReveal
{
    /// <summary>
    /// Each span fades over 560 ms, successive graphemes start 14 ms apart, and one append's delays
    /// stay within 420 ms of its onset. Start times snap to a 4 ms grid.
    /// </summary>
    private const double FadeDurationMilliseconds = 560;
    private const double StaggerMilliseconds = 14;
    private const double MaximumDelayMilliseconds = 420;
    private const double ClockStepMilliseconds = 4;

    private readonly List<RevealSpan> spans = [];
    private int lastGraphemeStart;
    private double frameTime;

    internal IReadOnlyList<RevealSpan> Spans => spans;
    internal int StableLength { get; private set; }
    internal bool IsActive => spans.Count > 0;

    internal void Reset(string text)
    {
        spans.Clear();
        StableLength = text.Length;
        // This start lets the next Append detect characters that extend the final cluster; empty
        // text gives 0.
        lastGraphemeStart = FindLastGraphemeStart(text);
    }

    internal void Append(string text, int previousLength, double now)
    {
        Advance(now);
        var revealStart = previousLength;
        if (previousLength > 0)
        {
            // If the last cluster, re-measured in the new text, now ends past previousLength, the
            // appended characters joined it. They are then added to the last span, or to
            // StableLength when nothing is fading.
            revealStart = lastGraphemeStart + StringInfo.GetNextTextElementLength(text.AsSpan(lastGraphemeStart));
            if (revealStart > previousLength)
            {
                if (spans.Count > 0)
                {
                    var index = spans.Count - 1;
                    var span = spans[index];
                    spans[index] = span with { Length = spans[^1].Length + revealStart - previousLength };
                }
                else
                    StableLength = revealStart;
            }
        }

        if (revealStart >= text.Length)
            return;
        var elements = StringInfo.ParseCombiningCharacters(text[revealStart..]);
        var onset = Math.Ceiling(now / ClockStepMilliseconds);
        var cap = onset + MaximumDelayMilliseconds / ClockStepMilliseconds;
        // For example, now = 100 gives onset step 25 and cap 130. If the last span started at 96
        // ms (step 24), the first step is 24 + 3.5 = 27.5, kept between 25 and 130.
        var firstDelayStep = spans.Count == 0 ? onset : Math.Min(cap, Math.Max(onset, spans[^1].StartTime / ClockStepMilliseconds + StaggerMilliseconds / ClockStepMilliseconds));
        // With 61 elements starting at step 25, (130 - 25) / 60 = 1.75 steps, so the stagger
        // shrinks to 7 ms to stay within the cap.
        var delayStep = elements.Length <= 1
            ? 0
            : Math.Min(
                StaggerMilliseconds / ClockStepMilliseconds,
                (cap - firstDelayStep) / (elements.Length - 1));
        for (var element = 0; element < elements.Length; element++)
        {
            var start = revealStart + elements[element];
            var end = element + 1 < elements.Length ? revealStart + elements[element + 1] : text.Length;
            // After rounding to whole steps, graphemes sharing a start time merge into the
            // previous span instead of adding a new one.
            var startTime = Math.Round(firstDelayStep + element * delayStep) * ClockStepMilliseconds;
            if (spans.Count > 0 && spans[^1].StartTime == startTime)
            {
                var index = spans.Count - 1;
                var span = spans[index];
                spans[index] = span with { Length = end - spans[^1].Start };
            }
            else
                spans.Add(new(start, end - start, startTime));
            lastGraphemeStart = start;
        }
    }

    internal void Advance(double now)
    {
        frameTime = now;
        var completed = 0;
        // Leading spans whose fade has run its full duration are dropped, stopping at the first
        // unfinished one. StableLength moves to the end of the last one dropped.
        while (completed < spans.Count && now - spans[completed].StartTime >= FadeDurationMilliseconds)
        {
            StableLength = spans[completed].Start + spans[completed].Length;
            completed++;
        }
        if (completed > 0)
            spans.RemoveRange(0, completed);
    }

    internal double GetOpacity(RevealSpan span)
    {
        var progress = Math.Clamp((frameTime - span.StartTime) / FadeDurationMilliseconds, 0, 1);
        // Smoothstep easing: progress 0.25 gives 0.15625, and 0.5 gives 0.5.
        return progress * progress * (3 - 2 * progress);
    }

    private static int FindLastGraphemeStart(string text)
    {
        var result = 0;
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
            result = enumerator.ElementIndex;
        return result;
    }

    internal readonly record struct RevealSpan(int Start, int Length, double StartTime);
}
