/*
 * Supplies a shared colour palette and factory helpers that give Companion windows a consistent
 * WinForms look. A form calls SetUp, builds its content from Grid or Stack tables filled row by
 * row with AddRow (often inside Cards), and wraps that content in Scroller. It then passes body
 * and footer to AttachFrame. AttachFrame stacks a coloured header, the body and the footer, and on
 * the first Shown event resizes the window to fit its content on screen.
 */
namespace LorreTor;

internal static class CompanionTheme
{
    public static readonly Color Background = Color.FromArgb(239, 246, 250);

    public static readonly Color Surface = Color.White;

    public static readonly Color Header = Color.FromArgb(0, 120, 200);

    public static readonly Color Accent = Color.FromArgb(0, 110, 183);

    public static readonly Color Border = Color.FromArgb(210, 225, 235);

    public static readonly Color Ink = Color.FromArgb(22, 38, 55);

    public static readonly Color Muted = Color.FromArgb(70, 93, 114);

    public static void SetUp(Form form, Size clientSize, Size minimumSize)
    {
        form.AutoScaleMode = AutoScaleMode.Dpi;
        form.AutoScaleDimensions = new SizeF(96F, 96F);
        form.Font = new Font("Segoe UI", 10F);
        form.BackColor = Background;
        form.ForeColor = Ink;
        form.ClientSize = clientSize;
        form.MinimumSize = minimumSize;
    }

    public static TableLayoutPanel Grid(params ColumnStyle[] columns)
    {
        var table = new TableLayoutPanel
        {
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            ColumnCount = columns.Length,
            Dock = DockStyle.Top,
            Margin = Padding.Empty,
        };

        foreach (var column in columns) table.ColumnStyles.Add(column);
        return table;
    }

    public static TableLayoutPanel Stack() => Grid(new ColumnStyle(SizeType.Percent, 100F));

    public static void AddRow(TableLayoutPanel table, params Control[] controls)
    {
        // The post-increment returns the old count as the new row's index. On an empty table the
        // controls go into row 0 and RowCount becomes 1. The i-th control goes into column i.
        int row = table.RowCount++;
        table.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        for (int column = 0; column < controls.Length; column++)
            table.Controls.Add(controls[column], column, row);
    }

    public static TableLayoutPanel Card()
    {
        var card = Stack();
        card.BackColor = Surface;
        card.Padding = new Padding(16, 12, 16, 12);
        card.Margin = new Padding(0, 0, 0, 12);
        card.Paint += (_, e) =>
        {
            // Painting is skipped while the card has no area. Width - 1 and Height - 1 are used
            // because DrawRectangle covers one pixel more than its size, which would clip the
            // right and bottom edges.
            if (card.Width < 1 || card.Height < 1) return;
            using var pen = new Pen(Border);
            e.Graphics.DrawRectangle(pen, 0, 0, card.Width - 1, card.Height - 1);
        };
        return card;
    }

    public static Label Text(string text, Color? color = null) => new()
    {
        Text = text,
        AutoSize = true,
        ForeColor = color ?? Ink,
        Anchor = AnchorStyles.Left,
        Margin = new Padding(0, 4, 8, 4),
    };

    public static Label Heading(string title) => new()
    {
        Text = title,
        AutoSize = true,
        Font = new Font("Segoe UI Semibold", 12F),
        ForeColor = Ink,
        Anchor = AnchorStyles.Left,
        Margin = new Padding(0, 3, 8, 5),
    };

    public static Button Action(string text, bool primary = false)
    {
        var button = new Button
        {
            Text = text,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            MinimumSize = new Size(0, 32),
            Padding = new Padding(12, 1, 12, 1),
            Margin = new Padding(0, 2, 0, 2),
            Anchor = AnchorStyles.Right,
        };
        button.FlatStyle = FlatStyle.Flat;
        button.BackColor = primary ? Accent : Surface;
        button.ForeColor = primary ? Color.White : Accent;
        button.UseVisualStyleBackColor = false;
        button.Cursor = Cursors.Hand;
        button.FlatAppearance.BorderColor = primary ? Accent : Border;
        button.FlatAppearance.MouseOverBackColor = primary
            ? Color.FromArgb(0, 91, 153)
            : Background;
        return button;
    }

    public static ComboBox Dropdown(string name)
    {
        var selector = new ComboBox
        {
            AccessibleName = name,
            DropDownStyle = ComboBoxStyle.DropDownList,
            Anchor = AnchorStyles.Left | AnchorStyles.Right,
            Margin = new Padding(0, 4, 10, 4),
        };
        // Long options need the full width when the list opens;
        // the closed selector still fits the card.
        selector.DropDown += (_, _) =>
        {
            // Items are measured each time the list opens, so items added after creation are
            // counted. DefaultIfEmpty makes an empty list give 0 instead of Max throwing. With a
            // 200-pixel box, a 260-pixel longest item and a 17-pixel scroll bar, the list opens
            // 277 pixels wide.
            int width = selector.Items
                .Cast<object?>()
                .Select(item => TextRenderer.MeasureText(
                    selector.GetItemText(item),
                    selector.Font).Width)
                .DefaultIfEmpty()
                .Max();
            selector.DropDownWidth = Math.Max(
                selector.Width,
                width + SystemInformation.VerticalScrollBarWidth);
        };
        return selector;
    }

    public static TextBox Input(string name, string text) => new()
    {
        AccessibleName = name,
        Text = text,
        Anchor = AnchorStyles.Left | AnchorStyles.Right,
        Margin = new Padding(0, 4, 8, 4),
    };

    public static Panel Scroller(Control contents)
    {
        // The content is the panel's only child. AttachFrame reads body.Controls[0] as this
        // content when it sizes the window.
        var scroller = new Panel { AutoScroll = true, Dock = DockStyle.Fill, Margin = Padding.Empty, Padding = new Padding(16, 14, 16, 2) };
        scroller.Controls.Add(contents);
        return scroller;
    }

    public static void AttachFrame(
        Form form, string title, Panel body, TableLayoutPanel footer, string detail)
    {
        var header = Grid(
            new ColumnStyle(SizeType.Percent, 100F),
            new ColumnStyle(SizeType.AutoSize));
        header.BackColor = Header;
        header.Padding = new Padding(18, 10, 18, 10);

        var heading = Heading(title);
        heading.Font = new Font("Segoe UI Semibold", 16F);
        heading.ForeColor = Color.White;
        var subtitle = Text(detail, Color.White);
        subtitle.Margin = Padding.Empty;
        AddRow(header, heading, subtitle);

        var page = Stack();
        page.Dock = DockStyle.Fill;
        page.AutoSize = false;
        AddRow(page, header);
        AddRow(page, body);
        AddRow(page, footer);
        // AddRow auto-sizes every row. Switching row 1 to 100 percent gives the body all the
        // height left after the header and footer, and the Scroller scrolls whatever does not fit.
        page.RowStyles[1] = new RowStyle(SizeType.Percent, 100F);
        form.Controls.Add(page);
        form.Shown += (_, _) =>
        {
            var work = Screen.FromControl(form).WorkingArea;
            // This is the height needed to show everything without scrolling: header, footer, the
            // body's content, the body's padding, and the window's border and title bar (Height
            // minus ClientSize.Height).
            int chrome = header.Height +
                         footer.Height +
                         body.Controls[0].Height +
                         body.Padding.Vertical +
                         form.Height -
                         form.ClientSize.Height;
            int width = Math.Min(form.Width, work.Width);
            // Height is at least MinimumSize.Height and at most the working area; width only
            // shrinks to fit the screen. For example, a 700-high window that needs 900 on an
            // 800-high area becomes 800 high. Its top moves up 50 to keep the centre, and Clamp
            // then keeps it fully on screen.
            int height = Math.Min(Math.Max(form.MinimumSize.Height, chrome), work.Height);
            int left = form.Left + (form.Width - width) / 2;
            int top = form.Top + (form.Height - height) / 2;
            form.Bounds = new Rectangle(
                Math.Clamp(left, work.Left, work.Right - width),
                Math.Clamp(top, work.Top, work.Bottom - height),
                width,
                height);
        };
    }
}
