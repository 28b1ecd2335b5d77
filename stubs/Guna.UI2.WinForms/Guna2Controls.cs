// Stand-in for the Guna.UI2.WinForms control library, which no registry here serves.
// Each control derives from the nearest Windows Forms control and carries only the members the
// program uses. Colour members map onto the base control's colours; rounded corners, gradients
// and animations are drawing only and are not rebuilt.
using System.ComponentModel;

namespace Guna.UI2.WinForms
{
    public enum TabMenuOrientation
    {
        HorizontalTop,
        VerticalLeft
    }

    /// <summary>
    /// Colours of one visual state (hover, pressed, focused, checked, selected tab and so on).
    /// </summary>
    public sealed class StateColors
    {
        public Color FillColor { get; set; }
        public Color ForeColor { get; set; }
        public Color BorderColor { get; set; }
    }

    public sealed class ItemsAppearance
    {
        public Color BackColor { get; set; } = SystemColors.Window;
        public Color ForeColor { get; set; } = SystemColors.WindowText;
        public Color SelectedBackColor { get; set; } = SystemColors.Highlight;
        public Color SelectedForeColor { get; set; } = SystemColors.HighlightText;
    }

    public class Guna2Panel : Panel
    {
        public Guna2Panel() => SetStyle(ControlStyles.SupportsTransparentBackColor, true);

        public Color FillColor { get => BackColor; set => BackColor = value; }
        public int BorderRadius { get; set; }
        public Color BorderColor { get; set; }
        public int BorderThickness { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            if (BorderThickness <= 0 || BorderColor.IsEmpty) return;
            using var pen = new Pen(BorderColor, BorderThickness);
            e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
        }
    }

    public class Guna2Button : Button
    {
        public Guna2Button()
        {
            SetStyle(ControlStyles.SupportsTransparentBackColor, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
        }

        public Color FillColor { get => BackColor; set => BackColor = value; }
        public bool UseTransparentBackground { get; set; }
        public int BorderRadius { get; set; }
        public Color PressedColor { get => FlatAppearance.MouseDownBackColor; set => FlatAppearance.MouseDownBackColor = value; }
        public StateColors HoverState { get; } = new();
        /// <summary>
        /// Stored only, so a disabled button here shows the standard Windows Forms disabled look,
        /// unlike Guna, which paints it in these colours.
        /// </summary>
        public StateColors DisabledState { get; } = new();

        public new HorizontalAlignment TextAlign
        {
            get => base.TextAlign switch
            {
                ContentAlignment.MiddleLeft => HorizontalAlignment.Left,
                ContentAlignment.MiddleRight => HorizontalAlignment.Right,
                _ => HorizontalAlignment.Center
            };
            set => base.TextAlign = value switch
            {
                HorizontalAlignment.Left => ContentAlignment.MiddleLeft,
                HorizontalAlignment.Right => ContentAlignment.MiddleRight,
                _ => ContentAlignment.MiddleCenter
            };
        }

        protected override void OnMouseEnter(EventArgs e)
        {
            // Read on every hover, since FillColor changes (a selected page button turns accent).
            FlatAppearance.MouseOverBackColor = HoverState.FillColor.IsEmpty ? FillColor : HoverState.FillColor;
            base.OnMouseEnter(e);
        }
    }

    public class Guna2CircleButton : Guna2Button
    {
    }

    /// <summary>
    /// Minimizes, maximizes (or restores) or closes the form it sits on.
    /// </summary>
    public class Guna2ControlBox : Guna2Button
    {
        private Enums.ControlBoxType _controlBoxType = Enums.ControlBoxType.CloseBox;

        public Guna2ControlBox() => Text = "✕";

        public Enums.ControlBoxType ControlBoxType
        {
            get => _controlBoxType;
            set
            {
                _controlBoxType = value;
                Text = value switch
                {
                    Enums.ControlBoxType.MinimizeBox => "—",
                    Enums.ControlBoxType.MaximizeBox => "□",
                    _ => "✕"
                };
            }
        }

        public Color IconColor { get => ForeColor; set => ForeColor = value; }

        protected override void OnClick(EventArgs e)
        {
            base.OnClick(e);
            var form = FindForm();
            if (form is null) return;
            switch (_controlBoxType)
            {
                case Enums.ControlBoxType.MinimizeBox:
                    form.WindowState = FormWindowState.Minimized;
                    break;
                case Enums.ControlBoxType.MaximizeBox:
                    form.WindowState = form.WindowState == FormWindowState.Maximized
                        ? FormWindowState.Normal
                        : FormWindowState.Maximized;
                    break;
                default:
                    form.Close();
                    break;
            }
        }
    }

    public class Guna2PictureBox : PictureBox
    {
        public Color FillColor { get => BackColor; set => BackColor = value; }
        public bool UseTransparentBackground { get; set; }
    }

    public class Guna2ProgressBar : ProgressBar
    {
        public int BorderRadius { get; set; }
        public Color FillColor { get => BackColor; set => BackColor = value; }
        public Color ProgressColor { get => ForeColor; set => ForeColor = value; }
        public Color ProgressColor2 { get; set; }
    }

    public class Guna2TextBox : TextBox
    {
        public int BorderRadius { get; set; }
        public Color FillColor { get => BackColor; set => BackColor = value; }
        public Color BorderColor { get; set; }
        public StateColors FocusedState { get; } = new();
        /// <summary>
        /// Stored but never drawn, so an empty box here shows no hint text, unlike Guna, which
        /// displays it while the box is empty.
        /// </summary>
        public string PlaceholderText { get; set; } = "";
        public Color PlaceholderForeColor { get; set; }
    }

    public class Guna2CheckBox : CheckBox
    {
        /// <summary>
        /// Both states are stored but never applied, so the box draws as a standard CheckBox rather
        /// than in these colours as in Guna.
        /// </summary>
        public StateColors CheckedState { get; } = new();
        public StateColors UncheckedState { get; } = new();
    }

    /// <summary>
    /// The program sets OwnerDrawFixed, so the items are drawn here in the ItemsAppearance colours.
    /// </summary>
    public class Guna2ComboBox : ComboBox
    {
        public int BorderRadius { get; set; }
        public Color FillColor { get => BackColor; set => BackColor = value; }
        public Color BorderColor { get; set; }
        public ItemsAppearance ItemsAppearance { get; } = new();

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            var selected = (e.State & DrawItemState.Selected) != 0;
            // The edit portion of a drop-down list is drawn in the box's own colours.
            var inEdit = (e.State & DrawItemState.ComboBoxEdit) != 0;
            var back = inEdit ? BackColor : selected ? ItemsAppearance.SelectedBackColor : ItemsAppearance.BackColor;
            var fore = inEdit ? ForeColor : selected ? ItemsAppearance.SelectedForeColor : ItemsAppearance.ForeColor;
            using (var brush = new SolidBrush(back))
                e.Graphics.FillRectangle(brush, e.Bounds);
            if (e.Index >= 0)
                TextRenderer.DrawText(e.Graphics, GetItemText(Items[e.Index]), Font, e.Bounds, fore,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
            base.OnDrawItem(e);
        }
    }

    /// <summary>
    /// Tab buttons are drawn in the state colours; VerticalLeft puts them down the left side.
    /// </summary>
    public class Guna2TabControl : TabControl
    {
        private TabMenuOrientation _orientation;
        private Size _itemSize;

        public Guna2TabControl()
        {
            _itemSize = base.ItemSize;
            DrawMode = TabDrawMode.OwnerDrawFixed;
            SizeMode = TabSizeMode.Fixed;
        }

        public StateColors TabButtonIdleState { get; } = new();
        /// <summary>
        /// Never read, so tabs here change colour only between idle and selected and do not change
        /// on hover as in Guna.
        /// </summary>
        public StateColors TabButtonHoverState { get; } = new();
        public StateColors TabButtonSelectedState { get; } = new();
        /// <summary>
        /// Never read, so the strip behind the tab buttons keeps its standard colour instead of
        /// taking this one.
        /// </summary>
        public Color TabMenuBackColor { get; set; }

        public TabMenuOrientation TabMenuOrientation
        {
            get => _orientation;
            set
            {
                _orientation = value;
                Alignment = value == TabMenuOrientation.VerticalLeft ? TabAlignment.Left : TabAlignment.Top;
                Multiline = value == TabMenuOrientation.VerticalLeft;
                ItemSize = _itemSize;
            }
        }

        /// <summary>
        /// Width and height of one tab button as seen on screen; a left-side tab strip measures
        /// its tabs the other way round.
        /// </summary>
        public new Size ItemSize
        {
            get => _itemSize;
            set
            {
                _itemSize = value;
                base.ItemSize = _orientation == TabMenuOrientation.VerticalLeft ? new Size(value.Height, value.Width) : value;
            }
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            var state = e.Index == SelectedIndex ? TabButtonSelectedState : TabButtonIdleState;
            using (var brush = new SolidBrush(state.FillColor.IsEmpty ? SystemColors.Control : state.FillColor))
                e.Graphics.FillRectangle(brush, e.Bounds);
            TextRenderer.DrawText(e.Graphics, TabPages[e.Index].Text, Font, e.Bounds,
                state.ForeColor.IsEmpty ? SystemColors.ControlText : state.ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
            base.OnDrawItem(e);
        }
    }

    public class Guna2VScrollBar : VScrollBar
    {
        public Color FillColor { get => BackColor; set => BackColor = value; }
        public int BorderRadius { get; set; }
        /// <summary>
        /// Never read, so the thumb keeps the system look instead of taking this colour.
        /// </summary>
        public Color ThumbColor { get; set; }
        public bool InUpdate { get; set; }
    }

    /// <summary>
    /// ThemeStyle's colours are written straight into the grid's own styles.
    /// </summary>
    public class Guna2DataGridView : DataGridView
    {
        public Guna2DataGridView() => ThemeStyle = new DataGridViewTheme(this);

        public DataGridViewTheme ThemeStyle { get; }
    }

    public sealed class DataGridViewTheme
    {
        private readonly DataGridView _grid;

        internal DataGridViewTheme(DataGridView grid)
        {
            _grid = grid;
            HeaderStyle = new HeaderStyle(grid);
            RowsStyle = new RowsStyle(grid, alternating: false);
            AlternatingRowsStyle = new RowsStyle(grid, alternating: true);
        }

        public Color BackColor { get => _grid.BackgroundColor; set => _grid.BackgroundColor = value; }
        public Color GridColor { get => _grid.GridColor; set => _grid.GridColor = value; }
        public HeaderStyle HeaderStyle { get; }
        public RowsStyle RowsStyle { get; }
        public RowsStyle AlternatingRowsStyle { get; }
    }

    public sealed class HeaderStyle
    {
        private readonly DataGridView _grid;

        internal HeaderStyle(DataGridView grid) => _grid = grid;

        public Color BackColor { get => _grid.ColumnHeadersDefaultCellStyle.BackColor; set => _grid.ColumnHeadersDefaultCellStyle.BackColor = value; }
        public Color ForeColor { get => _grid.ColumnHeadersDefaultCellStyle.ForeColor; set => _grid.ColumnHeadersDefaultCellStyle.ForeColor = value; }
        public DataGridViewHeaderBorderStyle BorderStyle { get => _grid.ColumnHeadersBorderStyle; set => _grid.ColumnHeadersBorderStyle = value; }
        public int Height { get => _grid.ColumnHeadersHeight; set => _grid.ColumnHeadersHeight = value; }
    }

    /// <summary>
    /// Reads the grid's style on every access, since the program may replace the style object.
    /// </summary>
    public sealed class RowsStyle
    {
        private readonly DataGridView _grid;
        private readonly bool _alternating;

        internal RowsStyle(DataGridView grid, bool alternating)
        {
            _grid = grid;
            _alternating = alternating;
        }

        private DataGridViewCellStyle Style => _alternating ? _grid.AlternatingRowsDefaultCellStyle : _grid.DefaultCellStyle;

        public Color BackColor { get => Style.BackColor; set => Style.BackColor = value; }
        public Color ForeColor { get => Style.ForeColor; set => Style.ForeColor = value; }
        public Color SelectionBackColor { get => Style.SelectionBackColor; set => Style.SelectionBackColor = value; }
        public Color SelectionForeColor { get => Style.SelectionForeColor; set => Style.SelectionForeColor = value; }
        public DataGridViewCellBorderStyle BorderStyle { get => _grid.CellBorderStyle; set => _grid.CellBorderStyle = value; }
    }

    /// <summary>
    /// The forms already set FormBorderStyle.None themselves; this component only holds the
    /// settings, since its shadow and rounded corners are drawing.
    /// </summary>
    public class Guna2BorderlessForm : Component
    {
        public Guna2BorderlessForm(IContainer container) => container.Add(this);

        public ContainerControl? ContainerControl { get; set; }
        public int BorderRadius { get; set; }
        /// <summary>
        /// Stored only, so these forms cannot be resized by dragging their edges, which Guna's
        /// component allows when this is set.
        /// </summary>
        public bool ResizeForm { get; set; }
        public bool TransparentWhileDrag { get; set; }
    }

    /// <summary>
    /// Dragging the target control with the left button moves the form it sits on.
    /// </summary>
    public class Guna2DragControl : Component
    {
        private Control? _target;
        private Point _grabOffset;
        private bool _dragging;

        public Guna2DragControl(IContainer container) => container.Add(this);

        /// <summary>
        /// Ignored in this stub, whereas Guna makes the form partly transparent while it is being
        /// dragged.
        /// </summary>
        public bool TransparentWhileDrag { get; set; }

        public Control? TargetControl
        {
            get => _target;
            set
            {
                if (_target is not null)
                {
                    _target.MouseDown -= Target_MouseDown;
                    _target.MouseMove -= Target_MouseMove;
                    _target.MouseUp -= Target_MouseUp;
                }
                _target = value;
                if (_target is null) return;
                _target.MouseDown += Target_MouseDown;
                _target.MouseMove += Target_MouseMove;
                _target.MouseUp += Target_MouseUp;
            }
        }

        private void Target_MouseDown(object? sender, MouseEventArgs e)
        {
            var form = _target?.FindForm();
            if (e.Button != MouseButtons.Left || form is null) return;
            _dragging = true;
            _grabOffset = new Point(Control.MousePosition.X - form.Left, Control.MousePosition.Y - form.Top);
        }

        private void Target_MouseMove(object? sender, MouseEventArgs e)
        {
            var form = _target?.FindForm();
            if (!_dragging || form is null) return;
            form.Location = new Point(Control.MousePosition.X - _grabOffset.X, Control.MousePosition.Y - _grabOffset.Y);
        }

        private void Target_MouseUp(object? sender, MouseEventArgs e) => _dragging = false;
    }
}

namespace Guna.UI2.WinForms.Enums
{
    public enum ControlBoxType
    {
        MaximizeBox,
        MinimizeBox,
        CloseBox
    }
}
