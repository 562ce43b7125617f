using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace MiroDex.Inject
{
    /// <summary>Resolve Titan fader hit target inside HandleElement (pane-local coordinates).</summary>
    internal static class FaderHitResolver
    {
        static readonly string[] PreferredHitHints =
        {
            "HandleElement", "Fader", "Level", "Slider", "Track", "Thumb", "Intensity"
        };

        static readonly string[] RejectedHitHints =
        {
            "PaneItem", "ScrollBar", "ScrollViewer", "Button", "RepeatButton"
        };

        public static bool TryResolve(
            UIElement pane,
            double level01,
            out UIElement hit,
            out Point targetLocal,
            out Point startLocal,
            out string debug)
        {
            hit = null;
            targetLocal = default;
            startLocal = default;
            debug = string.Empty;
            pane.UpdateLayout();

            double paneW = ElementSize(pane, horizontal: true);
            double paneH = ElementSize(pane, horizontal: false);

            var handle = FindHandleElement(pane);
            if (handle == null)
            {
                debug = $"pane={paneW:0}x{paneH:0} handle=missing";
                return false;
            }

            handle.UpdateLayout();
            double handleW = ElementSize(handle, horizontal: true);
            double handleH = ElementSize(handle, horizontal: false);
            debug = $"pane={paneW:0}x{paneH:0} handle={handleW:0}x{handleH:0}";

            if (!IsReliableLocalHeight(handleH))
                return false;

            if (!TryPointsInRoot(handleW, handleH, level01, out targetLocal, out startLocal))
                return false;

            hit = handle;
            return true;
        }

        public static bool IsReliableLocalHeight(double height) => height >= 100d;

        internal static bool TryPointsInRoot(
            double width,
            double height,
            double level01,
            out Point targetLocal,
            out Point startLocal)
        {
            targetLocal = default;
            startLocal = default;
            if (width < 8d || height < 32d)
                return false;

            foreach (var xRatio in PlaybackFaderGeometry.PaneXTry)
            {
                double px = width * xRatio;
                double py = PlaybackFaderGeometry.YForLevel(level01, height);
                if (!PlaybackFaderGeometry.IsInFaderBand(py, height))
                    continue;

                double sy = height * PlaybackFaderGeometry.BottomRatio;
                targetLocal = new Point(px, py);
                startLocal = new Point(px, sy);
                return true;
            }

            return false;
        }

        public static UIElement FindHandleElement(DependencyObject root)
        {
            foreach (var node in Walk(root))
            {
                var el = node as UIElement;
                if (el != null && Compat.Has(el.GetType().Name, "HandleElement"))
                    return el;
            }

            return null;
        }

        public static Point ToRootSpace(UIElement root, UIElement target, Point targetLocal)
        {
            if (ReferenceEquals(root, target))
                return targetLocal;

            var transform = target.TransformToAncestor(root);
            Point rootPoint;
            if (transform != null && transform.TryTransform(targetLocal, out rootPoint))
                return rootPoint;
            return targetLocal;
        }

        public static Point LocalPoint(UIElement root, UIElement target, Point rootPoint)
        {
            if (ReferenceEquals(root, target))
                return rootPoint;

            var inv = target.TransformToAncestor(root)?.Inverse;
            Point localPoint;
            if (inv != null && inv.TryTransform(rootPoint, out localPoint))
                return localPoint;
            return rootPoint;
        }

        public static bool IsPreferred(string typeName)
        {
            return PreferredHitHints.Any(h => Compat.Has(typeName, h));
        }

        public static bool IsRejected(string typeName)
        {
            return RejectedHitHints.Any(h => Compat.Has(typeName, h)) && !IsPreferred(typeName);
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

        internal static double ElementSize(UIElement el, bool horizontal)
        {
            el.UpdateLayout();
            double rs = horizontal ? el.RenderSize.Width : el.RenderSize.Height;
            if (rs > 0)
                return rs;
            var fe = el as FrameworkElement;
            return fe == null ? 0 : (horizontal ? fe.ActualWidth : fe.ActualHeight);
        }
    }
}
