/*
 * Shows a full-screen, transparent, topmost overlay on which the user drags a rectangle with the
 * left mouse button to capture that part of the screen. Right after construction, a snapshot of
 * the whole virtual desktop is grabbed on a worker thread and cached. On mouse-up the selection is
 * converted to screen pixels and cut from that cache, or grabbed live from the screen when the
 * cache is missing, does not cover the area or fails. Each result goes to ScreenshotCaptured,
 * while Escape raises ScreenshotCancelled when nothing was captured and then closes the window.
 * Closing, Dispose and the finalizer all lead into one cleanup guarded by _disposed.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Bitmap = System.Drawing.Bitmap;
using Rectangle = System.Drawing.Rectangle;
using Screen = System.Windows.Forms.Screen;

namespace 图灵点击器
{
    public partial class OverlayWindow : Window
    {
        /// <summary>
        /// Drag origin in DrawingCanvas coordinates (WPF units), set on mouse-down and read by the
        /// move and up handlers.
        /// </summary>
        private Point _startPoint;
        /// <summary>
        /// True between mouse-down and mouse-up; the move and up handlers ignore the mouse
        /// otherwise.
        /// </summary>
        private bool _isSelecting;
        /// <summary>
        /// Snapshot of the whole virtual desktop, owned by this window; it is replaced or disposed
        /// only on the UI thread.
        /// </summary>
        private Bitmap? _screenCapture;

        // GDI截图支持
        [DllImport("user32.dll")]
        private static extern IntPtr GetDesktopWindow();

        [DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

        [DllImport("gdi32.dll")]
        private static extern bool BitBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, int dwRop);

        private const int SRCCOPY = 0x00CC0020;

        // 截图完成事件
        public event Action<Bitmap, Rectangle>? ScreenshotCaptured;
        /// <summary>
        /// Raised only from CancelAndClose, and only when no capture has succeeded during this
        /// window's life.
        /// </summary>
        public event Action? ScreenshotCancelled;

        private string _lastBoundsInfo = string.Empty;
        /// <summary>
        /// Set once any capture succeeds; from then on Escape closes the window without raising
        /// ScreenshotCancelled.
        /// </summary>
        private bool _hasCaptured = false;
        /// <summary>
        /// Makes cleanup run once, and tells a snapshot that arrives after closing to dispose
        /// itself instead of being stored.
        /// </summary>
        private bool _disposed = false;
        /// <summary>
        /// Prevents attaching the Loaded and KeyDown handlers twice or detaching handlers that were
        /// never attached.
        /// </summary>
        private bool _eventsSubscribed = false;
        /// <summary>
        /// True only while _screenCapture holds a completed snapshot; the crop path requires both.
        /// </summary>
        private bool _captureInitialized = false;

        public OverlayWindow()
        {
            InitializeComponent();
            WindowState = WindowState.Maximized;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            AllowsTransparency = true;
            Background = Brushes.Transparent;
            Topmost = true;
            ShowInTaskbar = false;
            
            // Handlers are attached before the snapshot is queued. The snapshot is queued at
            // Background priority so that higher-priority dispatcher work runs first, and the grab
            // itself then runs on a worker thread.
            SubscribeEvents();
            
            // 延迟加载截图，避免UI线程阻塞
            Dispatcher.BeginInvoke(new Action(() => CaptureInitialScreenAsync()), System.Windows.Threading.DispatcherPriority.Background);
        }

        private void SubscribeEvents()
        {
            if (_eventsSubscribed) return;
            
            Loaded += OverlayWindow_Loaded;
            KeyDown += Window_KeyDown;
            
            _eventsSubscribed = true;
        }

        private void UnsubscribeEvents()
        {
            if (!_eventsSubscribed) return;
            
            Loaded -= OverlayWindow_Loaded;
            KeyDown -= Window_KeyDown;
            
            _eventsSubscribed = false;
        }

        /// <summary>
        /// Gives the window keyboard focus so that Escape reaches Window_KeyDown; OnContentRendered
        /// does the same again later.
        /// </summary>
        private void OverlayWindow_Loaded(object sender, RoutedEventArgs e) => Focus();

        private async void CaptureInitialScreenAsync()
        {
            // Skips a second run once a snapshot has been stored. The worker lambda catches every
            // exception itself, so the awaited task never faults into this async void method.
            if (_captureInitialized) return;
            
            await Task.Run(() =>
            {
                try
                {
                    Rectangle allBounds = GetAllScreensBounds();
                    // An empty union would make the Bitmap constructor throw, so the snapshot is
                    // skipped and mouse-up later falls back to a live grab.
                    if (allBounds.Width <= 0 || allBounds.Height <= 0)
                    {
                        System.Diagnostics.Debug.WriteLine("屏幕边界无效");
                        return;
                    }
                    
                    // CopyFromScreen copies from the virtual-desktop origin to (0,0), so bitmap
                    // pixel (x,y) holds screen point (allBounds.X + x, allBounds.Y + y).
                    var capture = new Bitmap(allBounds.Width, allBounds.Height);
                    using (var g = System.Drawing.Graphics.FromImage(capture))
                    {
                        g.CopyFromScreen(allBounds.X, allBounds.Y, 0, 0, allBounds.Size);
                    }
                    
                    // The field is assigned back on the UI thread so it never races with mouse-up
                    // or cleanup, which read and dispose it there.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        // 窗口已关闭（如先按了Esc）：资源已清理，直接释放这张截图
                        if (_disposed)
                        {
                            capture.Dispose();
                            return;
                        }
                        // Any earlier snapshot is disposed before being replaced, so the old
                        // bitmap is not left undisposed.
                        if (_screenCapture != null)
                        {
                            _screenCapture.Dispose();
                            _screenCapture = null;
                        }
                        _screenCapture = capture;
                        _captureInitialized = true;
                    }), System.Windows.Threading.DispatcherPriority.Background);
                }
                catch (Exception ex)
                {
                    System.Diagnostics.Debug.WriteLine($"捕获初始屏幕失败: {ex.Message}");
                }
            });
        }

        private static Rectangle GetAllScreensBounds()
        {
            // Rectangle.Union returns the smallest box covering both inputs. Because the union
            // starts from an empty rectangle at (0,0), the result always includes the origin. For
            // example, screens (0,0,1920,1080) and (-1280,0,1280,1024) give (-1280,0,3200,1080).
            Rectangle result = default(Rectangle);
            try
            {
                Screen[] allScreens = Screen.AllScreens;
                foreach (Screen screen in allScreens)
                {
                    result = Rectangle.Union(result, screen.Bounds);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"获取屏幕边界失败: {ex.Message}");
                // If enumerating screens throws, only the primary screen is used, or a fixed
                // 1920×1080 rectangle at the origin when no primary screen is reported.
                result = Screen.PrimaryScreen != null ? Screen.PrimaryScreen.Bounds : new Rectangle(0, 0, 1920, 1080);
            }
            return result;
        }

        private void Canvas_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Positions are kept in WPF units relative to DrawingCanvas; conversion to screen
            // pixels waits until mouse-up.
            _startPoint = e.GetPosition(DrawingCanvas);
            _isSelecting = true;

            // 隐藏提示
            if (HintPopup != null)
                HintPopup.Visibility = Visibility.Collapsed;

            // 显示矩形
            if (SelectionRect != null)
            {
                SelectionRect.Visibility = Visibility.Visible;
                // The rectangle starts with zero size at the press point, so no box from a
                // previous drag shows up.
                SelectionRect.Width = 0;
                SelectionRect.Height = 0;
                Canvas.SetLeft(SelectionRect, _startPoint.X);
                Canvas.SetTop(SelectionRect, _startPoint.Y);
            }

            // Capturing the mouse keeps move and up events coming to the canvas even after the
            // pointer leaves it, so a release outside the canvas still ends the selection.
            DrawingCanvas.CaptureMouse();
        }

        private void Canvas_MouseMove(object sender, MouseEventArgs e)
        {
            if (_isSelecting && SelectionRect != null)
            {
                Point currentPoint = e.GetPosition(DrawingCanvas);
                
                // 计算矩形的位置和大小
                double left = Math.Min(_startPoint.X, currentPoint.X);
                // Min and Abs normalise a drag in any direction. Pressing at (300,200) and moving
                // to (100,250) gives left 100, top 200, width 200 and height 50.
                double top = Math.Min(_startPoint.Y, currentPoint.Y);
                double width = Math.Abs(currentPoint.X - _startPoint.X);
                double height = Math.Abs(currentPoint.Y - _startPoint.Y);
                
                // 确保最小尺寸
                width = Math.Max(1, width);
                // While dragging, width and height never drop below 1 unit; mouse-up recomputes
                // the final size without this floor.
                height = Math.Max(1, height);
                
                // 设置矩形属性
                SelectionRect.Width = width;
                SelectionRect.Height = height;
                Canvas.SetLeft(SelectionRect, left);
                Canvas.SetTop(SelectionRect, top);
                
                // 更新信息显示
                _lastBoundsInfo = $"{width:F0} × {height:F0}";
            }
        }

        private void Canvas_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (_isSelecting)
            {
                // Bounds are recomputed from the release point rather than taken from the last
                // move event.
                Point endPoint = e.GetPosition(DrawingCanvas);
                double left = Math.Min(_startPoint.X, endPoint.X);
                double top = Math.Min(_startPoint.Y, endPoint.Y);
                double width = Math.Abs(endPoint.X - _startPoint.X);
                double height = Math.Abs(endPoint.Y - _startPoint.Y);
                
                // 隐藏矩形
                if (SelectionRect != null)
                    SelectionRect.Visibility = Visibility.Collapsed;
                
                // The mouse is released and the flag cleared before any capture work, so the drag
                // is over whatever the capture then does.
                DrawingCanvas.ReleaseMouseCapture();
                _isSelecting = false;
                
                // 验证选择区域
                if (width >= 5 && height >= 5)
                {
                    // 起点和终点都换算为屏幕像素（缩放比例大于100%时与WPF单位不同）
                    Point screenStart = PointToScreen(new Point(left, top));
                    // The 5-unit minimum was checked in WPF units. PointToScreen maps both corners
                    // to physical screen pixels, so at 150% scaling a 100×60-unit selection
                    // becomes about 150×90 pixels; the int casts truncate fractions.
                    Point screenEnd = PointToScreen(new Point(left + width, top + height));
                    Rectangle cropRect = new Rectangle(
                        (int)screenStart.X,
                        (int)screenStart.Y,
                        (int)(screenEnd.X - screenStart.X),
                        (int)(screenEnd.Y - screenStart.Y));
                    
                    // 处理截图
                    bool captureSucceeded = false;
                    // The cached snapshot is used only once it has been stored; while it is still
                    // being grabbed, the area is read live from the screen.
                    if (_screenCapture != null && _captureInitialized)
                    {
                        // 从复用的截图中裁剪
                        try
                        {
                            Rectangle virtualScreen = GetAllScreensBounds();
                            // Moves the crop from screen coordinates to snapshot pixels by
                            // subtracting the virtual-desktop origin. With origin (-1280,0), a
                            // crop at (-1000,200) becomes (280,200).
                            Rectangle sourceRect = new Rectangle(
                                cropRect.X - virtualScreen.X,
                                cropRect.Y - virtualScreen.Y,
                                cropRect.Width,
                                cropRect.Height);
                            
                            // Bitmap.Clone throws for a rectangle outside the image, so the bounds
                            // are checked first; an area the snapshot does not cover is grabbed
                            // live instead.
                            if (sourceRect.X >= 0 && sourceRect.Y >= 0 &&
                                sourceRect.X + sourceRect.Width <= _screenCapture.Width &&
                                sourceRect.Y + sourceRect.Height <= _screenCapture.Height)
                            {
                                using (Bitmap cropped = _screenCapture.Clone(sourceRect, _screenCapture.PixelFormat))
                                {
                                    // A fresh copy is handed over so the handler gets a bitmap
                                    // independent of the snapshot and of the clone, which the
                                    // using block disposes; the window never disposes the bitmap
                                    // it hands over.
                                    Bitmap finalCapture = new Bitmap(cropped);
                                    // 交给截图回调
                                    ScreenshotCaptured?.Invoke(finalCapture, new Rectangle(0, 0, cropRect.Width, cropRect.Height));
                                }
                                captureSucceeded = true;
                            }
                            else
                            {
                                // The area lies outside the snapshot, so it is read directly from
                                // the screen.
                                captureSucceeded = CaptureFromScreenAndReturnSuccess(cropRect);
                            }
                        }
                        catch (Exception ex)
                        {
                            System.Diagnostics.Debug.WriteLine($"裁剪截图失败: {ex.Message}");
                            // Any exception in the crop path, including one thrown by a
                            // ScreenshotCaptured handler, leads to a live grab that raises the
                            // event again.
                            captureSucceeded = CaptureFromScreenAndReturnSuccess(cropRect);
                        }
                    }
                    else
                    {
                        captureSucceeded = CaptureFromScreenAndReturnSuccess(cropRect);
                    }

                    // 根据截图是否成功显示提示
                    if (captureSucceeded)
                    {
                        // Recording success here is what makes a later Escape skip
                        // ScreenshotCancelled.
                        _hasCaptured = true;
                        // The hint reports the selection in WPF units, not the pixel size of the
                        // delivered bitmap.
                        ShowCompleteHint(success: true, (int)width, (int)height);
                    }
                    else
                    {
                        ShowCompleteHint(success: false, (int)width, (int)height);
                    }
                }
                else
                {
                    // 选择区域太小
                    ShowWarningHint((int)width, (int)height);
                }
            }
        }

        private void ShowCompleteHint(bool success, int width, int height)
        {
            // Without the popup element, no hint is shown and no timer is started.
            if (HintPopup == null) return;

            if (success)
            {
                HintTitle.Text = "✅ 截图已保存";
                HintTitle.Foreground = new SolidColorBrush(Color.FromRgb(0, 255, 102));
                HintContent.Text = $"区域大小: {width} × {height} 像素";
            }
            else
            {
                HintTitle.Text = "❌ 截图失败";
                HintTitle.Foreground = new SolidColorBrush(Color.FromRgb(255, 102, 102));
                HintContent.Text = $"请重试或检查权限";
            }
            
            HintPopup.Visibility = Visibility.Visible;
            // Topmost is set again so the hint stays above other windows.
            Topmost = true;
            
            // Each call makes its own timer, so a hint shown again before an older timer fires can
            // be hidden early by that older timer.
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(3)
            };
            timer.Tick += (s, args) =>
            {
                // Stopping the timer inside Tick makes it fire only once.
                timer.Stop();
                if (HintPopup != null)
                {
                    HintPopup.Visibility = Visibility.Collapsed;
                }
            };
            timer.Start();
        }

        private void ShowWarningHint(int width, int height)
        {
            if (HintPopup == null) return;

            HintTitle.Text = "⚠️ 选择区域太小";
            HintTitle.Foreground = new SolidColorBrush(Color.FromRgb(255, 170, 0));
            // Shown for drags under 5 units in either direction, and hidden after 2 seconds
            // instead of 3.
            HintContent.Text = $"当前大小: {width} × {height} 像素\n请至少选择 5×5 像素的区域";
            
            HintPopup.Visibility = Visibility.Visible;
            Topmost = true;
            
            var timer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(2)
            };
            timer.Tick += (s, args) =>
            {
                timer.Stop();
                if (HintPopup != null)
                {
                    HintPopup.Visibility = Visibility.Collapsed;
                }
            };
            timer.Start();
        }

        private bool CaptureFromScreenAndReturnSuccess(Rectangle bounds)
        {
            // Grabs bounds straight from the screen into a new bitmap and hands it to
            // ScreenshotCaptured. Any exception, including an invalid size rejected by the Bitmap
            // constructor, returns false.
            Bitmap? capture = null;
            try
            {
                capture = new Bitmap(bounds.Width, bounds.Height);
                using (var g = System.Drawing.Graphics.FromImage(capture))
                {
                    g.CopyFromScreen(bounds.X, bounds.Y, 0, 0, bounds.Size);
                }
                
                // 交给截图回调
                ScreenshotCaptured?.Invoke(capture, new Rectangle(0, 0, bounds.Width, bounds.Height));

                return true;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"截图失败: {ex.Message}");
                // If a handler throws after receiving the bitmap, that bitmap is disposed here as
                // well.
                capture?.Dispose();
                return false;
            }
        }

        private void Window_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Marking the key as handled stops Escape from being routed any further.
                e.Handled = true;
                CancelAndClose();
            }
        }

        private void CancelAndClose()
        {
            try
            {
                // A window that delivered at least one screenshot closes without a cancel
                // notification.
                if (!_hasCaptured)
                {
                    // 调用取消回调
                    ScreenshotCancelled?.Invoke();
                }
            }
            finally
            {
                // Close runs even if a cancel handler throws; OnClosed then releases the
                // resources.
                Close();
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            // Resources are released before the base class finishes closing.
            CleanupResources();
            base.OnClosed(e);
        }

        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            // Refocuses after the first render so that keyboard input, including Escape, reaches
            // the window.
            Focus();
        }

        private void CleanupResources()
        {
            // Cleanup runs at most once. _disposed is set in finally, so even a cleanup that
            // throws part-way is not retried.
            if (_disposed) return;
            
            try
            {
                // 取消订阅事件
                UnsubscribeEvents();
                
                // 释放鼠标捕获
                if (DrawingCanvas?.IsMouseCaptured == true)
                {
                    DrawingCanvas.ReleaseMouseCapture();
                }
                
                // 释放Bitmap资源
                if (_screenCapture != null)
                {
                    _screenCapture.Dispose();
                    _screenCapture = null;
                }
                
                // 清理Canvas子元素
                if (DrawingCanvas != null)
                {
                    DrawingCanvas.Children.Clear();
                }
                
                // Marks the snapshot as gone so that no later code treats the released bitmap as
                // usable.
                _captureInitialized = false;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine($"清理资源时发生异常: {ex.Message}");
            }
            finally
            {
                _disposed = true;
            }
        }

        public void Dispose()
        {
            if (_disposed) return;
            
            // Cleanup touches WPF objects, so when Dispose is called from another thread it is
            // marshalled to the window's dispatcher thread.
            if (Dispatcher.CheckAccess())
            {
                CleanupResources();
            }
            else
            {
                Dispatcher.Invoke(CleanupResources);
            }
            
            // Cleanup is already done, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        ~OverlayWindow()
        {
            CleanupResources();
        }
    }
}
