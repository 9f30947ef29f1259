/*
 * A round knob control that maps an integer Value in Minimum..Maximum onto a pointer angle from
 * -135 to 135 degrees, and OnPaint draws it with 17 ticks and value labels. The value can change
 * in four ways: by dragging near the pointer (SetValueFromMouse turns the mouse angle into a value
 * through UpdateValueFromAngle), by the mouse wheel, by typing in a hidden TextBox opened with a
 * double click on the centre, and by arrow keys inside that box. Each of these assigns Value,
 * whose setter snaps to Step, updates _currentAngle, repaints and raises ValueChanged. The
 * _isEditing and _isDragging flags decide which mouse handlers act.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace PasscodeGen.Controls.AntennaTuner
{
    public class RotaryTunerControl : UserControl
    {
        /// <summary>
        /// Backing field for Value. The public setter keeps it inside _minValue.._maxValue and
        /// snapped to _step. The Minimum and Maximum setters clamp it but do not snap it.
        /// </summary>
        private int _value;
        private int _maxValue = 128;
        private int _minValue = 0;
        private int _step = 1;
        private string _parameterName = "L";
        /// <summary>
        /// Pointer angle in degrees, clockwise from the positive X axis because screen Y grows
        /// downward. It stays in -135..135, so -135 is upper left, 0 points right and 135 is lower
        /// left, which leaves the 90 degree gap on the left.
        /// </summary>
        private float _currentAngle = -135;
        private bool _isDragging = false;
        private string _unit = "";

        public event EventHandler ValueChanged;

        public int Value
        {
            get => _value;
            set
            {
                if (_value != value && value >= _minValue && value <= _maxValue)
                {
                    // 设置新值
                    int newValue = value;
                    if (_step > 1)
                    {
                        // Snaps the value to the nearest multiple of Step, counted from zero and
                        // not from Minimum. Math.Round sends halves to the even neighbour, so with
                        // Step 10 a value of 25 becomes 20 and 35 becomes 40.
                        newValue = (int)(Math.Round((double)value / _step) * _step);
                        // A multiple rounded past a limit steps back inside the range.
                        if (newValue > _maxValue) newValue -= _step;
                        if (newValue < _minValue) newValue += _step;
                    }
                    
                    // Snapping can land on the current value, and then nothing is repainted and no
                    // event fires. A value outside the range was already dropped silently by the
                    // outer check.
                    if (_value != newValue)
                    {
                        _value = newValue;
                        UpdateAngleFromValue();
                        Invalidate();
                        ValueChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
        }

        public int Minimum
        {
            get => _minValue;
            set 
            { 
                _minValue = value; 
                // Clamps the backing field directly, then moves the pointer to the new range;
                // ValueChanged is raised when the value was clamped.
                bool clamped = _value < _minValue;
                if (clamped) _value = _minValue;
                UpdateAngleFromValue();
                Invalidate();
                if (clamped) ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public int Maximum
        {
            get => _maxValue;
            set 
            { 
                _maxValue = value; 
                // Same as Minimum.
                bool clamped = _value > _maxValue;
                if (clamped) _value = _maxValue;
                UpdateAngleFromValue();
                Invalidate();
                if (clamped) ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public int Step
        {
            get => _step;
            // Zero or a negative number becomes 1. A new Step does not re-snap the current value;
            // it only applies from the next assignment to Value.
            set => _step = value > 0 ? value : 1;
        }

        public string ParameterName
        {
            get => _parameterName;
            set { _parameterName = value; Invalidate(); }
        }

        public string Unit
        {
            get => _unit;
            set { _unit = value; Invalidate(); }
        }

        /// <summary>
        /// Hidden editor shown over the knob centre after a double click. _isEditing is true while
        /// it is open, and OnMouseMove ignores drags during that time.
        /// </summary>
        private TextBox valueTextBox;
        private bool _isEditing = false;

        public RotaryTunerControl()
        {
            // 启用DoubleBuffered，防止闪烁
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | 
                     ControlStyles.SupportsTransparentBackColor | ControlStyles.AllPaintingInWmPaint | 
                     ControlStyles.OptimizedDoubleBuffer, true);
            // Applies the flags just set. With AllPaintingInWmPaint and OptimizedDoubleBuffer,
            // OnPaint draws into an off-screen buffer, which is what prevents flicker.
            UpdateStyles(); // 应用样式更改
            
            Size = new Size(210, 210); // 扩大旋转区域大小
            Cursor = Cursors.Hand;

            // 设置可获得焦点，支持键盘输入
            TabStop = true;
            
            // 防止控件干扰拖动逻辑
            BackColor = Color.Transparent;

            // 设置鼠标事件以确保正确捕获输入
            SetStyle(ControlStyles.StandardClick | ControlStyles.StandardDoubleClick, true);

            // The editor is 60 by 28 pixels. ShowValueTextBox centres it, and its LostFocus and
            // KeyDown handlers commit or cancel the edit.
            valueTextBox = new TextBox
            { Visible = false, TextAlign = HorizontalAlignment.Center, Font = new Font("Segoe UI", 10F, FontStyle.Bold), BackColor = Color.FromArgb(60, 60, 60), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Width = 60, Height = 28};
            valueTextBox.LostFocus += ValueTextBox_LostFocus;
            valueTextBox.KeyDown += ValueTextBox_KeyDown;
            Controls.Add(valueTextBox);
        }

        // 添加鼠标点击时设置焦点的事件处理
        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            // 确保控件获得焦点，以接收键盘事件
            Focus();
            // 或者调用 Select() 方法
            Select();
        }

        // 重写OnGotFocus和OnLostFocus确保正确处理焦点
        protected override void OnGotFocus(EventArgs e)
        {
            base.OnGotFocus(e);
            // 重绘控件以显示焦点状态
            Invalidate();
        }

        protected override void OnLostFocus(EventArgs e)
        {
            base.OnLostFocus(e);
            // 重绘控件以移除焦点状态
            Invalidate();
        }

        // 重写ProcessCmdKey方法以更精确地控制处理箭头按键事件
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            // 检查是否是方向键，如果是且文本框活动，则阻止事件传播到父控件
            if (_isEditing && valueTextBox.Visible && valueTextBox.Focused)
            {
                // Returning false means the arrow is not handled as a command key, so neither the
                // base nor the parent chain it forwards to ever sees it. The key then reaches the
                // TextBox as an ordinary keystroke and arrives in ValueTextBox_KeyDown.
                switch (keyData)
                {
                    case Keys.Up:
                    case Keys.Down:
                    case Keys.Left:
                    case Keys.Right:
                        // 文本框正在编辑时，阻止方向键事件传播
                        return false;
                }
            }
            
            return base.ProcessCmdKey(ref msg, keyData);
        }

        // 重写ProcessKeyEventArgs方法以更精确地控制处理箭头按键事件
        protected override bool ProcessKeyEventArgs(ref Message m)
        {
            return base.ProcessKeyEventArgs(ref m);
        }
        
        private void UpdateAngleFromValue()
        {
            // Maps _value linearly onto the 270 degree sweep. For example, with Minimum 0, Maximum
            // 128 and value 64: 64/128 = 0.5, and the angle is -135 + 0.5 × 270 = 0, pointing
            // straight right.
            float valueRange = _maxValue - _minValue;
            float totalAngle = 270; // 从-135到135度
            float normalizedValue = (float)(_value - _minValue) / valueRange;
            _currentAngle = -135 + normalizedValue * totalAngle;
        }

        private void UpdateValueFromAngle()
        {
            float totalAngle = 270; // 从-135到135度
            // Inverse of UpdateAngleFromValue. For example, angle 67.5 on 0..128 gives (67.5 +
            // 135)/270 = 0.75, which is value 96. The Value setter repeats this snapping.
            float normalizedAngle = (_currentAngle + 135) / totalAngle;
            float valueRange = _maxValue - _minValue;
            float newValue = _minValue + normalizedAngle * valueRange;
            
            if (_step > 1)
            {
                newValue = (float)(Math.Round(newValue / _step) * _step);
            }
            
            // If the result equals the current value, the setter returns early and leaves
            // _currentAngle alone. During a drag the pointer therefore follows the mouse freely
            // and only jumps to the snapped angle when the value changes.
            Value = (int)Math.Round(newValue);
        }

        private void SetValueFromMouse(Point mousePosition)
        {
            float centerX = Width / 2f;
            float centerY = Height / 2f;
            
            // 计算鼠标位置相对于中心的角度
            float deltaX = mousePosition.X - centerX;
            // Because screen Y grows downward, Atan2 of these deltas gives a clockwise angle in
            // -180..180, the same convention as _currentAngle.
            float deltaY = mousePosition.Y - centerY;
            
            // 使用Atan2计算角度，范围从-180到180度
            float angle = (float)(Math.Atan2(deltaY, deltaX) * 180 / Math.PI);
            
            // 限制角度到-135到135度范围
            if (angle < -135) angle = -135;
            if (angle > 135) angle = 135;
            
            // By this point a mouse in the left gap has been pinned to the nearer end. Straight
            // left (180) becomes 135, the maximum, and -170 becomes -135, the minimum.
            _currentAngle = angle;
            UpdateValueFromAngle();
            Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;

            int tunerWidth = Width;
            int tunerHeight = Height;
            int size = Math.Min(tunerWidth, tunerHeight);
            float centerX = tunerWidth / 2f;
            float centerY = tunerHeight / 2f;
            int knobSize = 110; // 保持原始大小
            // The ring radius is half the space left after reserving 110 px. At the default 210 by
            // 210 size this gives radius 50, ticks from 40 to 48, labels from 54 outward, a centre
            // disc of 30 and a pointer of length 42.
            float radius = (size - knobSize) / 2f;
            float outerRadius = radius;

            // 绘制旋钮背景
            using (LinearGradientBrush knobBrush = new LinearGradientBrush(
                new RectangleF(centerX - outerRadius, centerY - outerRadius, outerRadius * 2, outerRadius * 2),
                Color.FromArgb(200, 200, 200), Color.FromArgb(120, 120, 120), LinearGradientMode.Vertical))
            {
                using (GraphicsPath knobPath = new GraphicsPath())
                {
                    knobPath.AddEllipse(centerX - outerRadius, centerY - outerRadius, outerRadius * 2, outerRadius * 2);
                    g.FillPath(knobBrush, knobPath);
                }
            }

            // 绘制刻度
            int majorDivisions = 16;  // 大刻度数量
            int minorPerMajor = 4;    // 每个大刻度间的小刻度数
            float innerRadius = outerRadius - 2;
            // Draws 17 ticks, 270/16 = 16.875 degrees apart, from -135 through 135.
            for (int i = 0; i <= majorDivisions; i++)
            {
                float angle = -135 + i * (270.0f / majorDivisions);
                double rad = angle * Math.PI / 180.0;
                float cos = (float)Math.Cos(rad);
                float sin = (float)Math.Sin(rad);

                float tickRadius = outerRadius - 10;
                // Every fourth tick is major, so labelled ticks sit at -135, -67.5, 0, 67.5 and
                // 135 degrees.
                bool isMajor = (i % minorPerMajor) == 0;
                // This value is used as the pen width. Major ticks are 3 px thick and minor ones 1
                // px, and all of them run the same 8 px from outerRadius - 10 to innerRadius.
                float tickLength = isMajor ? 3 : 1;  // 大刻度更粗，小刻度更细

                // 计算刻度位置
                float startX = centerX + cos * tickRadius;
                float startY = centerY + sin * tickRadius;
                float endX = centerX + cos * innerRadius;
                float endY = centerY + sin * innerRadius;

                // 刻度颜色稍暗
                using (Pen tickPen = new Pen(Color.FromArgb(60, 60, 60), tickLength))
                {
                    g.DrawLine(tickPen, startX, startY, endX, endY);
                }

                // 为大刻度添加数值标签
                if (isMajor)
                {
                    // Works back from the angle to the value at this tick, which is i/16 of the
                    // range. On 0..128 the labels read 0, 32, 64, 96 and 128, and with Step > 1
                    // each is rounded to a multiple of Step.
                    float valuePos = (angle + 135) / 270; // 0-1, 对应从-135到135度
                    float currentTickValue = _minValue + valuePos * (_maxValue - _minValue);
                    int displayValue = _step > 1 ? 
                        (int)(Math.Round(currentTickValue / _step) * _step) : 
                        (int)Math.Round(currentTickValue);

                    using (Font labelFont = new Font("Segoe UI", 10, FontStyle.Bold))  // 字体加粗
                    using (SolidBrush labelBrush = new SolidBrush(Color.FromArgb(90, 90, 90))) // 颜色加重
                    {
                        string number = displayValue.ToString();
                        SizeF numberSize = g.MeasureString(number, labelFont);

                        // 计算标签位置 - 在大刻度外侧
                        float labelX = centerX + cos * (innerRadius);
                        float labelY = centerY + sin * (innerRadius);
                        
                        // 微调标签位置以避免重叠
                        float offset = 6;
                        float adjustedX = labelX + cos * offset;
                        float adjustedY = labelY + sin * offset;
                        
                        // 根据刻度值调整标签位置以更精确对齐
                        float anchorX = 0.5f;
                        // The anchor makes each label grow away from the centre. A label left of
                        // centre ends at its point and one on the right starts there;
                        // near-vertical positions (|cos| ≤ 0.1) are centred.
                        if (cos < -0.1f) anchorX = 1.0f; // 左侧刻度，右对齐
                        else if (cos > 0.1f) anchorX = 0.0f; // 右侧刻度，左对齐
                        
                        float anchorY = 0.5f;
                        if (sin < -0.1f) anchorY = 1.0f; // 上侧刻度，底部对齐
                        else if (sin > 0.1f) anchorY = 0.0f; // 下侧刻度，顶部对齐
                        
                        float drawX = adjustedX - (numberSize.Width * anchorX);
                        float drawY = adjustedY - (numberSize.Height * anchorY);

                        g.DrawString(number, labelFont, labelBrush, drawX, drawY);
                    }
                }
            }

            // 绘制旋钮中心背景
            float centerKnobSize = outerRadius - 20;
            // Light disc of radius outerRadius - 20. It is painted before the pointer so the
            // pointer lies on top of it.
            using (LinearGradientBrush centerBrush = new LinearGradientBrush(
                new RectangleF(centerX - centerKnobSize, centerY - centerKnobSize, centerKnobSize * 2, centerKnobSize * 2),
                Color.FromArgb(240, 240, 240), Color.FromArgb(180, 180, 180), LinearGradientMode.Vertical))
            {
                using (GraphicsPath centerPath = new GraphicsPath())
                {
                    centerPath.AddEllipse(centerX - centerKnobSize, centerY - centerKnobSize, centerKnobSize * 2, centerKnobSize * 2);
                    g.FillPath(centerBrush, centerPath);
                }
            }

            // 绘制指针
            double pointerRad = _currentAngle * Math.PI / 180.0;
            // The pointer follows _currentAngle, not _value, so during a drag it shows the raw
            // mouse angle.
            float pointerRadius = outerRadius - 8;
            float pointerX = centerX + (float)(Math.Cos(pointerRad) * pointerRadius);
            float pointerY = centerY + (float)(Math.Sin(pointerRad) * pointerRadius);

            using (Pen pointerPen = new Pen(Color.FromArgb(220, 53, 69), 4)) // 使用红色指针
            {
                // 始终从中心开始绘制指针
                g.DrawLine(pointerPen, centerX, centerY, pointerX, pointerY);
            }

            // 绘制中心圆圈（带渐变效果）
            float circleRadius = 26;
            // This 26 px dark disc covers the pointer's base, so the pointer shows only from 26 px
            // out to outerRadius - 8. The white value text is drawn on top of the disc.
            using (LinearGradientBrush circleBrush = new LinearGradientBrush(
                new RectangleF(centerX - circleRadius, centerY - circleRadius, circleRadius * 2, circleRadius * 2),
                Color.FromArgb(100, 100, 100), Color.FromArgb(60, 60, 60), LinearGradientMode.Vertical))
            {
                using (GraphicsPath circlePath = new GraphicsPath())
                {
                    circlePath.AddEllipse(centerX - circleRadius, centerY - circleRadius, circleRadius * 2, circleRadius * 2);
                    g.FillPath(circleBrush, circlePath);
                }
            }

            // 绘制参数名（顶部居中）
            using (Font labelFont = new Font("Segoe UI", 16, FontStyle.Bold))  // 字体加粗
            using (SolidBrush labelBrush = new SolidBrush(Color.FromArgb(0, 0, 0)))  // 颜色加重
            {
                SizeF labelSize = g.MeasureString(_parameterName, labelFont);
                g.DrawString(_parameterName, labelFont, labelBrush, centerX - labelSize.Width / 2, 2);
            }

            // 绘制当前值（居中显示）
            using (Font valueFont = new Font("Segoe UI", 12, FontStyle.Bold)) // 文本加粗
            using (SolidBrush valueBrush = new SolidBrush(Color.White))
            {
                string valueText = $"{_value}";
                SizeF valueTextSize = g.MeasureString(valueText, valueFont);
            
                // 居中显示数字
                g.DrawString(valueText, valueFont, valueBrush, centerX - valueTextSize.Width / 2, centerY - valueTextSize.Height / 2);
            }
        }
        
        /// <summary>
        /// Opens the editor with the current value selected. The position uses integer halves of
        /// the box size, so on a 210 px control it is (105 - 30, 105 - 14) = (75, 91).
        /// </summary>
        private void ShowValueTextBox()
        {
            _isEditing = true;
            
            // 定位文本框到控件中心
            float centerX = Width / 2f;
            float centerY = Height / 2f;
            
            valueTextBox.Text = _value.ToString();
            valueTextBox.Location = new Point(
                (int)(centerX - valueTextBox.Width / 2), 
                (int)(centerY - valueTextBox.Height / 2)
            );
            valueTextBox.Visible = true;
            valueTextBox.Focus();
            valueTextBox.SelectAll();
            
            // 更改控件光标表示可以输入
            Cursor = Cursors.IBeam;
        }

        private void HideValueTextBox()
        {
            // The Visible check makes a second call harmless. Enter calls this method, and hiding
            // the focused box may fire LostFocus, which calls it again after the text has already
            // been applied.
            if (valueTextBox.Visible)
            {
                string text = valueTextBox.Text;
                // Empty or non-integer text is discarded and the value stays as it was. A number
                // outside the range is clamped here and then snapped by the Value setter.
                if (!string.IsNullOrEmpty(text) && int.TryParse(text, out int newValue))
                {
                    // 设置值，确保在合法范围内
                    newValue = Math.Max(_minValue, Math.Min(_maxValue, newValue));
                    Value = newValue;
                }
            }
            
            valueTextBox.Visible = false;
            _isEditing = false;
            
            // 恢复控件光标
            Cursor = Cursors.Hand;
        }

        private void ValueTextBox_LostFocus(object sender, EventArgs e)
        {
            HideValueTextBox();
        }

        private void ValueTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Return)
            {
                HideValueTextBox();
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Escape)
            {
                // Visible is cleared first, so a LostFocus that follows finds the box already
                // hidden and does not commit the typed text. This is what makes Escape cancel the
                // edit.
                valueTextBox.Visible = false;
                _isEditing = false;
                Cursor = Cursors.Hand;
                e.SuppressKeyPress = true;
            }
            else if (e.KeyCode == Keys.Up)
            {
                // 检查是否是有效数字
                if (int.TryParse(valueTextBox.Text, out int currentValue))
                {
                    // 计算增加的步长，确保不超过最大值
                    int increment = GetArrowStep(e);
                    // Steps from the number in the box, not from _value, and clamps to Maximum.
                    // The box keeps the unsnapped number while Value snaps it: with Step 5 and
                    // text 7, Up shows 12 and sets Value to 10.
                    int newValue = Math.Min(_maxValue, currentValue + increment);
                    
                    // 立即更新文本框显示
                    valueTextBox.Text = newValue.ToString();
                    valueTextBox.SelectAll(); // 选中所有文本，方便连续操作
                    
                    // 同步旋钮值
                    Value = newValue;
                }
                e.SuppressKeyPress = true; // 阻止默认行为
            }
            else if (e.KeyCode == Keys.Down)
            {
                // 检查是否是有效数字
                if (int.TryParse(valueTextBox.Text, out int currentValue))
                {
                    // 计算减少的步长，确保不小于最小值
                    int decrement = GetArrowStep(e);
                    // Mirrors the Up branch, but clamps to Minimum instead.
                    int newValue = Math.Max(_minValue, currentValue - decrement);
                    
                    // 立即更新文本框显示
                    valueTextBox.Text = newValue.ToString();
                    valueTextBox.SelectAll(); // 选中所有文本，方便连续操作
                    
                    // 同步旋钮值
                    Value = newValue;
                }
                e.SuppressKeyPress = true; // 阻止默认行为
            }
        }
        
        /// <summary>
        /// Picks a multiplier on Step from the modifier keys. Ctrl+Shift is checked first so the
        /// combination wins: Step 2 with Ctrl+Shift gives 2000, which the callers then clamp to the
        /// range.
        /// </summary>
        private int GetArrowStep(KeyEventArgs e)
        {
            // 使用_step作为基本单位，而不是固定值1
            if (e.Control && e.Shift)
            {
                return _step * 1000; // Ctrl+Shift + 箭头: Step × 1000
            }
            else if (e.Control)
            {
                return _step * 100; // Ctrl + 箭头: Step × 100
            }
            else if (e.Shift)
            {
                return _step * 10;  // Shift + 箭头: Step × 10
            }
            else
            {
                return _step;  // 无修饰键: 1 × Step
            }
        }

        /// <summary>
        /// Hit test for opening the editor: a fixed 22 px circle at the centre. It does not depend
        /// on the control size and lies slightly inside the 26 px disc painted there.
        /// </summary>
        private bool IsClickInCenterKnob(Point location)
        {
            float centerX = Width / 2f;
            float centerY = Height / 2f;
            float knobRadius = 22;
            float dx = location.X - centerX;
            float dy = location.Y - centerY;
            return dx * dx + dy * dy <= knobRadius * knobRadius;
        }
        
        /// <summary>
        /// Measures the distance from the click to the segment running from the centre along
        /// _currentAngle. The segment is Min(Width, Height)/2 - 8 long, which is 97 px on a 210 px
        /// control, longer than the 42 px pointer drawn. Clicks past the labels in the pointer's
        /// direction therefore also count.
        /// </summary>
        private bool IsClickNearArrow(Point location)
        {
            // 计算指针线段
            float centerX = Width / 2f;
            float centerY = Height / 2f;
            double angleRad = _currentAngle * Math.PI / 180.0;
            float radius = Math.Min(Width, Height) / 2f - 8;
            
            float endX = centerX + (float)(Math.Cos(angleRad) * radius);
            float endY = centerY + (float)(Math.Sin(angleRad) * radius);
            
            // 计算点到线段的最短距离
            float lineDX = endX - centerX;
            float lineDY = endY - centerY;
            float lineLengthSquared = lineDX * lineDX + lineDY * lineDY;
            
            // The length is zero only when the smaller side of the control is exactly 16 px. The
            // test then becomes a 15 px circle around the centre.
            if (lineLengthSquared == 0)
            {
                // 线段只是一个点，计算距离
                float dist = (float)Math.Sqrt((location.X - centerX) * (location.X - centerX) + (location.Y - centerY) * (location.Y - centerY));
                return dist <= 15;
            }
            
            // 计算点到线段的投影
            float t = ((location.X - centerX) * lineDX + (location.Y - centerY) * lineDY) / lineLengthSquared;
            // Clamps the click's projection to 0..1 of the segment, so a click beyond either end
            // is measured to that end point.
            t = Math.Max(0, Math.Min(1, t));
            
            // 计算投影点坐标
            float projectionX = centerX + t * lineDX;
            float projectionY = centerY + t * lineDY;
            
            // 计算点到投影点的距离
            float distX = location.X - projectionX;
            float distY = location.Y - projectionY;
            float distance = (float)Math.Sqrt(distX * distX + distY * distY);
            
            return distance <= 20; // 提高检测范围到20像素
        }
        
        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // The branch order matters. While editing, any click outside the centre only closes
            // the editor. A double click on the centre opens the editor. Otherwise, a click within
            // 20 px of the pointer line starts a drag and sets the value at once, and a click
            // elsewhere does nothing, so the knob never jumps to an arbitrary point.
            if (e.Button == MouseButtons.Left)
            {
                // 如果正在进行值编辑，但点击在中心旋钮外，则关闭编辑框
                if (_isEditing && !IsClickInCenterKnob(e.Location))
                {
                    HideValueTextBox();
                }
                // 双击中心旋钮显示数字编辑框
                else if (e.Clicks == 2 && IsClickInCenterKnob(e.Location))
                {
                    ShowValueTextBox();
                }
                else if (!IsClickInCenterKnob(e.Location) && IsClickNearArrow(e.Location))
                {
                    // 如果没有点击在中心，且点击在指针附近，开始拖动
                    _isDragging = true;
                    Cursor = Cursors.Hand;
                    SetValueFromMouse(e.Location);
                }
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_isDragging && !_isEditing)
            {
                SetValueFromMouse(e.Location);
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (!_isEditing)
            {
                _isDragging = false;
            }
        }
        
        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            // 鼠标滚轮调整值
            int delta = e.Delta > 0 ? _step : -_step;
            // Each wheel event moves one Step, whatever the size of Delta; the sum is clamped and
            // then snapped by the setter. With Step 5, Maximum 128 and value 125, scrolling up
            // gives 130, which is clamped to 128 and snapped back to 125, so nothing changes.
            Value = Math.Max(_minValue, Math.Min(_maxValue, _value + delta));
        }
    }
}
