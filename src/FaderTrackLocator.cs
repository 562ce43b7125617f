using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace MiroDex.Inject
{
    /// <summary>
    /// Locate vertical fader/track inside a playback pane.
    /// </summary>
    internal static class FaderTrackLocator
    {
        static readonly string[] TrackTypeHints =
        {
            "Fader", "Level", "Slider", "Track", "Thumb", "Intensity", "HandleBar", "LevelBar"
        };

        static readonly string[] ExcludeTypeHints =
        {
            "PaneItem", "HandleElement", "ScrollBar", "ScrollViewer", "Button", "RepeatButton"
        };

        public static UIElement FindTrack(DependencyObject pane)
        {
            var paneEl = pane as UIElement;
            if (paneEl == null)
                return null;

            paneEl.UpdateLayout();

            double paneH = ElementSize(paneEl, vertical: true);
            double paneW = ElementSize(paneEl, vertical: false);
            if (paneH < 16 || paneW < 8)
                return null;

            UIElement best = null;
            double bestScore = double.MinValue;

            foreach (var node in Walk(pane))
            {
                var el = node as UIElement;
                if (el == null || !IsVisible(el))
                    continue;

                string name = el.GetType().Name;
                if (ExcludeTypeHints.Any(h => Compat.Has(name, h)))
                    continue;

                if (node is RangeBase && !(node is ScrollBar))
                    return el;

                el.UpdateLayout();
                double h = ElementSize(el, vertical: true);
                double w = ElementSize(el, vertical: false);
                if (h < paneH * 0.08 || w < 2)
                    continue;

                var rect = BoundsInPane(paneEl, el);
                if (rect == null)
                    continue;

                double top = rect.Value.Y;
                double width = rect.Value.Width;
                double height = rect.Value.Height;
                double centerY = top + height / 2.0;
                if (!PlaybackFaderGeometry.IsInFaderBand(centerY, paneH))
                    continue;

                double score = ScoreCandidate(name, width, height, paneW, paneH);
                if (score <= bestScore)
                    continue;

                bestScore = score;
                best = el;
            }

            return best;
        }

        static double ScoreCandidate(string typeName, double width, double height, double paneWidth, double paneHeight)
        {
            double score = 0;
            if (TrackTypeHints.Any(h => Compat.Has(typeName, h)))
                score += 100;

            double aspect = height / Math.Max(width, 1);
            if (aspect >= 2)
                score += aspect * 10;
            if (width <= paneWidth * 0.55)
                score += 20;
            if (height >= paneHeight * 0.05 && height <= paneHeight * 0.2)
                score += 30;
            return score;
        }

        static (double X, double Y, double Width, double Height)? BoundsInPane(UIElement pane, UIElement child)
        {
            try
            {
                var transform = child.TransformToAncestor(pane);
                if (transform == null)
                    return null;
                var rect = transform.TransformBounds(new Rect(0, 0, ElementSize(child, vertical: false), ElementSize(child, vertical: true)));
                return (rect.X, rect.Y, rect.Width, rect.Height);
            }
            catch
            {
                return null;
            }
        }

        static IEnumerable<DependencyObject> Walk(DependencyObject root)
        {
            var seen = new HashSet<DependencyObject>();
            var stack = new Stack<DependencyObject>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var node = stack.Pop();
                if (!seen.Add(node))
                    continue;
                yield return node;

                if (node is Visual)
                {
                    int n = VisualTreeHelper.GetChildrenCount(node);
                    for (int i = 0; i < n; i++)
                        stack.Push(VisualTreeHelper.GetChild(node, i));
                }

                if (node is FrameworkElement || node is FrameworkContentElement)
                {
                    foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
                        stack.Push(child);
                }
            }
        }

        static bool IsVisible(UIElement el)
        {
            return el.Visibility == Visibility.Visible || el.Visibility == Visibility.Hidden;
        }

        static double ElementSize(UIElement el, bool vertical)
        {
            el.UpdateLayout();
            double rs = vertical ? el.RenderSize.Height : el.RenderSize.Width;
            if (rs > 0)
                return rs;
            var fe = el as FrameworkElement;
            return fe == null ? 0 : (vertical ? fe.ActualHeight : fe.ActualWidth);
        }
    }
}
