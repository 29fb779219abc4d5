/*
 * Paints a daily traffic line chart. Each entry in Daily is plotted as its upload plus download
 * bytes, scaled against the busiest day, with size-labelled gridlines and date ticks. Painting
 * reads Available and Daily every time. Until both are set, only a placeholder message is drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
namespace SolriRix {
    internal sealed class Graph: Control {
        internal bool Available;
        internal List<Dictionary<string,object>> Daily = new List<Dictionary<string,object>> ();
        internal Graph() {
            DoubleBuffered = true;
            BackColor = Color.FromArgb(25,27,43);
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e); e.Graphics.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            var muted=Color.FromArgb(156,163,187); TextRenderer.DrawText(e.Graphics,"Трафик по дням",new Font("Segoe UI",12,FontStyle.Bold),new Point(20,15),Color.White);
            TextRenderer.DrawText(e.Graphics,"Отправлено + получено · даты по Москве",Font,new Point(20,43),muted);
            if(!Available||Daily.Count==0){TextRenderer.DrawText(e.Graphics,"Статистика пока недоступна",Font,new Rectangle(0,70,Width,Height-70),muted,TextFormatFlags.HorizontalCenter|TextFormatFlags.VerticalCenter);return;}
            // max starts at 1 so all-zero days never divide by zero, and the plot area never
            // shrinks below 40 by 40 pixels.
            var r=new Rectangle(79,88,Math.Max(40,Width-109),Math.Max(40,Height-125)); decimal max=1; foreach(var p in Daily) max=Math.Max(max,Data.Bytes(p,"uploadBytes")+Data.Bytes(p,"downloadBytes"));
            using (var grid=new Pen(Color.FromArgb(47,51,70))) {
                // Four gridlines split the height into thirds and are labelled top to bottom with
                // max, two thirds, one third and zero. For example, a max of 300 gives 300, 200,
                // 100 and 0.
                for(int i=0;i<4;i++){int y=r.Top+i*r.Height/3;e.Graphics.DrawLine(grid,r.Left,y,r.Right,y);TextRenderer.DrawText(e.Graphics,Data.Size(max*(3-i)/3m),new Font("Segoe UI",8),new Rectangle(2,y-8,70,20),muted,TextFormatFlags.Right);}
            }
            var pts=new PointF[Daily.Count];
            // A single day is centred to avoid dividing by Count minus 1, which would be zero.
            for(int i=0;i<Daily.Count;i++){decimal v=Data.Bytes(Daily[i],"uploadBytes")+Data.Bytes(Daily[i],"downloadBytes");pts[i]=new PointF(r.Left+(Daily.Count==1?r.Width/2f:i*r.Width/(float)(Daily.Count-1)),r.Bottom-(float)(v/max)*r.Height);}
            using(var p=new Pen(Color.FromArgb(114,224,186),3)){if(pts.Length>1)e.Graphics.DrawLines(p,pts);else e.Graphics.DrawEllipse(p,pts[0].X-2,pts[0].Y-2,4,4);}
            using(var b=new SolidBrush(Color.FromArgb(114,224,186))) foreach(var pt in pts)e.Graphics.FillEllipse(b,pt.X-2,pt.Y-2,4,4);
            // Steps by Count/6, so 20 days label every third day. Dates that fail to parse get an
            // empty label.
            for(int i=0;i<Daily.Count;i+=Math.Max(1,Daily.Count/6)){DateTime d;string s=DateTime.TryParse(Data.S(Daily[i],"date",""),out d)?d.ToString("dd.MM"):"";TextRenderer.DrawText(e.Graphics,s,new Font("Segoe UI",8),new Point((int)pts[i].X-15,r.Bottom+11),muted);}
        }
    }
}
