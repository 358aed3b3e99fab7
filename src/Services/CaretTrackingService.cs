using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace SpeakWise.Services
{
    /// <summary>
    /// Service class for detecting the text caret position and managing floating bar positioning
    /// </summary>
    public class CaretTrackingService : IDisposable
    {
        // Win32 API structures
        [StructLayout(LayoutKind.Sequential)]
        private struct GUITHREADINFO
        {
            public int cbSize;
            public int flags;
            public IntPtr hwndActive;
            public IntPtr hwndFocus;
            public IntPtr hwndCapture;
            public IntPtr hwndMenuOwner;
            public IntPtr hwndMoveSize;
            public IntPtr hwndCaret;
            public RECT rcCaret;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [DllImport("user32.dll")]
        private static extern IntPtr GetForegroundWindow();

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint lpdwProcessId);

        [DllImport("user32.dll")]
        private static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO lpgui);

        [DllImport("user32.dll")]
        private static extern bool ClientToScreen(IntPtr hWnd, ref POINT lpPoint);

        [DllImport("user32.dll")]
        private static extern bool GetCaretPos(out POINT lpPoint);

        [DllImport("user32.dll")]
        private static extern bool AttachThreadInput(uint idAttach, uint idAttachTo, bool fAttach);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        private bool _userDragged = false;
        private bool _isFollowMode = true; // Default to follow mode
        private DispatcherTimer? _trackingTimer;
        private Point? _lastKnownCaretPosition;
        private bool _isDisposed = false;

        /// <summary>
        /// Gets whether the tracking service is currently following the caret
        /// </summary>
        public bool IsFollowMode
        {
            // A drag overrides the follow setting until ResumeFollowing is called, whatever value
            // is set here.
            get => _isFollowMode && !_userDragged;
            set => _isFollowMode = value;
        }

        /// <summary>
        /// Event raised when the caret position changes
        /// </summary>
        public event EventHandler<Point>? CaretPositionChanged;

        /// <summary>
        /// Starts tracking caret position changes
        /// </summary>
        public void StartTracking()
        {
            // A second call while tracking is already running is ignored, so the Tick handler is
            // never attached twice.
            if (_trackingTimer != null)
                return;

            _trackingTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100) // Check every 100ms
            };
            
            _trackingTimer.Tick += OnTrackingTick;
            _trackingTimer.Start();
        }

        /// <summary>
        /// Stops tracking caret position changes
        /// </summary>
        public void StopTracking()
        {
            // Tick is not unsubscribed. The timer is dropped after being stopped, and
            // StartTracking makes a new one.
            _trackingTimer?.Stop();
            _trackingTimer = null;
        }

        /// <summary>
        /// Called when the user drags the floating bar, disabling auto-following
        /// </summary>
        public void OnUserDragged()
        {
            _userDragged = true;
        }

        /// <summary>
        /// Resumes following the caret (e.g., if user wants to re-enable follow mode)
        /// </summary>
        public void ResumeFollowing()
        {
            _userDragged = false;
        }

        /// <summary>
        /// Gets the current caret position in screen coordinates
        /// </summary>
        /// <returns>Caret screen position or null if not available</returns>
        public Point? GetCaretScreenPosition()
        {
            try
            {
                var foregroundWindow = GetForegroundWindow();
                if (foregroundWindow == IntPtr.Zero)
                    return null;

                var threadId = GetWindowThreadProcessId(foregroundWindow, out uint processId);
                var guiThreadInfo = new GUITHREADINFO
                {
                    cbSize = Marshal.SizeOf<GUITHREADINFO>()
                };

                // Try getting caret position with GetGUIThreadInfo
                if (GetGUIThreadInfo(threadId, ref guiThreadInfo))
                {
                    if (guiThreadInfo.hwndCaret != IntPtr.Zero)
                    {
                        // The bottom-left corner of the caret rectangle is used, so the bar is
                        // measured from below the text line.
                        var caretPos = new POINT
                        {
                            X = guiThreadInfo.rcCaret.Left,
                            Y = guiThreadInfo.rcCaret.Bottom
                        };

                        if (ClientToScreen(guiThreadInfo.hwndCaret, ref caretPos))
                        {
                            return new Point(caretPos.X, caretPos.Y);
                        }
                    }

                    // If no caret, try using the focus window
                    if (guiThreadInfo.hwndFocus != IntPtr.Zero && guiThreadInfo.rcCaret.Right > 0)
                    {
                        var caretPos = new POINT
                        {
                            X = guiThreadInfo.rcCaret.Left,
                            Y = guiThreadInfo.rcCaret.Bottom
                        };

                        if (ClientToScreen(guiThreadInfo.hwndFocus, ref caretPos))
                        {
                            return new Point(caretPos.X, caretPos.Y);
                        }
                    }
                }

                // Fallback: try with AttachThreadInput method
                var currentThreadId = GetCurrentThreadId();
                // Attaching to our own thread is skipped. Each successful attach is always paired
                // with a detach in the finally block.
                if (currentThreadId != threadId && AttachThreadInput(currentThreadId, threadId, true))
                {
                    try
                    {
                        if (GetCaretPos(out POINT caretPosition))
                        {
                            // The focus window comes from the earlier GetGUIThreadInfo call; if
                            // that call failed, this is zero and nothing is returned.
                            var focusWindow = guiThreadInfo.hwndFocus;
                            if (focusWindow != IntPtr.Zero)
                            {
                                ClientToScreen(focusWindow, ref caretPosition);
                                return new Point(caretPosition.X, caretPosition.Y);
                            }
                        }
                    }
                    finally
                    {
                        AttachThreadInput(currentThreadId, threadId, false);
                    }
                }

                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Calculates floating bar position relative to the caret
        /// </summary>
        /// <param name="caretPos">Caret screen position</param>
        /// <param name="barSize">Size of the floating bar</param>
        /// <param name="screenBounds">Screen boundaries</param>
        /// <returns>Calculated position for the floating bar</returns>
        public Point CalculateFloatingBarPosition(Point caretPos, Size barSize, Rect screenBounds)
        {
            const double verticalOffset = 40; // Offset below caret

            // Position below caret
            var x = caretPos.X - barSize.Width / 2;
            // With the caret at (500, 300) and a bar 200 wide and 50 tall, the bar goes at (400,
            // 340).
            var y = caretPos.Y + verticalOffset;

            // Check if bar would be off-screen vertically, position above if needed
            if (y + barSize.Height > screenBounds.Bottom)
            {
                // When it is flipped above, there is a 10-pixel gap between the bar's bottom edge
                // and the caret.
                y = caretPos.Y - barSize.Height - 10; // Above caret
            }

            // Ensure bar stays within screen bounds
            if (y < screenBounds.Top)
            {
                y = screenBounds.Top + 10;
            }
            // If the bar is wider than the screen, Left wins and the right edge runs off the
            // screen.
            x = Math.Max(screenBounds.Left, Math.Min(x, screenBounds.Right - barSize.Width));

            return new Point(x, y);
        }

        /// <summary>
        /// Handle tracking timer tick to check for caret position changes
        /// </summary>
        private void OnTrackingTick(object? sender, EventArgs e)
        {
            if (!IsFollowMode)
                return;

            var currentPosition = GetCaretScreenPosition();
            
            // Only fire event if position changed
            if (currentPosition != null && currentPosition != _lastKnownCaretPosition)
            {
                _lastKnownCaretPosition = currentPosition;
                CaretPositionChanged?.Invoke(this, currentPosition.Value);
            }
        }

        /// <summary>
        /// Dispose resources
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            _isDisposed = true;
            StopTracking();
            GC.SuppressFinalize(this);
        }
    }
}
