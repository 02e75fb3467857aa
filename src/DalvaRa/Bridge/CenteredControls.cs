using System.ComponentModel;
using System.Drawing.Drawing2D;

namespace DalvaRa.Bridge;

/// <summary>
/// شارة حالة على شكل كبسولة ملونة، نصها في المنتصف وعرضها يتبع النص.
/// </summary>
public sealed class CenteredPillBadge : Control
{
    private Color _pillColor;

    public CenteredPillBadge(string text, Color pillColor, Color foreColor, int height)
    {
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
                 ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
        _pillColor = pillColor;
        ForeColor = foreColor;
        BackColor = Color.Transparent;
        Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        Height = height;
        Text = text;
    }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color PillColor
    {
        get => _pillColor;
        set
        {
            _pillColor = value;
            Invalidate();
        }
    }

    protected override void OnTextChanged(EventArgs e)
    {
        Width = TextRenderer.MeasureText(Text, Font).Width + Height;
        Invalidate();
        base.OnTextChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        using (var path = new GraphicsPath())
        using (var brush = new SolidBrush(_pillColor))
        {
            var diameter = Height - 1;
            path.AddArc(0, 0, diameter, diameter, 90, 180);
            path.AddArc(Width - 1 - diameter, 0, diameter, diameter, 270, 180);
            path.CloseFigure();
            e.Graphics.FillPath(brush, path);
        }

        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, ForeColor,
            TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
    }
}

/// <summary>
/// زر لوحة المتابعة: مسطح وملون ونصه في المنتصف، وعرضه يتبع النص.
/// </summary>
public sealed class CenteredButton : Button
{
    public CenteredButton(string text, Color backColor, Color foreColor, int height)
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        BackColor = backColor;
        ForeColor = foreColor;
        Font = new Font("Segoe UI", 9f, FontStyle.Bold);
        TextAlign = ContentAlignment.MiddleCenter;
        Cursor = Cursors.Hand;
        Margin = new Padding(4, 0, 4, 0);
        Height = height;
        Text = text;
    }

    protected override void OnTextChanged(EventArgs e)
    {
        Width = TextRenderer.MeasureText(Text, Font).Width + 28;
        base.OnTextChanged(e);
    }
}
