using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Threading;

namespace MiroDex.Inject
{
    /// <summary>Move a playback fader of the host to a level, on the host's dispatcher.</summary>
    internal static class TitanFader
    {
        const int WM_MOUSEMOVE = 0x0200;
        const int WM_LBUTTONDOWN = 0x0201;
        const int WM_LBUTTONUP = 0x0202;
        const int MK_LBUTTON = 0x0001;

        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        public static string Set(int paneIndex, double level01)
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null)
                return "error no dispatcher";

            return dispatcher.Invoke(
                () => SetOnDispatcher(paneIndex, level01),
                DispatcherPriority.Normal,
                CancellationToken.None,
                TimeSpan.FromSeconds(10)) ?? "error dispatcher timeout";
        }

        static string SetOnDispatcher(int paneIndex, double level)
        {
            using (var op = InjectTrace.BeginOperation("set_fader", ("pane", paneIndex), ("level", level)))
            {
                var region = TitanAttach.FindStackRegion() as UIElement;
                var pane = region == null ? null : FindPane(region, paneIndex);
                if (pane == null)
                {
                    op.Fail("pane not found", ("stack_region", region != null));
                    return "error pane not found";
                }

                op.Try("handle");
                if (FaderHitResolver.TryResolve(pane, level, out var hit, out var target, out var start, out var debug))
                {
                    var root = RootOf(hit, out var source);
                    if (root == null)
                    {
                        op.Skip("handle", "no window");
                    }
                    else
                    {
                        var underTarget = root.InputHitTest(FaderHitResolver.ToRootSpace(root, hit, target)) as DependencyObject;
                        if (FaderHitResolver.IsRejected(underTarget?.GetType().Name))
                        {
                            op.Skip("handle", "rejected hit " + InjectTrace.Describe(underTarget));
                        }
                        else
                        {
                            Drag(source, root, hit, start, target);
                            op.Ok("handle", ("hit", InjectTrace.Describe(hit)), ("debug", debug));
                            return "ok path=handle";
                        }
                    }
                }
                else
                {
                    op.Skip("handle", debug);
                }

                op.Try("track");
                var track = FaderTrackLocator.FindTrack(pane);
                if (track is RangeBase range)
                {
                    range.Value = range.Minimum + level * (range.Maximum - range.Minimum);
                    op.Ok("track", ("track", InjectTrace.Describe(track)), ("value", range.Value));
                    return "ok path=track";
                }

                if (track != null)
                {
                    var root = RootOf(track, out var source);
                    double width = FaderHitResolver.ElementSize(track, horizontal: true);
                    double height = FaderHitResolver.ElementSize(track, horizontal: false);
                    if (root != null && FaderHitResolver.TryPointsInRoot(width, height, level, out target, out start))
                    {
                        Drag(source, root, track, start, target);
                        op.Ok("track", ("track", InjectTrace.Describe(track)));
                        return "ok path=track";
                    }
                }

                op.Skip("track", InjectTrace.Describe(track));
                InjectTrace.WriteTree("fader", pane);
                op.Fail("no fader target");
                return "error no fader target";
            }
        }

        static UIElement FindPane(UIElement region, int paneIndex)
        {
            return InjectTrace.Walk(region)
                .OfType<UIElement>()
                .Where(el => Compat.Has(el.GetType().Name, "PaneItem") && el.IsDescendantOf(region))
                .OrderBy(el => FaderHitResolver.ToRootSpace(region, el, new Point()).X)
                .ElementAtOrDefault(paneIndex);
        }

        static UIElement RootOf(UIElement element, out HwndSource source)
        {
            source = PresentationSource.FromVisual(element) as HwndSource;
            return source?.RootVisual as UIElement;
        }

        /// <summary>Left-button drag in client device pixels of the source's window.</summary>
        static void Drag(HwndSource source, UIElement root, UIElement element, Point startLocal, Point targetLocal)
        {
            var toDevice = source.CompositionTarget.TransformToDevice;
            Point start = toDevice.Transform(FaderHitResolver.ToRootSpace(root, element, startLocal));
            Point target = toDevice.Transform(FaderHitResolver.ToRootSpace(root, element, targetLocal));
            IntPtr hwnd = source.Handle;
            SendMessage(hwnd, WM_LBUTTONDOWN, (IntPtr)MK_LBUTTON, PointParam(start));
            SendMessage(hwnd, WM_MOUSEMOVE, (IntPtr)MK_LBUTTON, PointParam(target));
            SendMessage(hwnd, WM_LBUTTONUP, IntPtr.Zero, PointParam(target));
        }

        static IntPtr PointParam(Point p)
        {
            int x = (int)Math.Round(p.X);
            int y = (int)Math.Round(p.Y);
            return (IntPtr)((y << 16) | (x & 0xFFFF));
        }
    }
}
