/*
 * Draws recent samples as one colored trace per visible channel. Add keeps a rolling history;
 * OnPaint takes samples within WindowSeconds of the newest, scales both axes to them, draws the
 * grid and labels, then the traces, breaking a trace where a reading is missing or
 * Protocol.CanJoinSamples refuses the join.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Forms;
namespace TC10 {
 static class Theme {
  public static readonly Color Background=Color.FromArgb(20,26,34),PanelColor=Color.FromArgb(29,37,47),Ink=Color.FromArgb(232,238,244),Muted=Color.FromArgb(156,174,191),Accent=Color.FromArgb(90,222,181);
  public static readonly Color[] Colors={Accent,Color.FromArgb(98,183,250),Color.FromArgb(255,196,100),Color.FromArgb(229,139,224),Color.FromArgb(245,139,120),Color.FromArgb(154,183,255),Color.FromArgb(223,212,127),Color.FromArgb(113,216,231),Color.FromArgb(189,224,137),Color.FromArgb(255,159,195)};
 }
 sealed class TrendChart:Control {
  readonly List<Sample> samples=new List<Sample>();
  public readonly bool[] VisibleChannels=Enumerable.Repeat(true,AppInfo.ChannelCount).ToArray();
  public int WindowSeconds=300;
  public TrendChart(){DoubleBuffered=true;BackColor=Theme.PanelColor;}
  /// <summary>
  /// History is cut to 30 minutes before the newest sample and to 20000 entries; only a leading run
  /// of old samples is removed, so samples must arrive in time order.
  /// </summary>
  public void Add(Sample s){samples.Add(s);var old=s.ReceivedUtc.AddMinutes(-30);int i=0;while(i<samples.Count && samples[i].ReceivedUtc<old)i++;if(i>0)samples.RemoveRange(0,i);if(samples.Count>20000)samples.RemoveRange(0,samples.Count-20000);}
  public void Clear(){samples.Clear();Invalidate();}
  protected override void OnPaint(PaintEventArgs e){
   base.OnPaint(e);var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;
   var plot=new Rectangle(53,24,Math.Max(1,Width-69),Math.Max(1,Height-62));
   DateTime end=samples.Count==0?DateTime.UtcNow:samples[samples.Count-1].ReceivedUtc;var start=end.AddSeconds(-WindowSeconds);
   var values=samples.Where(s=>s.ReceivedUtc>=start).ToList();
   double min=double.PositiveInfinity,max=double.NegativeInfinity;
   foreach(var s in values)for(int ch=0;ch<AppInfo.ChannelCount;ch++)if(VisibleChannels[ch] && s.channels[ch].c.HasValue){var v=s.channels[ch].c.Value;min=Math.Min(min,v);max=Math.Max(max,v);}
   bool hasData=!double.IsPositiveInfinity(min);if(!hasData){min=0;max=100;}
   // Padding is 12% of the range but at least 2: readings from 20 to 30 give an axis from 18 to
   // 32, labelled 32, 28.5, 25, 21.5, 18.
   double pad=Math.Max(2,(max-min)*.12);min-=pad;max+=pad;
   using(var grid=new Pen(Color.FromArgb(51,65,78)))using(var txt=new SolidBrush(Theme.Muted)){
    g.DrawString("°C",Font,txt,2,0);
    for(int i=0;i<=4;i++){float y=plot.Top+plot.Height*i/4f;g.DrawLine(grid,plot.Left,y,plot.Right,y);g.DrawString((max-(max-min)*i/4).ToString("0.#"),Font,txt,0,y-8);}
    // With 300 seconds the labels read −300s, −225s, −150s, −75s and now.
    for(int i=0;i<=4;i++){float x=plot.Left+plot.Width*i/4f;string label=i==4?"now":"−"+WindowSeconds*(4-i)/4+"s";g.DrawString(label,Font,txt,x-16,plot.Bottom+12);}
    if(!hasData){string message="Waiting for temperature readings";SizeF size=g.MeasureString(message,Font);g.DrawString(message,Font,txt,plot.Left+(plot.Width-size.Width)/2,plot.Top+plot.Height/2);} 
   }
   var state=g.Save();g.SetClip(plot);
   for(int ch=0;ch<AppInfo.ChannelCount;ch++) if(VisibleChannels[ch]){
    PointF? last=null;Sample lastSample=null;using(var pen=new Pen(Theme.Colors[ch],2))using(var brush=new SolidBrush(Theme.Colors[ch])){
     foreach(var s in values){
      // A missing reading breaks the trace so the next point starts afresh.
      if(!s.channels[ch].c.HasValue){last=null;lastSample=null;continue;}
      var p=new PointF(plot.Left+(float)((s.ReceivedUtc-start).TotalSeconds/WindowSeconds*plot.Width),plot.Bottom-(float)(((s.channels[ch].c.Value-min)/(max-min))*plot.Height));
      // Points that cannot join the previous one are drawn as small dots, so isolated readings
      // stay visible.
      if(last.HasValue && lastSample!=null && Protocol.CanJoinSamples(lastSample,s))g.DrawLine(pen,last.Value,p);else g.FillEllipse(brush,p.X-2,p.Y-2,4,4);last=p;lastSample=s;
     }
    }
   }
   g.Restore(state);
  }
 }
}
