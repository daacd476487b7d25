/*
 * Runs a small always-on-top overlay window that shows as a 52×52 pill and grows into a 248×130
 * panel, keeping fixed the corner that faces the edges of its quadrant of the working area, so the
 * panel grows toward the screen's middle. Hover, mouse-leave, click and auto-collapse timers all
 * go through SetExpanded, and SetExpanded hands off to ApplyOverlayState, which sets visibility,
 * the anchor shift and the size animation. A suppression flag stops a press or drag on the pill
 * from turning into a hover expand. A window-procedure hook, a 50 ms watchdog and several event
 * handlers keep reasserting HWND_TOPMOST through SetWindowPos. Moves are debounced before the
 * position is saved and a monitor change is reported, and a header flyout lists hotkeys parsed
 * from the configuration summary.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Solraro.App.Services.Configuration;
using Solraro.App.Services.Display;
using Solraro.App.Services.Logging;

namespace Solraro.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Collapsed and expanded sizes are used both as the resize targets and in the corner-shift
        /// arithmetic, so changing one pair changes how far the window moves on expand and
        /// collapse.
        /// </summary>
        private const double CollapsedWidth = 52;
        private const double CollapsedHeight = 52;
        private const double ExpandedWidth = 248;
        private const double ExpandedHeight = 130;
        /// <summary>
        /// Only the initial interval of the collapse timer; OverlayPanel_MouseLeave replaces it
        /// with AutoCollapseSecondsHoverOnly before starting it.
        /// </summary>
        private const int CollapseDelayMs = 450;
        private const int HoverExpandDelaySeconds = 1;
        private const int AutoCollapseSecondsHoverOnly = 5;
        /// <summary>
        /// Counted from the last click or drag inside the expanded panel, not from the last hover,
        /// and checked by a timer that ticks once a second.
        /// </summary>
        private const int AutoCollapseSecondsAfterInteraction = 15;
        private const int ResizeAnimationMs = 150;
        private const int ExpandSuppressSafetySeconds = 3;

        private readonly AppConfigurationService? _appConfigurationService;
        private readonly IScreenBoundsProvider? _screenBoundsProvider;
        /// <summary>
        /// Monitor id compared after each debounced move; stays null until a non-empty id is
        /// synced.
        /// </summary>
        private string? _lastKnownMonitorId;
        /// <summary>
        /// Recreated on every LocationChanged, so it only fires once moves have paused for 300 ms.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer? _positionSaveTimer;
        private System.Windows.Threading.DispatcherTimer? _topmostWatchdog;
        private HwndSource? _hwndSource;
        private bool _isOverlayExpanded;
        /// <summary>Anchor and position of the last expand, while the panel stays expanded.</summary>
        private (AnchorCorner Anchor, double Left, double Top)? _expandAnchor;
        private System.Windows.Threading.DispatcherTimer? _collapseDelayTimer;
        private System.Windows.Threading.DispatcherTimer? _hoverExpandTimer;
        private System.Windows.Threading.DispatcherTimer? _autoCollapseTimer;
        private DateTime _lastInteractionUtc;
        /// <summary>
        /// DateTime.MinValue means "no click or drag since the last expand"; both the auto-collapse
        /// timer and mouse-leave branch on this sentinel.
        /// </summary>
        private DateTime _lastClickOrDragUtc = DateTime.MinValue;
        /// <summary>
        /// Set by a press on the collapsed pill so the press or the drag that follows does not
        /// trigger a hover expand; cleared on mouse-up, on mouse-leave while collapsed, or by the
        /// 3-second safety timer.
        /// </summary>
        private bool _expandSuppressed;
        private System.Windows.Threading.DispatcherTimer? _expandSuppressResetTimer;

        /// <summary>
        /// The Win32 HWND_TOPMOST value; passing it as hWndInsertAfter places the window in the
        /// topmost band.
        /// </summary>
        private static readonly IntPtr HWND_TOPMOST = new IntPtr(-1);
        /// <summary>
        /// Together these flags make SetWindowPos change only the Z order, without moving, resizing
        /// or activating the window.
        /// </summary>
        private const uint SWP_NOMOVE = 0x0002;
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOACTIVATE = 0x0010;

        [DllImport("user32.dll")]
        private static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, uint uFlags);

        /// <summary>
        /// Corner of the window that stays fixed on screen while it resizes.
        /// </summary>
        private enum AnchorCorner
        {
            TopLeft,
            TopRight,
            BottomLeft,
            BottomRight
        }

        /// <summary>
        /// Raised at the end of OnSourceInitialized, once the native handle exists and the message
        /// hook is installed.
        /// </summary>
        public event EventHandler? SourceInitializedReady;

        /// <summary>Fine drag/resize (mouse-up sulla barra del master), non per LocationChanged.</summary>
        public event EventHandler? MasterWindowDragEnded;

        /// <summary>Sollevato dopo uno spostamento, solo se il display del master risulta diverso dall'ultimo noto.</summary>
        public event EventHandler? MasterWindowMonitorChanged;

        /// <summary>
        /// Both services are optional; without the configuration service the window never saves its
        /// position or raises MasterWindowMonitorChanged, and the flyout shows placeholder text.
        /// </summary>
        public MainWindow(ViewModels.MainViewModel viewModel, AppConfigurationService? appConfigurationService = null, IScreenBoundsProvider? screenBoundsProvider = null)
        {
            InitializeComponent();
            DataContext = viewModel;
            _appConfigurationService = appConfigurationService;
            _screenBoundsProvider = screenBoundsProvider;
            // Starts in the collapsed size so the first ApplyOverlayState, run on Loaded, anchors
            // from the pill size.
            Width = CollapsedWidth;
            Height = CollapsedHeight;
            _isOverlayExpanded = false;

            LocationChanged += MainWindow_LocationChanged;
            SizeChanged += MainWindow_SizeChanged;
            StateChanged += MainWindow_StateChanged;
            Loaded += MainWindow_Loaded;
            LayoutUpdated += MainWindow_LayoutUpdated;

            // The timers are only created here; none of them runs until a mouse event or
            // SetExpanded starts it.
            _collapseDelayTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(CollapseDelayMs)
            };
            _collapseDelayTimer.Tick += CollapseDelayTimer_Tick;

            _hoverExpandTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(HoverExpandDelaySeconds)
            };
            _hoverExpandTimer.Tick += HoverExpandTimer_Tick;

            // Ticks every second while expanded; the tick compares elapsed time against
            // AutoCollapseSecondsAfterInteraction rather than relying on the interval.
            _autoCollapseTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(1)
            };
            _autoCollapseTimer.Tick += AutoCollapseTimer_Tick;

            _expandSuppressResetTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(ExpandSuppressSafetySeconds)
            };
            _expandSuppressResetTimer.Tick += ExpandSuppressResetTimer_Tick;
        }

        /// <summary>
        /// Stop then Start restarts the safety countdown, so repeated presses keep suppression
        /// alive for 3 seconds after the latest one.
        /// </summary>
        private void SuppressExpand()
        {
            _expandSuppressed = true;
            _expandSuppressResetTimer?.Stop();
            _expandSuppressResetTimer?.Start();
        }

        private void ClearExpandSuppressed()
        {
            _expandSuppressed = false;
            _expandSuppressResetTimer?.Stop();
        }

        /// <summary>
        /// Safety release: if no mouse-up or mouse-leave ever clears the flag, it still drops after
        /// ExpandSuppressSafetySeconds.
        /// </summary>
        private void ExpandSuppressResetTimer_Tick(object? sender, EventArgs e)
        {
            _expandSuppressResetTimer?.Stop();
            _expandSuppressed = false;
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            PositionDiagLogger.Write($"MainWindow_Loaded ENTER Left={Left:F2} Top={Top:F2} Width={Width:F2} Height={Height:F2}");
            // Applies the collapsed layout without animation, so the pill appears at its final
            // size right away.
            ApplyOverlayState(animate: false);
            PositionDiagLogger.Write($"MainWindow_Loaded EXIT  Left={Left:F2} Top={Top:F2} Width={Width:F2} Height={Height:F2}");
            AlignLogoToCloseButton();
            // Records the starting monitor so the first debounced move compares against it and
            // does not report a change just because no id was known yet.
            SyncLastKnownMonitorIdFromProvider();
        }

        public void SyncLastKnownMonitorId(string? monitorId)
        {
            // Null or empty ids are ignored, so a failed lookup does not erase the last known
            // monitor.
            if (!string.IsNullOrEmpty(monitorId))
            {
                _lastKnownMonitorId = monitorId;
            }
        }

        private void SyncLastKnownMonitorIdFromProvider()
        {
            SyncLastKnownMonitorId(_screenBoundsProvider?.GetMonitorId());
        }

        /// <summary>Chiamato dal salvataggio posizione differito dopo LocationChanged.</summary>
        private void TryRaiseMonitorChangedIfNeeded()
        {
            string? current = _screenBoundsProvider?.GetMonitorId();
            // Without a current id no comparison is possible, so nothing is raised and the stored
            // id stays unchanged.
            if (string.IsNullOrEmpty(current))
            {
                return;
            }

            if (string.Equals(current, _lastKnownMonitorId, StringComparison.Ordinal))
            {
                return;
            }

            // The stored id is updated before the event fires, so a handler that moves the window
            // again compares against the new monitor.
            _lastKnownMonitorId = current;
            MonitorDiagLogger.Write($"MainWindow monitor changed -> MasterWindowMonitorChanged id={current}");
            MasterWindowMonitorChanged?.Invoke(this, EventArgs.Empty);
        }

        private void MainWindow_LayoutUpdated(object? sender, EventArgs e)
        {
            // Layout passes while collapsed are skipped because the logo is hidden then.
            if (_isOverlayExpanded)
            {
                AlignLogoToCloseButton();
            }
        }

        private void CollapseDelayTimer_Tick(object? sender, EventArgs e)
        {
            _collapseDelayTimer?.Stop();
            SetExpanded(false);
        }

        private void HoverExpandTimer_Tick(object? sender, EventArgs e)
        {
            _hoverExpandTimer?.Stop();
            // Rechecked at tick time because the panel may have expanded, or a press may have set
            // suppression, during the one-second wait.
            if (_isOverlayExpanded || _expandSuppressed) return;
            // The expand only happens if the pointer is still over the border after the delay; a
            // pass-through hover does nothing.
            if (OverlayBorder != null && OverlayBorder.IsMouseOver)
            {
                SetExpanded(true);
            }
        }

        private void AutoCollapseTimer_Tick(object? sender, EventArgs e)
        {
            // The timer stops itself once the panel has collapsed by another path.
            if (!_isOverlayExpanded)
            {
                _autoCollapseTimer?.Stop();
                return;
            }

            // Without a click or drag since the expand, this timer never collapses; the hover-only
            // path through mouse-leave handles that case.
            if (_lastClickOrDragUtc == DateTime.MinValue)
                return;
            // Example: a click at t=0 leaves the panel open through the ticks at 1 to 14 s; the
            // tick at 15 s sees 15 ≥ 15, stops the timer and collapses.
            if ((DateTime.UtcNow - _lastClickOrDragUtc).TotalSeconds >= AutoCollapseSecondsAfterInteraction)
            {
                _autoCollapseTimer?.Stop();
                SetExpanded(false);
            }
        }

        private void SetExpanded(bool expanded)
        {
            // Calls that do not change the state return early, so the anchor shift and animation
            // never run twice in a row in the same direction.
            if (_isOverlayExpanded == expanded) return;
            _isOverlayExpanded = expanded;
            // Pending collapse and hover-expand timers are cancelled so neither fires against the
            // new state.
            _collapseDelayTimer?.Stop();
            _hoverExpandTimer?.Stop();
            if (expanded)
            {
                _autoCollapseTimer?.Start();
                _lastInteractionUtc = DateTime.UtcNow;
                // Resetting to the sentinel makes the auto-collapse wait for a fresh click, and
                // makes mouse-leave choose the hover-only collapse.
                _lastClickOrDragUtc = DateTime.MinValue;
            }
            else
            {
                _autoCollapseTimer?.Stop();
                // The hotkeys flyout only belongs to the expanded panel, so collapsing closes it.
                HotkeysInfoPopup.IsOpen = false;
            }
            ApplyOverlayState(animate: true);
        }

        /// <summary>
        /// Picks the quadrant of the containing screen's working area that holds the window's
        /// center, using the passed width and height; any failure to map the point or find a screen
        /// falls back to BottomRight.
        /// </summary>
        private AnchorCorner GetAnchorCorner(double left, double top, double width, double height)
        {
            // PointToScreen yields device pixels, which matches the pixel coordinates of
            // System.Windows.Forms.Screen and its WorkingArea.
            var centerInWindow = new System.Windows.Point(width / 2, height / 2);
            System.Windows.Point screenPoint;
            try
            {
                screenPoint = PointToScreen(centerInWindow);
            }
            catch { return AnchorCorner.BottomRight; }

            System.Windows.Forms.Screen screen;
            try
            {
                screen = System.Windows.Forms.Screen.FromPoint(new System.Drawing.Point((int)screenPoint.X, (int)screenPoint.Y));
            }
            catch { return AnchorCorner.BottomRight; }
            if (screen == null) return AnchorCorner.BottomRight;

            var workingArea = screen.WorkingArea;
            double midX = workingArea.Left + workingArea.Width / 2.0;
            double midY = workingArea.Top + workingArea.Height / 2.0;
            double px = screenPoint.X;
            double py = screenPoint.Y;

            // Points exactly on a midline count as right or bottom, because the checks use < for
            // left and top and >= for right and bottom.
            if (px < midX && py < midY) return AnchorCorner.TopLeft;
            if (px >= midX && py < midY) return AnchorCorner.TopRight;
            if (px < midX && py >= midY) return AnchorCorner.BottomLeft;
            return AnchorCorner.BottomRight;
        }

        /// <summary>
        /// Must run while Width and Height still hold the collapsed size, since the shift is
        /// computed from the collapsed constants. Example for BottomRight at Left=1000, Top=800:
        /// Left becomes 1000+52−248=804 and Top 800+52−130=722, so the bottom-right corner stays at
        /// (1052, 852).
        /// </summary>
        private void ApplyPositionForExpand(AnchorCorner anchor)
        {
            double oldLeft = Left, oldTop = Top;
            switch (anchor)
            {
                case AnchorCorner.TopRight:
                    // Keeps the right edge fixed by moving left by the width gained.
                    Left = Left + CollapsedWidth - ExpandedWidth;
                    break;
                case AnchorCorner.BottomLeft:
                    Top = Top + CollapsedHeight - ExpandedHeight;
                    break;
                case AnchorCorner.BottomRight:
                    Left = Left + CollapsedWidth - ExpandedWidth;
                    Top = Top + CollapsedHeight - ExpandedHeight;
                    break;
                case AnchorCorner.TopLeft:
                    break;
            }
            if (Math.Abs(Left - oldLeft) > 0.01 || Math.Abs(Top - oldTop) > 0.01)
                PositionDiagLogger.Write($"ApplyPositionForExpand anchor={anchor} Before=({oldLeft:F2},{oldTop:F2}) After=({Left:F2},{Top:F2})");
        }

        /// <summary>
        /// Uses the current Width and Height rather than the expanded constants. Example for
        /// BottomRight from Left=804, Top=722 at 248×130: Left becomes 804+248−52=1000 and Top
        /// 722+130−52=800, back to the pill's original spot.
        /// </summary>
        private void ApplyPositionForCollapse(AnchorCorner anchor)
        {
            double oldLeft = Left, oldTop = Top;
            switch (anchor)
            {
                case AnchorCorner.TopRight:
                    Left = Left + Width - CollapsedWidth;
                    break;
                case AnchorCorner.BottomLeft:
                    Top = Top + Height - CollapsedHeight;
                    break;
                case AnchorCorner.BottomRight:
                    Left = Left + Width - CollapsedWidth;
                    Top = Top + Height - CollapsedHeight;
                    break;
                case AnchorCorner.TopLeft:
                    break;
            }
            if (Math.Abs(Left - oldLeft) > 0.01 || Math.Abs(Top - oldTop) > 0.01)
                PositionDiagLogger.Write($"ApplyPositionForCollapse anchor={anchor} Before=({oldLeft:F2},{oldTop:F2}) After=({Left:F2},{Top:F2})");
        }

        private void ApplyOverlayState(bool animate)
        {
            // Elements are looked up by name and any that are missing are skipped, so this runs
            // safely before or without those parts of the markup.
            var pillPanel = FindName("PillPanel") as FrameworkElement;
            var fullPanel = FindName("FullPanel") as FrameworkElement;
            var logoImage = FindName("LogoImage") as FrameworkElement;
            if (pillPanel != null) pillPanel.Visibility = _isOverlayExpanded ? Visibility.Collapsed : Visibility.Visible;
            if (fullPanel != null) fullPanel.Visibility = _isOverlayExpanded ? Visibility.Visible : Visibility.Collapsed;
            if (logoImage != null) logoImage.Visibility = _isOverlayExpanded ? Visibility.Visible : Visibility.Collapsed;

            var overlayBorder = FindName("OverlayBorder") as System.Windows.Controls.Border;
            if (overlayBorder != null)
            {
                // The expanded panel gets uniform 16 padding and rounder 24 corners; the pill gets
                // tighter 6/4 padding and 20 corners.
                overlayBorder.Padding = _isOverlayExpanded
                    ? new Thickness(16)
                    : new Thickness(6, 4, 6, 4);
                overlayBorder.CornerRadius = _isOverlayExpanded
                    ? new CornerRadius(24)
                    : new CornerRadius(20);
            }

            double targetWidth = _isOverlayExpanded ? ExpandedWidth : CollapsedWidth;
            double targetHeight = _isOverlayExpanded ? ExpandedHeight : CollapsedHeight;
            // Anchor is computed from the size before resize; the position shift must happen
            // before Width/Height change or the fixed corner would be wrong. A collapse of a panel
            // not moved since its expand reuses that anchor, since the shifted panel may sit in
            // another quadrant than the pill did.
            double oldLeft = Left, oldTop = Top;
            // Reuse happens only when collapsing and the window is within 1 unit of the position
            // recorded at expand; after a drag, the anchor is recomputed from the current size and
            // position.
            var anchor = !_isOverlayExpanded && _expandAnchor is { } expand && Math.Abs(expand.Left - Left) < 1 && Math.Abs(expand.Top - Top) < 1
                ? expand.Anchor
                : GetAnchorCorner(Left, Top, Width, Height);
            PositionDiagLogger.Write($"ApplyOverlayState expanded={_isOverlayExpanded} animate={animate} anchor={anchor} Before=({oldLeft:F2},{oldTop:F2}) Size=({Width:F2}x{Height:F2})");
            if (_isOverlayExpanded)
                ApplyPositionForExpand(anchor);
            else
                ApplyPositionForCollapse(anchor);
            // The anchor is kept only while expanded, and cleared on collapse, so a stale value
            // never feeds the next collapse.
            _expandAnchor = _isOverlayExpanded ? (anchor, Left, Top) : null;
            if (Math.Abs(Left - oldLeft) > 0.01 || Math.Abs(Top - oldTop) > 0.01)
                PositionDiagLogger.Write($"ApplyOverlayState EXIT After=({Left:F2},{Top:F2}) Size=({Width:F2}x{Height:F2})");

            if (animate)
            {
                // Both animations start from the current size, so a toggle in mid-animation
                // continues from wherever the window is.
                var widthAnim = new System.Windows.Media.Animation.DoubleAnimation(Width, targetWidth, TimeSpan.FromMilliseconds(ResizeAnimationMs))
                {
                    EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                };
                var heightAnim = new System.Windows.Media.Animation.DoubleAnimation(Height, targetHeight, TimeSpan.FromMilliseconds(ResizeAnimationMs))
                {
                    EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                };
                // An active WPF animation keeps overriding the property, so on completion both
                // animations are removed and the final size is written as a local value; the
                // handler on each animation does the same work, so whichever finishes first
                // settles the size.
                widthAnim.Completed += (o, e) =>
                {
                    BeginAnimation(WidthProperty, null);
                    BeginAnimation(HeightProperty, null);
                    Width = targetWidth;
                    Height = targetHeight;
                };
                heightAnim.Completed += (o, e) =>
                {
                    BeginAnimation(WidthProperty, null);
                    BeginAnimation(HeightProperty, null);
                    Width = targetWidth;
                    Height = targetHeight;
                };
                BeginAnimation(WidthProperty, widthAnim);
                BeginAnimation(HeightProperty, heightAnim);
            }
            else
            {
                Width = targetWidth;
                Height = targetHeight;
            }

            if (_isOverlayExpanded)
                Dispatcher.BeginInvoke(new Action(AlignLogoToCloseButton), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        private void OverlayPanel_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Re-entering the panel cancels a pending hover-only collapse.
            _collapseDelayTimer?.Stop();
            if (_isOverlayExpanded)
            {
                _lastInteractionUtc = DateTime.UtcNow;
                return;
            }
            if (_expandSuppressed) return;
            // Stop then Start restarts the one-second delay, so only continuous hover expands the
            // pill.
            _hoverExpandTimer?.Stop();
            _hoverExpandTimer?.Start();
        }

        private void OverlayPanel_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_isOverlayExpanded)
            {
                _hoverExpandTimer?.Stop();
                // Leaving the collapsed pill ends any press-based suppression, so the next hover
                // can expand it again.
                ClearExpandSuppressed();
                return;
            }

            _collapseDelayTimer?.Stop();
            // The delayed collapse runs only when the expanded panel was just hovered; after a
            // click or drag, collapse is left to the auto-collapse timer's 15-second rule.
            if (_lastClickOrDragUtc == DateTime.MinValue)
            {
                if (_collapseDelayTimer != null)
                    _collapseDelayTimer.Interval = TimeSpan.FromSeconds(AutoCollapseSecondsHoverOnly);
                _collapseDelayTimer?.Start();
            }
        }

        private void OverlayPanel_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_isOverlayExpanded)
                _lastInteractionUtc = DateTime.UtcNow;
        }

        private void OverlayPanel_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A press on the collapsed pill blocks the hover expand that the pointer would
            // otherwise trigger, and cancels one already counting.
            if (!_isOverlayExpanded)
            {
                SuppressExpand();
                _hoverExpandTimer?.Stop();
                return;
            }
            _lastInteractionUtc = DateTime.UtcNow;
            // Recording the click switches the panel from hover-only collapse to the 15-second
            // auto-collapse rule.
            _lastClickOrDragUtc = DateTime.UtcNow;
        }

        private void AlignLogoToCloseButton()
        {
            var closeButton = FindName("CloseButton") as System.Windows.Controls.Button;
            var logoImage = FindName("LogoImage") as System.Windows.Controls.Image;
            if (closeButton == null || logoImage == null) return;
            // Deferred to Loaded priority so ActualWidth and ActualHeight reflect the current
            // layout; zero sizes mean layout is not ready and the pass is skipped.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (closeButton.ActualWidth == 0 || logoImage.ActualWidth == 0 || !IsLoaded) return;

                var rootGrid = this.Content as System.Windows.Controls.Grid;
                if (rootGrid == null) return;

                var overlayBorder = rootGrid.Children.OfType<System.Windows.Controls.Border>().FirstOrDefault();
                if (overlayBorder == null) return;

                var closeButtonPos = closeButton.TranslatePoint(new System.Windows.Point(0, 0), this);
                // Centers the logo horizontally under the close button. Example: button at x=200,
                // width 24, logo width 20 gives logoX = 200+12−10 = 202.
                double logoX = closeButtonPos.X + closeButton.ActualWidth / 2 - logoImage.ActualWidth / 2;

                var overlayBorderPos = overlayBorder.TranslatePoint(new System.Windows.Point(0, 0), this);
                double overlayBottom = overlayBorderPos.Y + overlayBorder.ActualHeight;
                double closeButtonBottom = closeButtonPos.Y + closeButton.ActualHeight;

                // Places the logo's center midway between the close button's bottom and the
                // border's bottom. Example: bottoms at 40 and 130 give a midpoint of 85, and a
                // 20-high logo gets logoY = 75.
                double logoY = (closeButtonBottom + overlayBottom) / 2 - logoImage.ActualHeight / 2;

                logoImage.Margin = new Thickness(logoX, logoY, 0, 0);
                // Left/Top alignment makes the margin act as an absolute offset within the root
                // grid.
                logoImage.HorizontalAlignment = HorizontalAlignment.Left;
                logoImage.VerticalAlignment = VerticalAlignment.Top;
                logoImage.RenderTransform = null;
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }



        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            var helper = new WindowInteropHelper(this);
            // The hook can only be installed here, once the native window handle exists.
            _hwndSource = HwndSource.FromHwnd(helper.Handle);
            if (_hwndSource != null)
            {
                _hwndSource.AddHook(WndProc);
            }

            // A 50 ms poll reasserts topmost while the window is visible, catching Z-order changes
            // that raise no message handled below.
            _topmostWatchdog = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            _topmostWatchdog.Tick += TopmostWatchdog_Tick;
            _topmostWatchdog.Start();

            EnsureTopMostNative();
            // Sets the WPF property as well, so its value agrees with the native topmost state.
            Topmost = true;

            SourceInitializedReady?.Invoke(this, EventArgs.Empty);
        }

        private void TopmostWatchdog_Tick(object? sender, EventArgs e)
        {
            if (IsVisible)
            {
                EnsureTopMostNative();
                if (!Topmost)
                {
                    Topmost = true;
                }
            }
        }

        /// <summary>
        /// Only reasserts topmost and never sets handled, so every message still reaches default
        /// processing and IntPtr.Zero is returned for all of them.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            const int WM_WINDOWPOSCHANGING = 0x0046;
            const int WM_ACTIVATE = 0x0006;
            const int WM_SETFOCUS = 0x0007;
            const int WM_KILLFOCUS = 0x0008;

            if (msg == WM_WINDOWPOSCHANGING)
            {
                if (IsVisible)
                {
                    EnsureTopMostNative();
                    if (!Topmost)
                    {
                        FileLogger.Instance.WriteLine("MainWindow", "[FULLSCREEN_BUG] WM_WINDOWPOSCHANGING: Z-order cambiato, ripristino TopMost");
                        // The property change is queued at Send priority rather than made inside
                        // the hook.
                        Dispatcher.BeginInvoke(new Func<bool>(() => Topmost = true), System.Windows.Threading.DispatcherPriority.Send);
                    }
                }
            }
            else if (msg == WM_ACTIVATE)
            {
                if (IsVisible)
                {
                    EnsureTopMostNative();
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (!Topmost) Topmost = true;
                    }), System.Windows.Threading.DispatcherPriority.Send);
                }
            }
            else if (msg == WM_SETFOCUS || msg == WM_KILLFOCUS)
            {
                if (IsVisible)
                {
                    EnsureTopMostNative();
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        if (!Topmost) Topmost = true;
                    }), System.Windows.Threading.DispatcherPriority.Send);
                }
            }

            return IntPtr.Zero;
        }

        private void EnsureTopMostNative()
        {
            var helper = new WindowInteropHelper(this);
            // Before the handle exists, the call is skipped.
            if (helper.Handle != IntPtr.Zero)
            {
                SetWindowPos(helper.Handle, HWND_TOPMOST, 0, 0, 0, 0,
                    SWP_NOACTIVATE | SWP_NOMOVE | SWP_NOSIZE);
            }
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            EnsureTopMostNative();
            // Setting false then true makes WPF apply the topmost state again, since assigning the
            // value it already holds changes nothing.
            Topmost = false;
            Topmost = true;
        }

        protected override void OnDeactivated(EventArgs e)
        {
            base.OnDeactivated(e);
            if (IsVisible)
            {
                EnsureTopMostNative();
                Topmost = true;
            }
        }

        public void ShowOverlay()
        {
            if (!IsVisible)
            {
                // Show only runs when hidden; activation and the topmost reassertion run in every
                // case.
                Show();
            }
            Activate();
            EnsureTopMostNative();
            Topmost = false;
            Topmost = true;
            // A second, queued reassertion runs after the current dispatcher work, in case showing
            // or activating has changed the Z order again.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                EnsureTopMostNative();
                if (!Topmost) Topmost = true;
            }), System.Windows.Threading.DispatcherPriority.Send);
        }

        public void HideOverlay()
        {
            // The flyout is closed explicitly before the window hides.
            HotkeysInfoPopup.IsOpen = false;
            Hide();
        }

        private void PopulateHotkeysInfoPopup()
        {
            string verticalLine = "Non disponibile";
            string horizontalLine = "Non disponibile";
            string subtitlesLine = "Non disponibile";

            if (_appConfigurationService != null)
            {
                var lines = _appConfigurationService.GetHotkeysSummary()
                    .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                if (lines.Length > 0)
                {
                    verticalLine = lines[0];
                }

                if (lines.Length > 1)
                {
                    horizontalLine = lines[1];
                }

                if (lines.Length > 2)
                {
                    subtitlesLine = lines[2];
                }
            }

            SplitHotkeyLine(verticalLine, out var vName, out var vKey);
            SplitHotkeyLine(horizontalLine, out var hName, out var hKey);
            SplitHotkeyLine(subtitlesLine, out var sName, out var sKey);

            HotkeyVerticalText.Text = vName;
            HotkeyVerticalKeyText.Text = vKey;
            HotkeyHorizontalText.Text = hName;
            HotkeyHorizontalKeyText.Text = hKey;
            HotkeySubtitlesText.Text = sName;
            HotkeySubtitlesKeyText.Text = sKey;
        }

        private static void SplitHotkeyLine(string line, out string name, out string key)
        {
            // Splits at the first space–em dash–space separator. Example: "Name — Ctrl+1" gives
            // name "Name" and key "Ctrl+1"; a line without it becomes the whole name with an empty
            // key.
            var sep = line.IndexOf(" — ", StringComparison.Ordinal);
            if (sep >= 0)
            {
                name = line[..sep];
                key = line[(sep + " — ".Length)..];
                return;
            }
            name = line;
            key = string.Empty;
        }

        /// <summary>Apri/chiudi il flyout HK dell’intestazione.</summary>
        public void ToggleHotkeysInfoPopup()
        {
            // Calls from another thread are marshalled synchronously onto the UI thread before the
            // popup is touched.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(ToggleHotkeysInfoPopup);
                return;
            }

            if (HotkeysInfoPopup.IsOpen)
            {
                HotkeysInfoPopup.IsOpen = false;
                return;
            }

            // Contents are rebuilt on each open, so a changed hotkey configuration shows up the
            // next time the flyout opens.
            PopulateHotkeysInfoPopup();
            HotkeysInfoPopup.IsOpen = true;
        }

        /// <summary>
        /// Chiude il flyout su clic fuori dal pulsante HK (PreviewMouseDown in tunnel da RootGrid);
        /// il flyout ha anche un proprio pulsante Close.
        /// </summary>
        private void RootGrid_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (!HotkeysInfoPopup.IsOpen)
                return;
            if (e.OriginalSource is not DependencyObject src)
                return;
            // Presses inside the hotkeys button are left to the button itself, so this handler
            // does not close the flyout first.
            if (HotkeysInfoButton != null && IsVisualDescendantOf(src, HotkeysInfoButton))
                return;

            HotkeysInfoPopup.IsOpen = false;
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e) => HideOverlay();

        private void HotkeysFlyoutClose_Click(object sender, RoutedEventArgs e)
        {
            HotkeysInfoPopup.IsOpen = false;
            // Marked handled so the click does not bubble on to parent handlers.
            e.Handled = true;
        }

        private static bool IsVisualDescendantOf(DependencyObject node, DependencyObject ancestor)
        {
            // Starts from the node itself, so a press directly on the ancestor also counts as
            // inside.
            for (DependencyObject? cur = node; cur != null; cur = System.Windows.Media.VisualTreeHelper.GetParent(cur))
            {
                if (ReferenceEquals(cur, ancestor))
                    return true;
            }

            return false;
        }

        private void Panel_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // A left press always starts a drag of the window; on the expanded panel it also
            // counts as an interaction for auto-collapse, and on the pill it suppresses hover
            // expand.
            if (e.ButtonState == System.Windows.Input.MouseButtonState.Pressed)
            {
                if (_isOverlayExpanded)
                    _lastClickOrDragUtc = DateTime.UtcNow;
                else
                {
                    SuppressExpand();
                    _hoverExpandTimer?.Stop();
                }
                // DragMove returns only when the button is released, so the window's position is
                // final when this handler ends.
                DragMove();
            }
        }

        /// <summary>Mouse-up sulla barra del master: fine drag manuale.</summary>
        private void Panel_PreviewMouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Ending the drag lifts expand suppression, so hovering the pill afterwards can expand
            // it again.
            ClearExpandSuppressed();
            MasterWindowDragEnded?.Invoke(this, EventArgs.Empty);
        }

        private void MainWindow_LocationChanged(object? sender, EventArgs e)
        {
            if (IsVisible)
            {
                EnsureTopMostNative();
                if (!Topmost)
                {
                    Topmost = true;
                }
            }

            // Without the configuration service nothing is saved and no monitor check is
            // scheduled.
            if (_appConfigurationService == null) return;
            _positionSaveTimer?.Stop();
            // Debounce: each move stops the previous timer and starts a new 300 ms one. Example:
            // moves at 0, 100 and 200 ms save and check the monitor once, at 500 ms.
            _positionSaveTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(300)
            };
            _positionSaveTimer.Tick += (s, args) =>
            {
                _positionSaveTimer.Stop();
                SavePosition();
                // The monitor check runs after the save, so it sees the position just stored.
                TryRaiseMonitorChangedIfNeeded();
            };
            _positionSaveTimer.Start();
        }

        private void MainWindow_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            if (IsVisible)
            {
                EnsureTopMostNative();
                if (!Topmost)
                {
                    Topmost = true;
                }
            }
        }

        private void MainWindow_StateChanged(object? sender, EventArgs e)
        {
            if (IsVisible)
            {
                EnsureTopMostNative();
                if (!Topmost)
                {
                    Topmost = true;
                }
            }
        }

        private void SavePosition()
        {
            // Only Top and Left are stored; the size is not persisted.
            if (_appConfigurationService == null) return;
            try
            {
                PositionDiagLogger.Write($"SavePosition SAVING Left={Left:F2} Top={Top:F2} Width={Width:F2} Height={Height:F2}");
                _appConfigurationService.MainWindowTop = Top;
                _appConfigurationService.MainWindowLeft = Left;
            }
            catch (Exception ex)
            {
                FileLogger.Instance.WriteLine("MainWindow", $"Errore nel salvataggio posizione: {ex}");
            }
        }
    }
}
