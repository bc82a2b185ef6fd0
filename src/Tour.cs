/*
 * Runs a step-by-step onboarding overlay on top of the main window's grid. It draws a dark shade
 * with a rounded hole over the element each step points at, a pulsing ring around that hole, and
 * an instruction card placed beside it. Start builds the overlay and hooks keyboard, resize and
 * per-frame rendering events. Show switches pages and, once layout has run, records where the hole
 * starts and ends; OnFrame eases between the two and calls Layout to redraw shade, ring and card.
 * Finish unhooks the same events, fades the overlay out and saves settings, applying the chosen
 * goal and optionally queuing a scan when the tour was completed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace GarreRo
{
    /* A proper onboarding tour: a dimmed spotlight that physically moves and
       resizes around the real UI element being explained, an animated "traveling
       ring", and a typewriter welcome. */
    public class Tour
    {
        /// <summary>
        /// The main window supplies the pieces the tour relies on: target elements through
        /// TourTarget, page navigation through Go, and the key events the tour listens to.
        /// </summary>
        private readonly MainWindow host;
        /// <summary>
        /// The grid the overlay is added to. Every hole rectangle is expressed in its coordinates.
        /// </summary>
        private readonly Grid frame;
        private readonly List<TourStep> steps;
        /// <summary>
        /// The current step. Next, Back, OnResize and BuildCard all read it, so Show must set it
        /// before building the card.
        /// </summary>
        private int index;
        /// <summary>
        /// The profile key applied when the tour completes. The welcome scan's verdict and the goal
        /// picker's clicks both overwrite it.
        /// </summary>
        private string goal = "rig";
        /// <summary>
        /// Bound to the switch in GoalPicker. Finish reads it to decide whether to queue a scan.
        /// </summary>
        private bool scanAfter = true;

        // Overlay
        private Grid layer;
        private Path shade;
        private Rectangle ring;
        private Border card;
        /// <summary>
        /// holeFrom and holeTo are the two ends of the current move, and hole is the rectangle
        /// drawn now. Rect.Empty means there is no target, so the whole frame is shaded and the
        /// card is centred.
        /// </summary>
        private Rect holeFrom, holeTo, hole;
        private DateTime animStart;
        private bool animating;
        /// <summary>
        /// Static, so it guards against a second overlay from any Tour instance. Start sets it and
        /// Finish clears it.
        /// </summary>
        public static bool Running;

        public Tour(MainWindow host, Grid frame)
        {
            this.host = host;
            this.frame = frame;
            steps = BuildSteps();
        }

        /// <summary>
        /// Order matters: the first step gets the typewriter title and a "Start the tour" button,
        /// and the last step's button completes the tour. Targets are lambdas, so each element is
        /// looked up when its step is shown, after the page switch.
        /// </summary>
        List<TourStep> BuildSteps()
        {
            return new List<TourStep>
            {
                new TourStep { Title = "Welcome to GarreRo", Text = "Let's get to know your PC.",
                               Extra = () => WelcomeScan() },
                new TourStep { Title = "Gaming Mode",
                               Text = "The master switch. When FiveM, GTA V, Fortnite or Minecraft starts, GarreRo applies that game's temporary optimizations and puts everything back when you quit. You don't have to do anything.",
                               Target = () => host.TourTarget("master") },
                new TourStep { Title = "Search anything",
                               Text = "Type a tweak, page or game, e.g. \"mouse\", \"DNS\" or \"FiveM\", and jump straight to it.",
                               Target = () => host.TourTarget("search") },
                new TourStep { Title = "Dashboard",
                               Text = "Your games with a per-game auto-optimize switch, optimization score, last gaming session (FPS, 1% lows, ping) and live CPU/GPU/RAM/FPS.",
                               Target = () => host.TourTarget("nav:Dashboard"), Page = "Dashboard" },
                new TourStep { Title = "Optimize",
                               Text = "One scan checks Windows, CPU, GPU, RAM, storage, startup, network and drivers. You see every exact change before anything is applied.",
                               Target = () => host.TourTarget("nav:Optimize"), Page = "Optimize" },
                new TourStep { Title = "Games",
                               Text = "A profile per game, FiveM Safe Mode, recommended graphics and driver settings (NVIDIA, AMD or Intel), and the frame-rate cap control that can uncap FiveM's FPS.",
                               Target = () => host.TourTarget("nav:Games"), Page = "Games" },
                new TourStep { Title = "FPS Lab",
                               Text = "Built-in benchmarking based on Intel PresentMon's technique. Capture before and after any change and compare average FPS, 1% and 0.1% lows. Nothing is injected into the game.",
                               Target = () => host.TourTarget("nav:FPS Lab"), Page = "FPS Lab" },
                new TourStep { Title = "Tweaks",
                               Text = "Every optimization, one line each. SAFE, CAUTION or UNSUPPORTED tells you the risk; click a row to see the exact registry or power change.",
                               Target = () => host.TourTarget("nav:Tweaks"), Page = "Tweaks" },
                new TourStep { Title = "Power & Cleaner",
                               Text = "Build your own power plan, clean up duplicate plans, and free disk space from caches and leftovers. Everything is scanned before anything is removed.",
                               Target = () => host.TourTarget("nav:Power"), Page = "Power" },
                new TourStep { Title = "Backups: your safety net",
                               Text = "Every change is backed up before it's made and checked after. Restore one change, a whole profile, or everything, in one click.",
                               Target = () => host.TourTarget("nav:Backups"), Page = "Backups" },
                new TourStep { Title = "Choose your goal",
                               Text = "Pick what matters most. You can change it any time on the Optimize page.",
                               Extra = () => GoalPicker() }
            };
        }

        public void Start()
        {
            // Ignores a second Start while the overlay is up, so events are never hooked twice.
            if (Running) return;
            Running = true;
            index = 0;

            // A Transparent brush still takes hit tests, so the layer catches clicks everywhere,
            // including inside the hole. The highlighted element cannot be clicked through the
            // overlay.
            layer = new Grid { Background = Brushes.Transparent };
            // Alpha 216 of 255 makes the shade about 85% opaque black.
            shade = new Path { Fill = new SolidColorBrush(Color.FromArgb(216, 0, 0, 0)), IsHitTestVisible = true };
            // Top-left alignment lets Layout position the ring absolutely through its Margin.
            ring = new Rectangle { RadiusX = 12, RadiusY = 12, Stroke = U.Crimson, StrokeThickness = 2,
                                   HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                                   VerticalAlignment = System.Windows.VerticalAlignment.Top,
                                   IsHitTestVisible = false,
                                   Effect = new DropShadowEffect { Color = Theme.C("#FF3D2E"), BlurRadius = 24, ShadowDepth = 0, Opacity = 0.9 } };
            // The ring pulses between 0.55 and full opacity, 900 ms each way, until the overlay is
            // removed.
            ring.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0.55, 1, TimeSpan.FromMilliseconds(900)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever });

            // The card is also top-left aligned, so Layout places it through its Margin.
            card = new Border { CornerRadius = new CornerRadius(14),
                                Background = new LinearGradientBrush(Theme.C("#FF111216"), Theme.C("#FF0F1013"), 90),
                                BorderBrush = Theme.StrokeStrong, BorderThickness = new Thickness(1), Padding = new Thickness(24),
                                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
                                VerticalAlignment = System.Windows.VerticalAlignment.Top,
                                Effect = new DropShadowEffect { BlurRadius = 36, ShadowDepth = 0, Opacity = 0.7, Color = Colors.Black } };

            // Child order sets stacking: the shade is at the bottom, the ring above it and the
            // card on top.
            layer.Children.Add(shade);
            layer.Children.Add(ring);
            layer.Children.Add(card);
            frame.Children.Add(layer);

            // Finish unhooks these three handlers; any handler added here must be removed there
            // too.
            frame.SizeChanged += OnResize;
            host.PreviewKeyDown += OnKey;
            CompositionTarget.Rendering += OnFrame;

            // Clearing all three makes the first targeted step snap into place instead of moving
            // from a stale rectangle.
            hole = holeFrom = holeTo = Rect.Empty;
            Show(0);
        }

        void Finish(bool completed)
        {
            // A second click on the fading card's button finds the tour already over.
            if (!Running) return;
            // Handlers are removed before the fade, so keys, resizes and frames no longer drive
            // the disappearing layer.
            CompositionTarget.Rendering -= OnFrame;
            frame.SizeChanged -= OnResize;
            host.PreviewKeyDown -= OnKey;

            // The layer is captured in a local so the fade's Completed handler removes this
            // overlay, even if Start has already replaced the field.
            var l = layer;
            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(220));
            fade.Completed += (s, e) => frame.Children.Remove(l);
            l.BeginAnimation(UIElement.OpacityProperty, fade);
            // Running is cleared at once rather than after the fade, so a new tour can start
            // during the 220 ms fade.
            Running = false;

            // TourDone is set on both skip and completion. Each branch below ends in SaveSettings,
            // so it is stored either way.
            Core.Settings.TourDone = true;
            if (completed)
            {
                Core.Settings.ActiveProfile = goal;
                Core.SaveSettings();
                Core.RaiseChanged();
                host.Go("Dashboard");
                if (scanAfter)
                {
                    // Queued at Background priority, so the Dashboard navigation is handled first.
                    // When the scan finishes, the Optimize page is shown.
                    host.Dispatcher.BeginInvoke((Action)(async () =>
                    {
                        await Flows.Scan();
                        host.Go("Optimize");
                    }), DispatcherPriority.Background);
                }
            }
            else Core.SaveSettings();
        }

        void OnKey(object sender, KeyEventArgs e)
        {
            // Marking the key handled in the preview stage keeps it from reaching the focused
            // control as well.
            if (e.Key == Key.Escape) { Finish(false); e.Handled = true; }
            else if (e.Key == Key.Right || e.Key == Key.Return) { Next(); e.Handled = true; }
            else if (e.Key == Key.Left) { Back(); e.Handled = true; }
        }

        void Next()
        {
            // On the last step, moving forward completes the tour instead of showing another step.
            if (index < steps.Count - 1) Show(index + 1);
            else Finish(true);
        }
        /// <summary>
        /// Back does nothing on the first step.
        /// </summary>
        void Back() { if (index > 0) Show(index - 1); }

        /// <summary>
        /// After a resize the frame coordinates change, so the hole jumps straight to the target's
        /// new bounds and the card is re-placed without animating.
        /// </summary>
        void OnResize(object s, SizeChangedEventArgs e)
        {
            holeTo = TargetRect(steps[index]);
            hole = holeTo;
            Layout();
        }

        /// <summary>
        /// Returns Rect.Empty when the step has no target, the element is null or hidden, or the
        /// transform throws. TransformToAncestor throws when frame is not an ancestor of the
        /// element. Inflate pads the bounds: for example, 100x40 at (50,20) becomes 116x52 at
        /// (42,14).
        /// </summary>
        Rect TargetRect(TourStep st)
        {
            if (st.Target == null) return Rect.Empty;
            var fe = st.Target();
            if (fe == null || !fe.IsVisible) return Rect.Empty;
            try
            {
                var r = fe.TransformToAncestor(frame).TransformBounds(new Rect(0, 0, fe.ActualWidth, fe.ActualHeight));
                r.Inflate(8, 6);
                return r;
            }
            catch { return Rect.Empty; }
        }

        void Show(int i)
        {
            index = i;
            var st = steps[i];
            // The page is switched first. The hole is measured at Loaded priority, after the new
            // page's layout has run, so its bounds are current.
            if (st.Page != null) host.Go(st.Page);
            host.Dispatcher.BeginInvoke((Action)(() =>
            {
                // The move starts from whatever is drawn now, so changing steps mid-move continues
                // smoothly.
                holeFrom = hole;
                holeTo = TargetRect(st);
                animStart = DateTime.Now;
                animating = true;
                BuildCard(st);
            }), DispatcherPriority.Loaded);
        }

        void OnFrame(object sender, EventArgs e)
        {
            if (!animating) return;
            // t runs from 0 to 1 over 320 ms, and k eases it out cubically. For example, at t =
            // 0.5, k = 1 - 0.5³ = 0.875, so most of the move happens early.
            double t = Math.Min(1, (DateTime.Now - animStart).TotalMilliseconds / 320);
            double k = 1 - Math.Pow(1 - t, 3);
            // If there is no target, the shade fills the frame. If there was no previous hole, the
            // hole snaps to the target. Otherwise it interpolates between the two.
            if (holeTo.IsEmpty) hole = Rect.Empty;
            else if (holeFrom.IsEmpty) hole = holeTo;
            else hole = new Rect(Lerp(holeFrom.X, holeTo.X, k), Lerp(holeFrom.Y, holeTo.Y, k),
                                 Lerp(holeFrom.Width, holeTo.Width, k), Lerp(holeFrom.Height, holeTo.Height, k));
            Layout();
            // Stops only after the frame at t = 1 has been drawn, so the hole ends exactly on
            // holeTo.
            if (t >= 1) animating = false;
        }
        static double Lerp(double a, double b, double k) { return a + (b - a) * k; }

        void Layout()
        {
            double W = frame.ActualWidth, H = frame.ActualHeight;
            // The hole is cut out of the full-frame rectangle with radius 12, the same radius as
            // the ring, so the ring traces the cutout's edge.
            Geometry outer = new RectangleGeometry(new Rect(0, 0, W, H), 10, 10);
            shade.Data = hole.IsEmpty ? outer : new CombinedGeometry(GeometryCombineMode.Exclude, outer,
                new RectangleGeometry(hole, 12, 12));
            ring.Visibility = hole.IsEmpty ? Visibility.Collapsed : Visibility.Visible;
            if (!hole.IsEmpty)
            {
                ring.Width = hole.Width; ring.Height = hole.Height;
                ring.Margin = new Thickness(hole.X, hole.Y, 0, 0);
            }
            // Measuring with unlimited space gives the card's natural size. The width is already
            // fixed by BuildCard, so mainly the height depends on the content.
            card.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            double cw = card.DesiredSize.Width, ch = card.DesiredSize.Height, x, y;
            // The card is centred when there is no hole. Otherwise it goes 24 px right of the
            // hole, vertically centred on it and kept 16 px from the edges. If that does not fit,
            // it goes 18 px below the hole, or above it. For example, with W = 1200, hole.Right =
            // 900 and cw = 380, 900 + 24 + 380 = 1304 does not fit, so x = max(16, min(804, 520))
            // = 520.
            if (hole.IsEmpty) { x = (W - cw) / 2; y = (H - ch) / 2; }
            else if (hole.Right + 24 + cw < W)
            {
                x = hole.Right + 24; y = Math.Max(16, Math.Min(H - ch - 16, hole.Top + hole.Height / 2 - ch / 2));
            }
            else
            {
                x = Math.Max(16, Math.Min(W - cw - 16, hole.Right - cw));
                y = hole.Bottom + 18 + ch < H ? hole.Bottom + 18 : Math.Max(16, hole.Top - ch - 18);
            }
            card.Margin = new Thickness(x, y, 0, 0);
        }

        /// <summary>
        /// Rebuilds the whole card each time a step is shown. Extra therefore runs again, which
        /// restarts the welcome scan or recreates the goal picker when a step is revisited.
        /// </summary>
        void BuildCard(TourStep st)
        {
            // Steps without a target get the wide card with the larger title.
            bool big = st.Target == null;
            // progress
            var seg = new Grid { Height = 3, Margin = new Thickness(0, 4, 0, 0) };
            // The progress bar has one equal column per step, coloured through the current step.
            for (int i = 0; i < steps.Count; i++)
            {
                seg.ColumnDefinitions.Add(new ColumnDefinition());
                var bar = new Border { CornerRadius = new CornerRadius(2), Margin = new Thickness(1, 0, 1, 0),
                                       Background = i <= index ? U.Crimson : Theme.B("#24262C") };
                Grid.SetColumn(bar, i);
                seg.Children.Add(bar);
            }

            // The last step's button reads "Let's go", the first step's "Start the tour", and
            // every other step's "Next".
            var next = U.Btn(index == steps.Count - 1 ? "Let's go" : index == 0 ? "Start the tour" : "Next",
                             Next, "PrimaryButton", index == steps.Count - 1 ? "\uE945" : "\uE76C");
            var back = U.Ghost("Back", Back); back.Visibility = index > 0 ? Visibility.Visible : Visibility.Collapsed;
            var skip = U.Link("Skip tour", () => Finish(false));
            ((TextBlock)((StackPanel)skip.Content).Children[0]).Foreground = Theme.Sub;

            // typewriter
            var title = new TextBlock { FontFamily = Theme.Display, FontSize = big ? 26 : 20, Foreground = Theme.Text };
            // Only the first step types its title out; the other titles appear at once.
            if (index == 0) Typewriter(title, st.Title); else title.Text = st.Title;

            // 600 px for centred, targetless steps and 380 px beside a highlighted element.
            card.Width = big ? 600 : 380;
            card.Child = U.V(10,
                U.Hs(8, U.Badge("STEP " + (index + 1) + " OF " + steps.Count, Theme.Danger), U.Sub("← → to move · Esc to skip", 11)),
                title,
                U.Sub(st.Text, 13),
                st.Extra != null ? st.Extra() : null,
                seg,
                U.Cols(10, new[] { "Auto", "*", "Auto", "Auto" }, skip, new Border(), back, next));

            // Each new card fades in over 260 ms while sliding up 12 px over 320 ms.
            card.Opacity = 0;
            card.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)));
            var tr = new TranslateTransform(0, 12);
            card.RenderTransform = tr;
            tr.BeginAnimation(TranslateTransform.YProperty,
                new DoubleAnimation(12, 0, TimeSpan.FromMilliseconds(320)) { EasingFunction = new System.Windows.Media.Animation.CubicEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut } });
            // Layout runs after the content is replaced, so placement uses the new card size.
            Layout();
        }

        /// <summary>
        /// Reveals one character every 45 ms with a block cursor until the text is complete, then
        /// stops its own timer. An 18-character title takes about 810 ms.
        /// </summary>
        static void Typewriter(TextBlock tb, string text)
        {
            int n = 0;
            var t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(45) };
            t.Tick += (s, e) =>
            {
                n++;
                tb.Text = text.Substring(0, Math.Min(n, text.Length)) + (n < text.Length ? "▌" : "");
                if (n >= text.Length) t.Stop();
            };
            t.Start();
        }

        // Welcome step: live hardware detection
        UIElement WelcomeScan()
        {
            // When hardware info is null, only the games row is shown.
            var hw = Core.Hw;
            var items = new List<string[]>();
            if (hw != null)
            {
                // Trademark marks and a generation prefix are stripped to shorten the CPU name.
                items.Add(new[] { "\uE950", "CPU", hw.CpuName.Replace("11th Gen ", "").Replace("(R)", "").Replace("(TM)", "") });
                items.Add(new[] { "\uE7F4", "GPU", hw.GpuName + " · " + Fmt.Num(hw.VramGB, 0) + " GB · driver " + hw.GpuDriver });
                items.Add(new[] { "\uE964", "Memory", Fmt.Num(hw.RamGB, 0) + " GB · " + hw.RamSticks + " module(s) · " + hw.RamConfigured + " MT/s" });
                items.Add(new[] { "\uE770", "Windows", hw.OsName + " · build " + hw.OsBuild });
                items.Add(new[] { "\uE968", "Network", (hw.NetType == "" ? "Network" : hw.NetType) + " · " + hw.NetDesc });
            }
            var foundG = Games.All.Where(g => g.IsInstalled()).Select(g => g.Name).ToList();
            items.Add(new[] { "\uE7FC", "Games", foundG.Count > 0 ? string.Join(", ", foundG) : "None of the supported games found yet" });

            var list = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            var verdict = U.T("", 13, Theme.Orange, true);
            var shown = 0;
            // One row appears per 380 ms tick. With hardware info there are six rows, so the
            // verdict appears on the seventh tick, about 2.66 s in.
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(380) };
            timer.Tick += (s, e) =>
            {
                if (shown < items.Count)
                {
                    var it = items[shown++];
                    var row = U.Cols(12, new[] { "Auto", "90", "*", "Auto" },
                        U.Icon(it[0], 15, Theme.Orange), U.T(it[1], 12.5, Theme.Sub, true), U.T(it[2], 12.5, Theme.Text, false), U.Icon("\uE73E", 12, Theme.Safe));
                    row.Margin = new Thickness(0, 0, 0, 8);
                    row.Opacity = 0;
                    list.Children.Add(row);
                    row.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250)));
                }
                else
                {
                    timer.Stop();
                    // The verdict also sets goal, so finishing this step preselects the matching
                    // option in the goal picker.
                    bool isRig = hw != null && hw.IsTargetRig;
                    goal = isRig ? "rig" : "gaming";
                    verdict.Text = isRig
                        ? "✓ Your i5-11400F + GTX 1650 has a dedicated profile: GarreRo Rig. It's tuned for stable frame times on a 4 GB GPU."
                        : "✓ Recommended for your PC: the Gaming profile. Safe tweaks plus latency fixes.";
                }
            };
            timer.Start();
            return U.V(6, list, verdict);
        }

        UIElement GoalPicker()
        {
            // The first option's key and description depend on whether this machine is the target
            // rig.
            bool isRig = Core.Hw != null && Core.Hw.IsTargetRig;
            string[][] options = new[]
            {
                new[] { isRig ? "rig" : "maximum", "\uE945", "Max FPS & lowest latency", isRig ? "GarreRo Rig: everything tuned for your i5-11400F + GTX 1650." : "Maximum Performance: all CPU, input and network latency tweaks." },
                new[] { "gaming", "\uE7FC", "Balanced gaming", "The Gaming profile: safe tweaks and latency fixes with low idle power." },
                new[] { "fivem", "\uE83D", "FiveM Safe", "Only standard Windows and power settings. Most conservative for anti-cheat." }
            };
            var box = new StackPanel { Margin = new Thickness(0, 4, 0, 0) };
            var cards = new List<Border>();
            // Highlights the card whose key equals goal. It is rerun after every click, so exactly
            // one card at most looks selected.
            Action repaint = () =>
            {
                for (int i = 0; i < cards.Count; i++)
                {
                    bool sel = options[i][0] == goal;
                    cards[i].BorderBrush = sel ? U.Crimson : Theme.Stroke;
                    cards[i].Background = sel ? Theme.Keycap : Theme.Card;
                }
            };
            foreach (string[] opt in options)
            {
                var card = new Border { CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1.5),
                                        Padding = new Thickness(14, 12, 14, 12), Margin = new Thickness(0, 0, 0, 8), Cursor = System.Windows.Input.Cursors.Hand };
                card.Child = U.Cols(14, new[] { "Auto", "*" },
                    U.Icon(opt[1], 20, Theme.Orange),
                    U.V(2, U.T(opt[2], 14, Theme.Text, true), U.Sub(opt[3], 12)));
                // Each handler captures its own option, so a click stores that option's key.
                card.MouseLeftButtonUp += (s, e) => { goal = opt[0]; repaint(); };
                cards.Add(card);
                box.Children.Add(card);
            }
            // If goal matches no option, the first option is selected. For example, the default
            // "rig" on a machine that is not the rig becomes "maximum".
            if (!options.Any(x => x[0] == goal)) goal = options[0][0];
            repaint();
            // The switch starts from scanAfter and writes each change back to it for Finish to
            // read.
            U.Add(box, U.Switch("Run my first scan when the tour ends", scanAfter, v => scanAfter = v), 6);
            return box;
        }
    }
}
