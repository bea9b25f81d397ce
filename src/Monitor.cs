/*
 * Reads temperature samples for a fixed set of channels from a serial source, shows them as cards
 * and a trend chart, and can record them to a CSV file. The serial reader hands each Sample to a
 * concurrent queue and reports its state through a callback. On every tick the UI timer's Scan
 * drains that queue into the chart and the CSV log, then refreshes each card from the newest
 * sample along with a staleness flag. CsvLog keeps rows in memory under one lock and writes them
 * out when its interval has elapsed or the buffer is large. LineBuffer splits streamed text into
 * lines and drops any line that is too long.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;
namespace TC10 {
/// <summary>
/// c and cj are nullable, so a reading can lack a value; ChannelCard reads c.Value only when status
/// is "ok".
/// </summary>
public sealed class Channel { public int ch { get; set; } public double? c { get; set; } public double? cj { get; set; } public string status { get; set; } public string raw { get; set; } }
internal sealed class ChannelCard : Panel {
 /// <summary>
 /// stale starts true so that a card painted before its first SetReading shows the placeholder.
 /// </summary>
 readonly int index; Channel channel; readonly Font numberFont = new Font("Segoe UI", 21, FontStyle.Bold), compactNumberFont = new Font("Segoe UI", 16, FontStyle.Bold), detailFont = new Font("Segoe UI", 8.5F); bool stale = true;
 public ChannelCard(int channelIndex) { index = channelIndex; DoubleBuffered = true; BackColor = Theme.PanelColor; Dock = DockStyle.Fill; Margin = new Padding(0, 0, 6, 6); }
 public void SetReading(Channel c, bool old) { channel = c; stale = old; Invalidate(); }
 /// <summary>
 /// A number is drawn only for a fresh reading whose status is "ok"; otherwise a dash. The detail
 /// line is "Waiting for data" when stale with no reading, "No fresh data" when stale with a
 /// reading, and otherwise the status text. It is drawn in the channel colour when good, in salmon
 /// for a fresh non-ok status other than "not_detected", and muted in all other cases.
 /// </summary>
 protected override void OnPaint(PaintEventArgs e) { base.OnPaint(e); bool good = !stale && channel != null && channel.status == "ok"; string number = good ? channel.c.Value.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " °C" : "—"; using (var brush = new SolidBrush(good ? Theme.Ink : Theme.Muted)) e.Graphics.DrawString(number, Height < 100 ? compactNumberFont : numberFont, brush, 8, 32); string detail = stale ? (channel == null ? "Waiting for data" : "No fresh data") : Protocol.StatusText(channel.status); var color = good ? Theme.Colors[index] : (!stale && channel != null && channel.status != "not_detected" ? Color.Salmon : Theme.Muted); TextRenderer.DrawText(e.Graphics, detail, detailFont, new Rectangle(11, Height - 22, Width - 20, 19), color, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis); }
 /// <summary>
 /// The card creates these fonts, so it disposes them.
 /// </summary>
 protected override void Dispose(bool disposing) { if (disposing) { numberFont.Dispose(); compactNumberFont.Dispose(); detailFont.Dispose(); } base.Dispose(disposing); }
}
public sealed class CsvLog : IDisposable {
 /// <summary>
 /// rows counts every recorded row, pending ones included; writtenRows counts only those already
 /// written to the file.
 /// </summary>
 readonly Func<long> clockMs; readonly object gate=new object(); StreamWriter writer; string[] names; char delimiter; long rows; long writtenRows; long lastFlushMs; long startedMs; int writeIntervalMs = AppInfo.ScanIntervalMs; readonly StringBuilder pending = new StringBuilder();
 /// <summary>
 /// Converts Stopwatch ticks to milliseconds: with a frequency of 10,000,000, a timestamp of
 /// 25,000,000 gives 2500.
 /// </summary>
 public CsvLog() : this(() => Stopwatch.GetTimestamp() * 1000L / Stopwatch.Frequency) {}
 public CsvLog(Func<long> monotonicClockMs) { clockMs = monotonicClockMs; }
 public long Rows { get { lock(gate) return rows; } }
 public long WrittenRows { get { lock(gate) return writtenRows; } }
 public string Path { get; private set; }
 public bool Active { get { lock(gate) return writer != null; } }
 /// <summary>
 /// Validation runs before the lock. Rows buffered under the old interval are flushed when the
 /// interval changes, so they don't wait out the new one.
 /// </summary>
 public void SetWriteInterval(int intervalMs) { Protocol.ValidateInterval(intervalMs); lock(gate) { if(writer != null && intervalMs!=writeIntervalMs) FlushPending(); writeIntervalMs=intervalMs; } }
 public void FlushIfDue() { lock(gate) if(writer!=null && clockMs()-lastFlushMs>=writeIntervalMs) FlushPending(); }
 /// <summary>
 /// lastFlushMs resets even when nothing is pending, so the next flush becomes due one full
 /// interval after this check.
 /// </summary>
 void FlushPending() { if(pending.Length>0) { writer.Write(pending.ToString()); writer.Flush(); pending.Length=0; writtenRows=rows; } lastFlushMs=clockMs(); }
 public void Start(string path, string[] channelNames, char separator) { lock(gate) {
 if(writer!=null) throw new InvalidOperationException("Recording is already active."); if(channelNames==null || channelNames.Length!=AppInfo.ChannelCount) throw new ArgumentException("Ten channel names are required.");
 // CreateNew makes Start fail if the file already exists. If any step after opening throws, the
 // catch disposes the writer and clears it, so Active stays false.
 writer=new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read), new UTF8Encoding(true)); try { delimiter=separator; names=(string[])channelNames.Clone(); Path=path; rows=writtenRows=0; pending.Length=0; startedMs=lastFlushMs=clockMs();
 // The header has two fixed columns plus three per channel.
 var head=new List<string> { "timestamp","elapsed time" }; for(int i=1;i<=AppInfo.ChannelCount;i++) head.AddRange(new[]{"TC"+i+" name","TC"+i+" status","TC"+i+" temperature"}); writer.WriteLine(FormatFields(head)); writer.Flush();
 } catch { writer.Dispose(); writer=null; throw; } }}
 /// <summary>
 /// Elapsed time comes from the monotonic clock, is clamped at zero, and is written in seconds:
 /// 12345 ms becomes "12.345".
 /// </summary>
 public void Record(Sample s) { lock(gate) { if(writer==null) return; string timestamp=s.ReceivedUtc.ToString("o",System.Globalization.CultureInfo.InvariantCulture); string elapsed=(Math.Max(0,clockMs()-startedMs)/1000.0).ToString("F3",System.Globalization.CultureInfo.InvariantCulture);
 var fields=new List<string> { timestamp, elapsed }; for(int i=0;i<AppInfo.ChannelCount;i++) { var ch=s.channels[i]; fields.Add(SafeName(names[i])); fields.Add(ch.status); fields.Add(Number(ch.c)); } pending.AppendLine(FormatFields(fields)); rows++;
 // A flush also happens once the buffer reaches 4*1024*1024 characters, even before the interval
 // has passed.
 if(clockMs()-lastFlushMs>=writeIntervalMs || pending.Length>=4*1024*1024) FlushPending(); }}
 /// <summary>
 /// A null value becomes an empty field. The invariant culture keeps '.' as the decimal mark, so a
 /// value such as 21.50004 is written "21.5" and never contains a comma.
 /// </summary>
 static string Number(double? x) { return x == null ? "" : x.Value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture); }
 /// <summary>
 /// If the first non-space character is =, +, - or @, an apostrophe is prepended so spreadsheet
 /// programs read the name as text: "-probe" becomes "'-probe".
 /// </summary>
 static string SafeName(string s) { s=s??""; string trimmed=s.TrimStart(); return trimmed.Length>0 && "=+-@".IndexOf(trimmed[0])>=0 ? "'"+s : s; }
 /// <summary>
 /// Fields containing the separator, a quote, CR or LF are quoted with inner quotes doubled, so a"b
 /// becomes "a""b".
 /// </summary>
 public static string Escape(string s, char sep) { return s.IndexOfAny(new[]{sep,'"','\r','\n'})>=0 ? "\"" + s.Replace("\"","\"\"") + "\"" : s; }
 string FormatFields(List<string> fields) { return string.Join(delimiter.ToString(), fields.ConvertAll(x => Escape(x, delimiter)).ToArray()); }
 /// <summary>
 /// writer is cleared and disposed in finally, so the log ends up inactive even if the final flush
 /// throws.
 /// </summary>
 public void Dispose() { lock(gate) { if(writer==null) return; var current=writer; try { FlushPending(); } finally { writer=null; current.Dispose(); } }}
}
public sealed class LineBuffer {
 readonly StringBuilder pending=new StringBuilder(); public int Rejected { get; private set; } bool overflow;
 /// <summary>
 /// A partial line carries over between Feed calls and a trailing '\r' is removed. When a line
 /// reaches 8192 characters it is discarded, Rejected is incremented, and the remaining characters
 /// up to the next '\n' are ignored without calling receive.
 /// </summary>
 public void Feed(string chunk, Action<string> receive) { foreach(char c in chunk) { if(c=='\n') { if(!overflow) receive(pending.ToString().TrimEnd('\r')); pending.Length=0; overflow=false; } else if(!overflow) { if(pending.Length>=8192) { pending.Length=0; overflow=true; Rejected++; } else pending.Append(c);} } }
}
internal sealed class MainForm : Form {
 /// <summary>
 /// The timer is the Windows Forms timer, so Scan runs on the UI thread. The queue is the only path
 /// by which samples reach the UI.
 /// </summary>
 readonly string dir; readonly AppSettings settings; readonly ChannelCard[] cards = new ChannelCard[AppInfo.ChannelCount]; readonly TrendChart chart = new TrendChart { Dock = DockStyle.Fill }; readonly CsvLog csv = new CsvLog(); readonly ConcurrentQueue<Sample> queue = new ConcurrentQueue<Sample>(); readonly Timer timer = new Timer { Interval = AppInfo.ScanIntervalMs };
 readonly ComboBox portBox = new ComboBox { Width = 180 }; readonly Button connectButton = new Button { Text = "Connect", AutoSize = true }, recordButton = new Button { Text = "Record", AutoSize = true }; readonly Label statusLabel = new Label { Dock = DockStyle.Bottom, Height = 24, Padding = new Padding(8, 4, 8, 0) };
 /// <summary>
 /// connection is written by the reader's status callback and read by Scan.
 /// </summary>
 SerialReader reader; Sample newest; volatile string connection = "Disconnected";
 public MainForm() {
  dir = AppSettings.GetDirectory(Application.StartupPath); settings = AppSettings.Load(dir, Application.StartupPath);
  Text = AppInfo.Name + " " + AppInfo.Version; BackColor = Theme.Background; ForeColor = Theme.Ink; ClientSize = new Size(1180, 780);
  var grid = new TableLayoutPanel { Dock = DockStyle.Top, Height = 250, ColumnCount = 5, RowCount = 2, Padding = new Padding(8, 8, 2, 2) };
  for (int i = 0; i < 5; i++) grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 20)); for (int i = 0; i < 2; i++) grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
  // n is copied for the handlers below, so each one refers to its own channel.
  for (int i = 0; i < cards.Length; i++) { int n = i; var card = cards[i] = new ChannelCard(i);
   var check = new CheckBox { Checked = true, BackColor = Theme.Colors[i], Bounds = new Rectangle(8, 8, 16, 16) }; check.CheckedChanged += (o, e) => { chart.VisibleChannels[n] = check.Checked; chart.Invalidate(); };
   // Every edit saves the settings immediately.
   var name = new TextBox { Text = settings.ChannelNames[i], MaxLength = 40, Bounds = new Rectangle(30, 6, 160, 20), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, BorderStyle = BorderStyle.None, BackColor = Theme.PanelColor, ForeColor = Theme.Ink }; name.TextChanged += (o, e) => { settings.ChannelNames[n] = name.Text; settings.Save(dir); };
   card.Controls.Add(check); card.Controls.Add(name); grid.Controls.Add(card, i % 5, i / 5); }
  portBox.Items.AddRange(SerialPort.GetPortNames()); if (portBox.Items.Count > 0) portBox.SelectedIndex = 0;
  // Window sizes are in seconds and labelled in minutes, so 300 is shown as "5 min".
  int[] windows = { 60, 300, 600, 1800 }; var windowBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 }; foreach (int w in windows) windowBox.Items.Add(w / 60 + " min"); windowBox.SelectedIndex = Array.IndexOf(windows, chart.WindowSeconds); windowBox.SelectedIndexChanged += (o, e) => { chart.WindowSeconds = windows[windowBox.SelectedIndex]; chart.Invalidate(); };
  // A new interval is saved and also applied to a log that is already recording.
  var intervalBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 80 }; foreach (int ms in AppInfo.SaveIntervalsMs) intervalBox.Items.Add(Protocol.IntervalLabel(ms)); intervalBox.SelectedIndex = Array.IndexOf(AppInfo.SaveIntervalsMs, settings.SaveIntervalMs); intervalBox.SelectedIndexChanged += (o, e) => { settings.SaveIntervalMs = AppInfo.SaveIntervalsMs[intervalBox.SelectedIndex]; settings.Save(dir); csv.SetWriteInterval(settings.SaveIntervalMs); };
  var licenseButton = new Button { Text = "License", AutoSize = true }; licenseButton.Click += (o, e) => MessageBox.Show(this, LicenseInfo.Text, LicenseInfo.Heading);
  connectButton.Click += (o, e) => ToggleConnection(); recordButton.Click += (o, e) => ToggleRecording();
  var bar = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(6, 6, 6, 0) };
  bar.Controls.AddRange(new Control[] { Caption("Port"), portBox, connectButton, Caption("Chart"), windowBox, Caption("CSV save interval"), intervalBox, recordButton, licenseButton });
  // The Fill-docked chart is added first, so it gets the space left by the top and bottom docked
  // controls.
  Controls.Add(chart); Controls.Add(grid); Controls.Add(bar); Controls.Add(statusLabel);
  // Scan runs once right away, so the cards and status bar are filled before the first tick.
  timer.Tick += (o, e) => Scan(); timer.Start(); Scan();
 }
 static Label Caption(string text) { return new Label { Text = text, AutoSize = true, Margin = new Padding(8, 8, 0, 0) }; }
 void ToggleConnection() {
  if (reader != null) { reader.Dispose(); reader = null; connection = "Disconnected"; connectButton.Text = "Connect"; return; }
  // The chart is cleared on each connect, so it starts empty for the new session.
  chart.Clear(); reader = new SerialReader(portBox.Text.Trim(), queue.Enqueue, s => connection = s); connectButton.Text = "Disconnect";
 }
 void ToggleRecording() {
  if (csv.Active) { csv.Dispose(); recordButton.Text = "Record"; return; }
  // The file name has a resolution of one second. Because of CreateNew, a second start within the
  // same second fails and its message is shown in the dialog.
  try { csv.SetWriteInterval(settings.SaveIntervalMs); csv.Start(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "TC10 " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ".csv"), settings.ChannelNames, ','); recordButton.Text = "Stop"; }
  catch (Exception ex) { MessageBox.Show(this, ex.Message, AppInfo.Name, MessageBoxButtons.OK, MessageBoxIcon.Error); }
 }
 void Scan() {
  Sample s; while (queue.TryDequeue(out s)) { chart.Add(s); csv.Record(s); newest = s; }
  // The display is stale when disconnected, when no sample has arrived yet, or when
  // Protocol.IsInputFresh rejects the reader's last input time.
  bool stale = reader == null || newest == null || !Protocol.IsInputFresh(reader.LastInputUtc, DateTime.UtcNow);
  // newest survives a disconnect, so the cards keep the last values but mark them as stale.
  for (int i = 0; i < cards.Length; i++) cards[i].SetReading(newest == null ? null : newest.channels[i], stale);
  // FlushIfDue runs every tick, so buffered rows are written even when no new sample arrives.
  csv.FlushIfDue(); chart.Invalidate();
  statusLabel.Text = connection + (csv.Active ? " · Recording " + csv.Path + " · " + csv.Rows + " rows" : "");
 }
 /// <summary>
 /// The timer stops first, so Scan can't run while the reader and log are being disposed.
 /// </summary>
 protected override void OnFormClosed(FormClosedEventArgs e) { timer.Stop(); if (reader != null) reader.Dispose(); csv.Dispose(); base.OnFormClosed(e); }
}
/// <summary>
/// Windows Forms needs the single-threaded apartment on its UI thread.
/// </summary>
static class Program { [STAThread] static void Main() { Application.EnableVisualStyles(); Application.Run(new MainForm()); } }
}
