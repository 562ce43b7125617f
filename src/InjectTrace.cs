using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Media;

namespace MiroDex.Inject
{
    internal static class InjectTrace
    {
        private static readonly object Gate = new object();

        public static string PathForCurrentProcess =>
            Path.Combine(Path.GetTempPath(), string.Format("MiroDex.InjectTrace.{0}.log", Compat.ProcessId));

        public static void Reset(string reason)
        {
            lock (Gate)
            {
                string head = string.Format(
                    "=== MiroDex inject trace pid={0} {1} reason={2} ===",
                    Compat.ProcessId,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff"),
                    reason);
                File.WriteAllText(PathForCurrentProcess, head + Environment.NewLine);
            }
        }

        public static void Write(string category, string evt, params (string Key, object Value)[] fields)
        {
            WriteLine(category, evt, fields);
        }

        public static OperationScope BeginOperation(string name, params (string Key, object Value)[] fields)
        {
            return new OperationScope(name, fields);
        }

        public static string Describe(DependencyObject node)
        {
            if (node == null)
                return "null";

            string t = node.GetType().Name;
            var el = node as UIElement;
            if (el == null)
                return t;

            el.UpdateLayout();
            double w = Size(el, true);
            double h = Size(el, false);
            string vis = el.Visibility.ToString();
            var fe = el as FrameworkElement;
            string name = fe == null ? string.Empty : fe.Name;
            string data = fe?.DataContext?.GetType().Name ?? string.Empty;

            var parts = new List<string>
            {
                t,
                string.Format("size={0:0}x{1:0}", w, h),
                "vis=" + vis
            };
            if (!string.IsNullOrWhiteSpace(name))
                parts.Add("name=" + name);
            if (!string.IsNullOrWhiteSpace(data))
                parts.Add("data=" + data);
            return string.Join(" ", parts);
        }

        public static void WriteTree(string category, DependencyObject root, int maxNodes = 28)
        {
            string[] dump = Walk(root)
                .Where(n => TreeDumpHints.Any(h => Compat.Has(n.GetType().Name, h)))
                .Take(maxNodes)
                .Select(n => n.GetType().Name + "@" + BoundsInRoot(root, n))
                .ToArray();
            Write(category, "tree", ("nodes", dump.Length), ("dump", string.Join(", ", dump)));
        }

        static string BoundsInRoot(DependencyObject root, DependencyObject node)
        {
            var rootEl = root as UIElement;
            var el = node as UIElement;
            if (rootEl == null || el == null)
                return "?";
            try
            {
                el.UpdateLayout();
                var transform = el.TransformToAncestor(rootEl);
                if (transform == null)
                    return "?";
                double w = Size(el, true);
                double h = Size(el, false);
                var rect = transform.TransformBounds(new Rect(0, 0, w, h));
                return string.Format(
                    "{0:0},{1:0} {2:0}x{3:0}",
                    rect.X,
                    rect.Y,
                    rect.Width,
                    rect.Height);
            }
            catch
            {
                return "?";
            }
        }

        static double Size(UIElement el, bool horizontal)
        {
            double rs = horizontal ? el.RenderSize.Width : el.RenderSize.Height;
            if (rs > 0)
                return rs;
            var fe = el as FrameworkElement;
            return fe == null ? 0 : (horizontal ? fe.ActualWidth : fe.ActualHeight);
        }

        internal static IEnumerable<DependencyObject> Walk(DependencyObject root)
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

        static void WriteLine(string category, string evt, (string Key, object Value)[] fields)
        {
            try
            {
                var sb = new StringBuilder();
                sb.Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
                sb.Append(" | ");
                sb.Append(category.ToUpperInvariant());
                sb.Append(" | ");
                sb.Append(evt);
                foreach (var field in fields)
                {
                    sb.Append(" | ");
                    sb.Append(field.Key);
                    sb.Append('=');
                    sb.Append(FormatValue(field.Value));
                }

                lock (Gate)
                {
                    File.AppendAllText(PathForCurrentProcess, sb + Environment.NewLine);
                }
            }
            catch
            {
            }
        }

        static readonly string[] TreeDumpHints =
        {
            "Handle", "Fader", "Pane", "Slider", "Range", "Playback", "Stack", "ItemsControl"
        };

        static string FormatValue(object value)
        {
            switch (value)
            {
                case null:
                    return "null";
                case double d:
                    return d.ToString("0.###", CultureInfo.InvariantCulture);
                case float f:
                    return f.ToString("0.###", CultureInfo.InvariantCulture);
                case bool b:
                    return b ? "true" : "false";
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            }
        }

        internal sealed class OperationScope : IDisposable
        {
            private readonly string _name;
            private readonly StopwatchScope _watch = new StopwatchScope();
            private bool _closed;

            public OperationScope(string name, (string Key, object Value)[] fields)
            {
                _name = name;
                Write("fader", "begin", fields.Prepend(("op", name)).ToArray());
            }

            public void Try(string path, params (string Key, object Value)[] fields)
            {
                Write("fader", "try", fields.Prepend(("path", path)).ToArray());
            }

            public void Skip(string path, string reason)
            {
                Write("fader", "skip", ("path", path), ("reason", reason));
            }

            public void Ok(string path, params (string Key, object Value)[] fields)
            {
                if (_closed)
                    return;
                _closed = true;
                Write("fader", "ok", fields
                    .Prepend(("elapsed_ms", _watch.ElapsedMs))
                    .Prepend(("path", path))
                    .Prepend(("op", _name))
                    .ToArray());
            }

            public void Fail(string reason, params (string Key, object Value)[] fields)
            {
                if (_closed)
                    return;
                _closed = true;
                Write("fader", "fail", fields
                    .Prepend(("elapsed_ms", _watch.ElapsedMs))
                    .Prepend(("reason", reason))
                    .Prepend(("op", _name))
                    .ToArray());
            }

            public void Dispose()
            {
                if (!_closed)
                    Fail("operation ended without result");
            }
        }

        private sealed class StopwatchScope
        {
            private readonly int _start = Environment.TickCount;

            public long ElapsedMs
            {
                get
                {
                    int now = Environment.TickCount;
                    int elapsed = now - _start;
                    return elapsed < 0 ? 0 : elapsed;
                }
            }
        }
    }
}
