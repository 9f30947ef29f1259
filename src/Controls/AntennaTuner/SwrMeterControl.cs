using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using Svg;

namespace PasscodeGen.Controls.AntennaTuner
{
    /// <summary>
    /// 显示 SWR 指针缓动动画。
    /// 逻辑坐标直接来自 images/*.svg 的 viewBox 与 path 几何，运行时不再猜测旧素材边距。
    /// </summary>
    public class SwrMeterControl : Control
    {
        private static readonly object _assetLoadGate = new object();
        /// <summary>
        /// SVG x coordinate of the needle for each SWR index from 0 to 15. The tick lookup picks
        /// the nearest entry to report the passed index.
        /// </summary>
        private static readonly Dictionary<int, float> ValueToSvgX = new Dictionary<int, float>
        {
            { 0, 213.758f }, { 1, 225.090f }, { 2, 259.072f }, { 3, 298.717f },
            { 4, 332.700f }, { 5, 366.690f }, { 6, 378.015f }, { 7, 395.010f },
            { 8, 417.660f }, { 9, 434.655f }, { 10, 462.976f }, { 11, 496.958f },
            { 12, 530.940f }, { 13, 570.592f }, { 14, 604.576f }, { 15, 621.571f }
        };
        /// <summary>
        /// Part of the SVG coordinate space that the control shows.
        /// </summary>
        private static readonly SvgViewBox CropViewBox = new SvgViewBox(179f, 185f, 482f, 160f);

        private SvgDocument _scaleSvg;
        private SvgDocument _cursorSvg;
        private Bitmap _scaleCache;
        private static SvgDocument _sharedScaleSvg;
        private static SvgDocument _sharedCursorSvg;
        private static Task _assetLoadTask;

        public event EventHandler ValueReached;

        public SwrMeterControl()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.SupportsTransparentBackColor | ControlStyles.DoubleBuffer, true);
            BackColor = Color.Transparent;
            Size = new Size(440, 146);
            LoadAssets();

            _animTimer = new Timer();
            _animTimer.Interval = 16;
            _animTimer.Tick += AnimTimer_Tick;
        }

        // ──── 动画 ────
        private Timer _animTimer;
        private int _animFrameX = 0;
        private float _animProgress = 0f;
        private const float AnimK = 14.5f;

        // ──── 状态 ────
        // Segment 0, where the needle and the tuner's label start.
        private int _value = 0;
        private float _currentSvgX = 213.758f;
        private float _targetSvgX = 213.758f;
        private float _animStartX = 213.758f;
        private int _lastReportedValue = -1;

        public int Value
        {
            get => _value;
            set
            {
                // Input is clamped to 0..15. A new target restarts the animation from wherever the
                // needle currently is; so does the index a sweep is passing, which is not its target.
                int id = Math.Max(0, Math.Min(15, value));
                if (id == _value && _targetSvgX == ValueToSvgX[id]) return;
                _value = id;
                _targetSvgX = ValueToSvgX.ContainsKey(_value) ? ValueToSvgX[_value] : 213.758f;
                _animStartX = _currentSvgX;
                _animFrameX = 0;
                _animProgress = 0f;
                // Resetting to -1 makes the first tick report an index even if the needle has not
                // changed position yet.
                _lastReportedValue = -1;
                // A reading the tuner asked for can still arrive after it closed; a disposed meter
                // does not animate, as its ticks would call back into the closed form.
                if (_animTimer != null && !_animTimer.Enabled && !IsDisposed)
                    _animTimer.Start();
            }
        }

        private void AnimTimer_Tick(object sender, EventArgs e)
        {
            // Each frame adds 1/(n + 14.5), so progress eases out. The steps sum to 1 after about
            // 25 frames, roughly 0.4 s at 16 ms per frame.
            float dp = 1f / (_animFrameX + AnimK);
            _animProgress += dp;
            _animFrameX++;

            if (_animProgress >= 1f)
            {
                _animProgress = 1f;
                _currentSvgX = _targetSvgX;
                _animTimer.Stop();
                // On arrival ValueReached fires here and may fire again below when the nearest
                // index changes, so handlers can run twice in one tick.
                ValueReached?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                _currentSvgX = _animStartX + (_targetSvgX - _animStartX) * _animProgress;
            }

            // 检查当前 X 对应的 ID
            int closestId = 0;
            float minDist = float.MaxValue;
            foreach (var kv in ValueToSvgX)
            {
                float dist = Math.Abs(kv.Value - _currentSvgX);
                if (dist < minDist) { minDist = dist; closestId = kv.Key; }
            }
            if (closestId != _lastReportedValue)
            {
                _lastReportedValue = closestId;
                // During the sweep Value follows the nearest mark that has been passed, not the
                // final target, until the animation ends.
                _value = closestId;
                ValueReached?.Invoke(this, EventArgs.Empty);
            }

            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _animTimer?.Stop();
                _animTimer?.Dispose();
                _scaleCache?.Dispose();
            }
            base.Dispose(disposing);
        }

        private void LoadAssets()
        {
            lock (_assetLoadGate)
            {
                // Assets are loaded once per process and shared by every instance. The first
                // control starts the background load; until both are in, a control waits for it.
                if (_sharedScaleSvg != null && _sharedCursorSvg != null)
                {
                    _scaleSvg = _sharedScaleSvg;
                    _cursorSvg = _sharedCursorSvg;
                    return;
                }

                if (_assetLoadTask == null)
                    _assetLoadTask = Task.Run(() => LoadAssetsFromDisk());
            }

            // The continuation runs on the UI thread because FromCurrentSynchronizationContext
            // requires the constructor to run on that thread.
            _assetLoadTask.ContinueWith(_ =>
            {
                _scaleSvg = _sharedScaleSvg;
                _cursorSvg = _sharedCursorSvg;
                TryInvalidate();
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private static void LoadAssetsFromDisk()
        {
            try
            {
                string imgDir = FindImagesDirectory();
                if (imgDir == null) return;

                string scalePath = Path.Combine(imgDir, "swr scale.svg");
                string cursorPath = Path.Combine(imgDir, "cursor.svg");
                if (File.Exists(scalePath)) _sharedScaleSvg = SvgDocument.Open(scalePath);
                if (File.Exists(cursorPath)) _sharedCursorSvg = SvgDocument.Open(cursorPath);
            }
            catch (Exception ex)
            {
                // Load failures are only logged, and the meter keeps working without images.
                Console.WriteLine("SVG Load Error: " + ex.Message);
            }
        }

        private void TryInvalidate()
        {
            if (IsDisposed)
                return;

            if (IsHandleCreated)
            {
                Invalidate();
                return;
            }

            // If the handle does not exist yet, the redraw waits until it is created and then the
            // handler removes itself.
            void OnHandleCreated(object s, EventArgs e)
            {
                HandleCreated -= OnHandleCreated;
                Invalidate();
            }

            HandleCreated += OnHandleCreated;
        }

        /// <summary>
        /// Looks for an images folder in the working directory, then in the app directory, then up
        /// to four parent directories. Returns null if none is found.
        /// </summary>
        private static string FindImagesDirectory()
        {
            string dir = Path.Combine(Directory.GetCurrentDirectory(), "images");
            if (Directory.Exists(dir)) return dir;

            string appDir = AppDomain.CurrentDomain.BaseDirectory;
            dir = Path.Combine(appDir, "images");
            if (Directory.Exists(dir)) return dir;

            for (int i = 0; i < 4; i++)
            {
                appDir = Path.GetDirectoryName(appDir);
                if (string.IsNullOrEmpty(appDir)) break;
                dir = Path.Combine(appDir, "images");
                if (Directory.Exists(dir)) return dir;
            }

            return null;
        }

        /// <summary>
        /// Paints the scale cropped to CropViewBox and stretched over the control, then the cursor
        /// needle with its bottom centre on the scale baseline at _currentSvgX.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            float sx = Width / CropViewBox.Width;
            float sy = Height / CropViewBox.Height;
            if (_scaleSvg != null)
            {
                // The scale never moves, so it is drawn once per size and kept.
                if (_scaleCache == null && Width > 0 && Height > 0)
                {
                    _scaleCache = new Bitmap(Width, Height);
                    using (Graphics g = Graphics.FromImage(_scaleCache))
                    {
                        g.SmoothingMode = SmoothingMode.AntiAlias;
                        g.ScaleTransform(sx, sy);
                        g.TranslateTransform(-CropViewBox.MinX, -CropViewBox.MinY);
                        _scaleSvg.Draw(g);
                    }
                }
                if (_scaleCache != null) e.Graphics.DrawImageUnscaled(_scaleCache, 0, 0);
            }
            if (_cursorSvg != null)
            {
                float k = TargetHeightUnits / CursorSvgNeedleHeight;
                GraphicsState state = e.Graphics.Save();
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // Read bottom to top: the needle's bottom centre goes to the origin, the needle is
                // scaled to the target height, moved to its place on the scale, then to pixels.
                e.Graphics.ScaleTransform(sx, sy);
                e.Graphics.TranslateTransform(_currentSvgX - CropViewBox.MinX, ScaleBaselineY - CropViewBox.MinY);
                e.Graphics.ScaleTransform(k, k);
                e.Graphics.TranslateTransform(-CursorSvgCentreX, -CursorSvgBottomY);
                _cursorSvg.Draw(e.Graphics);
                e.Graphics.Restore(state);
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // The cached scale bitmap depends on size, so it is discarded and rebuilt after a
            // resize.
            _scaleCache?.Dispose();
            _scaleCache = null;
            Invalidate();
        }

        private const float ScaleBaselineY = 307.300f;
        private const float TargetHeightUnits = 104f;
        private const float CursorSvgBottomY = 172.552f;
        private const float CursorSvgNeedleHeight = 104.900f;
        private const float CursorSvgCentreX = 201.112f;
    }
}
