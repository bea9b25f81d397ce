/*
 * Validates JSON sample lines from the serial device and turns statuses and intervals into display
 * text. SerialReader's background thread opens the port, feeds incoming text to a LineBuffer,
 * parses each line, drops repeats and flags gaps before calling onSample; connection changes go to
 * onStatus, also on that thread. CanJoinSamples uses the gap flag, device, boot and timing to
 * decide whether two samples form one continuous trace.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using System.Web.Script.Serialization;

namespace TC10 {
 public static class Protocol {
  public static readonly int[] SupportedIntervalsMs=AppInfo.SaveIntervalsMs;
  public static void ValidateInterval(int intervalMs){if(Array.IndexOf(SupportedIntervalsMs,intervalMs)<0)throw new ArgumentOutOfRangeException("intervalMs");}
  /// <summary>
  /// 500 gives "500 ms", 5000 gives "5 sec" and 60000 gives "1 min".
  /// </summary>
  public static string IntervalLabel(int intervalMs){ValidateInterval(intervalMs);return intervalMs>=1000?(intervalMs==60000?"1 min":(intervalMs/1000)+" sec"):intervalMs+" ms";}

  /// <summary>
  /// MinValue means nothing received yet, which LastInputUtc returns before the first sample.
  /// </summary>
  public static bool IsInputFresh(DateTime receivedUtc,DateTime nowUtc){return receivedUtc!=DateTime.MinValue && (nowUtc-receivedUtc).TotalMilliseconds<=2000;}
  public static bool CanJoinSamples(Sample previous,Sample next){
   double elapsedMs=(next.ReceivedUtc-previous.ReceivedUtc).TotalMilliseconds;
   // The allowed gap is the larger of 2000 ms and 1.5 periods: a 5000 ms period allows 7500 ms, a
   // 1000 ms period still allows 2000 ms.
   double allowedMs=Math.Max(2000,Math.Max(previous.period_ms,next.period_ms)*1.5);
   return !next.GapBefore && next.device==previous.device && next.boot==previous.boot && elapsedMs>=0 && elapsedMs<=allowedMs;
  }
  public static bool TryParse(string line,out Sample sample){
   sample=null;
   if(line==null || line.Length>8192 || !line.TrimStart().StartsWith("{"))return false;
   try{
    var s=new JavaScriptSerializer().Deserialize<Sample>(line);
    if(s==null || s.type!="sample" || s.protocol!=1 || s.channels==null || s.channels.Length!=AppInfo.ChannelCount || string.IsNullOrEmpty(s.device) || string.IsNullOrEmpty(s.boot) || s.seq<0 || s.uptime_ms<0 || s.period_ms<100 || s.period_ms>10000)return false;
    // Each entry must sit at its own index (ch 1 to 10), and a temperature must be present exactly
    // when status is "ok".
    for(int i=0;i<AppInfo.ChannelCount;i++){var c=s.channels[i];if(c==null || c.ch!=i+1 || !ValidStatus(c.status) || !Finite(c.c) || !Finite(c.cj) || (c.status=="ok")!=c.c.HasValue || (c.c.HasValue && (c.c<-2048.0 || c.c>2047.75)) || (c.cj.HasValue && (c.cj<-128.0 || c.cj>127.9375)))return false;}
    s.ReceivedUtc=DateTime.UtcNow;sample=s;return true;
   }catch(ArgumentException){return false;}catch(InvalidOperationException){return false;}catch(FormatException){return false;}catch(OverflowException){return false;}
  }
  static bool Finite(double? value){return !value.HasValue || (!double.IsNaN(value.Value) && !double.IsInfinity(value.Value));}
  static bool ValidStatus(string status){
   if(status=="ok"||status=="not_detected"||status=="bus_low"||status=="invalid_frame"||status=="io_error")return true;
   if(string.IsNullOrEmpty(status))return false;
   // Combined faults must list open, short_gnd, short_vcc in that order without repeats:
   // "open+short_vcc" passes, while "short_gnd+open" or an unknown part fails because its value is
   // not above the previous one.
   int last=0;foreach(var part in status.Split('+')){int value=part=="open"?1:part=="short_gnd"?2:part=="short_vcc"?4:0;if(value<=last)return false;last=value;}
   return true;
  }
  public static string StatusText(string status){
   // Combined faults map part by part, so "open+short_gnd" becomes "Probe disconnected / Short to
   // ground"; null shows "Waiting".
   switch(status){case "ok":return "Live";case "not_detected":return "No sensor detected";case "bus_low":return "Check sensor connection";case "invalid_frame":case "io_error":return "Sensor error";default:return (status ?? "Waiting").Replace("open","Probe disconnected").Replace("short_gnd","Short to ground").Replace("short_vcc","Short to supply").Replace("+"," / ");}}  
 }
 public sealed class Sample {
  [ScriptIgnore]public DateTime ReceivedUtc;
  [ScriptIgnore]public bool GapBefore;
  public string type{get;set;}
  public int protocol{get;set;}
  public string firmware{get;set;}
  public string device{get;set;}
  public string boot{get;set;}
  public long seq{get;set;}
  public long uptime_ms{get;set;}
  public int period_ms{get;set;}
  public Channel[] channels{get;set;}
 }
 public sealed class SerialReader:IDisposable {
  readonly string portName;readonly Action<Sample> receive;readonly Action<string> status;
  readonly Thread thread;readonly ManualResetEvent stop=new ManualResetEvent(false);
  /// <summary>
  /// lastInputTicks is written on the reader thread and read from others, hence Interlocked; zero
  /// ticks means no input yet.
  /// </summary>
  volatile bool stopping;long lastInputTicks;
  public DateTime LastInputUtc{get{return new DateTime(Interlocked.Read(ref lastInputTicks),DateTimeKind.Utc);}}
  public SerialReader(string port,Action<Sample> onSample,Action<string> onStatus){portName=port;receive=onSample;status=onStatus;thread=new Thread(Run);thread.IsBackground=true;thread.Start();}
  void Run(){
   // Kept across reconnects, so lines repeated after a reconnect are still dropped.
   string lastBoot=null,lastDevice=null;long lastSequence=-1;
   while(!stopping){
    try{
     using(var port=new SerialPort(portName,115200,Parity.None,8,StopBits.One)){
      port.ReadTimeout=200;port.WriteTimeout=1000;port.DtrEnable=true;port.RtsEnable=true;port.ReadBufferSize=32768;port.Open();port.DiscardInBuffer();status("Connecting...");
      var lines=new LineBuffer();var fresh=Stopwatch.StartNew();bool announced=false;
      Action<string> deliver=line=>{
       Sample s;if(!Protocol.TryParse(line,out s))return;
       // Within one device and boot, a sequence number not above the last one is a duplicate or
       // stale line.
       if(s.device==lastDevice&&s.boot==lastBoot&&s.seq<=lastSequence)return;
       // A gap is flagged on each connection's first sample, on a new device or boot, or when a
       // sequence number was skipped.
       s.GapBefore=!announced||s.device!=lastDevice||s.boot!=lastBoot||s.seq!=lastSequence+1;
       lastDevice=s.device;lastBoot=s.boot;lastSequence=s.seq;
       Interlocked.Exchange(ref lastInputTicks,s.ReceivedUtc.Ticks);fresh.Restart();
       if(!announced){status("Connected");announced=true;}
       receive(s);
      };
      var buffer=new char[4096];
      while(!stopping){
       try{int n=port.Read(buffer,0,buffer.Length);lines.Feed(new string(buffer,0,n),deliver);}catch(TimeoutException){}
       // Five seconds without a valid sample counts as a lost connection: the exception closes the
       // port and the outer loop retries.
       if(fresh.ElapsedMilliseconds>5000)throw new TimeoutException("No valid temperature data for 5 seconds");
      }
     }
    }catch(Exception ex){if(!stopping)status(ex is UnauthorizedAccessException?"Device busy. Close other serial monitors.":"Connection lost · Reconnecting...");}
    // Waiting on the event lets Dispose cut the two-second retry delay short.
    if(!stopping) stop.WaitOne(2000);
   }
  }
  /// <summary>
  /// The event is disposed only if the thread ends within 1.5 seconds, since a running thread may
  /// still wait on it.
  /// </summary>
  public void Dispose(){stopping=true;stop.Set();if(thread.Join(1500))stop.Dispose();}
 }
}
