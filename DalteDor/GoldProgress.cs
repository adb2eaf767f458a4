using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace DalteDor {
/// <summary>
/// The window's progress bar: gold on a dark rounded track. Continuous fills to Value, Marquee
/// moves a gold segment along the track.
/// </summary>
sealed class GoldProgress : ProgressBar {
    readonly Timer marquee=new Timer{Interval=30};
    int offset;

    public GoldProgress(){
        SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer|ControlStyles.SupportsTransparentBackColor,true);
        BackColor=Color.Transparent;
        marquee.Tick += delegate { if(Style==ProgressBarStyle.Marquee){ offset=(offset+6)%(Width+Width/4); Invalidate(); } };
        marquee.Start();
    }
    protected override void OnPaint(PaintEventArgs e){
        // The background is painted again first, since Mono draws its own bar before OnPaint.
        base.OnPaintBackground(e); Graphics g=e.Graphics; g.SmoothingMode=SmoothingMode.AntiAlias;
        Rectangle track=new Rectangle(0,0,Width-1,Height-1);
        using(GraphicsPath p=ThemeButton.Shape(track,6)) using(SolidBrush b=new SolidBrush(Color.FromArgb(210,5,15,23))) using(Pen border=new Pen(Color.FromArgb(140,190,161,108))) { g.FillPath(b,p); g.DrawPath(border,p); }
        Rectangle fill=Style==ProgressBarStyle.Marquee?new Rectangle(offset-Width/4,0,Width/4,Height-1):new Rectangle(0,0,(Width-1)*(Value-Minimum)/System.Math.Max(1,Maximum-Minimum),Height-1);
        fill.Intersect(track);
        if(fill.Width>=12)
            using(GraphicsPath p=ThemeButton.Shape(fill,6)) using(LinearGradientBrush gold=new LinearGradientBrush(track,Color.FromArgb(240,214,160),Color.FromArgb(190,150,86),90)) g.FillPath(gold,p);
    }
    protected override void Dispose(bool disposing){
        if(disposing) marquee.Dispose();
        base.Dispose(disposing);
    }
}
}
