/*
 * Tests the TC10 program's sample protocol parsing, CSV logging, settings files, main window and
 * serial reading with xUnit. The protocol tests build one valid sample line and change it by
 * string replacement to probe each parse rule, and the other test classes reuse the
 * ProtocolTests.Line and Parse helpers. Tests that write to disk use fresh temporary paths and
 * delete them in finally blocks. The CSV tests pass in a mutable clock so that flushing is driven
 * by assignments instead of waiting. The serial test starts a python3 process that creates the
 * path it reads from.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;
namespace TC10 {
public class ProtocolTests {
 /// <summary>
 /// Channel 1 is ok at 21.25 with cold junction 22.0625, channel 2 is open with only cj, and
 /// Enumerable.Range(3, 8) adds channels 3 through 10 as not_detected, for ten channels in all. seq
 /// and boot are parameters so tests can build consecutive samples or samples from another boot.
 /// </summary>
 internal static string Line(long seq = 0, string boot = "B1") { return "{\"type\":\"sample\",\"protocol\":1,\"firmware\":\"1.0\",\"device\":\"D1\",\"boot\":\"" + boot + "\",\"seq\":" + seq + ",\"uptime_ms\":5,\"period_ms\":100,\"channels\":[{\"ch\":1,\"status\":\"ok\",\"c\":21.25,\"cj\":22.0625},{\"ch\":2,\"status\":\"open\",\"cj\":22}," + string.Join(",", Enumerable.Range(3, 8).Select(i => "{\"ch\":" + i + ",\"status\":\"not_detected\"}")) + "]}"; }
 /// <summary>
 /// The assertion makes a rejected line fail the calling test instead of handing back an unset
 /// sample.
 /// </summary>
 internal static Sample Parse(string line) { Sample s; Assert.True(Protocol.TryParse(line, out s)); return s; }
 [Fact] public void ParsesSampleLine() { var s = Parse(Line(7)); Assert.Equal(7, s.seq); Assert.Equal(21.25, s.channels[0].c); Assert.Equal("open", s.channels[1].status); Assert.Null(s.channels[1].c); Assert.True((DateTime.UtcNow - s.ReceivedUtc).TotalSeconds < 5); }
 /// <summary>
 /// Each row replaces one fragment of the default line and states whether the result must still
 /// parse. Of these rows only "open+short_vcc" is accepted. "short_gnd+open", "open+open", an
 /// unknown status, temperatures 2048 and cj 128, a repeated channel number, period 99, protocol 2,
 /// an empty boot, a negative seq and truncated or wrapped JSON are all rejected.
 /// </summary>
 [Theory]
 [InlineData("\"c\":21.25,", "", false)]
 [InlineData("\"status\":\"open\"", "\"status\":\"open\",\"c\":5", false)]
 [InlineData("\"open\"", "\"open+short_vcc\"", true)]
 [InlineData("\"open\"", "\"short_gnd+open\"", false)]
 [InlineData("\"open\"", "\"open+open\"", false)]
 [InlineData("\"open\"", "\"smoke\"", false)]
 [InlineData("\"c\":21.25", "\"c\":2048", false)]
 [InlineData("\"cj\":22}", "\"cj\":128}", false)]
 [InlineData("{\"ch\":2,", "{\"ch\":3,", false)]
 [InlineData("\"period_ms\":100", "\"period_ms\":99", false)]
 [InlineData("\"protocol\":1", "\"protocol\":2", false)]
 [InlineData("\"type\":\"sample\"", "\"type\":\"hello\"", false)]
 [InlineData("\"boot\":\"B1\"", "\"boot\":\"\"", false)]
 [InlineData("\"seq\":0", "\"seq\":-1", false)]
 [InlineData("}]}", "}", false)]
 [InlineData("{\"type\"", "[{\"type\"", false)]
 public void AppliesSampleRules(string from, string to, bool valid) { Sample s; Assert.Equal(valid, Protocol.TryParse(Line().Replace(from, to), out s)); }
 /// <summary>
 /// Truncated JSON, plain text and null all return false rather than throwing.
 /// </summary>
 [Fact] public void RejectsNoise() { Sample s; Assert.False(Protocol.TryParse("{\"type\":", out s)); Assert.False(Protocol.TryParse("garbage", out s)); Assert.False(Protocol.TryParse(null, out s)); }
 [Fact] public void LabelsStatusesAndIntervals() {
  // A combined status is labelled part by part, joined with " / ", and a null status reads
  // "Waiting".
  Assert.Equal("Probe disconnected / Short to ground", Protocol.StatusText("open+short_gnd")); Assert.Equal("Live", Protocol.StatusText("ok")); Assert.Equal("Waiting", Protocol.StatusText(null));
  // Only listed intervals have labels, so 750 throws instead of being formatted.
  Assert.Equal("500 ms", Protocol.IntervalLabel(500)); Assert.Equal("5 sec", Protocol.IntervalLabel(5000)); Assert.Equal("1 min", Protocol.IntervalLabel(60000)); Assert.Throws<ArgumentOutOfRangeException>(() => Protocol.IntervalLabel(750));
 }
 [Fact] public void JudgesFreshnessAndJoins() {
  // An input exactly 2 s old still counts as fresh, 2001 ms does not, and DateTime.MinValue,
  // meaning nothing was received, is stale.
  var now = DateTime.UtcNow; Assert.False(Protocol.IsInputFresh(DateTime.MinValue, now)); Assert.True(Protocol.IsInputFresh(now.AddSeconds(-2), now)); Assert.False(Protocol.IsInputFresh(now.AddMilliseconds(-2001), now));
  Sample a = Parse(Line(0)), b = Parse(Line(1)); b.ReceivedUtc = a.ReceivedUtc.AddMilliseconds(2000); Assert.True(Protocol.CanJoinSamples(a, b));
  // A 2001 ms gap breaks the join, but setting b.period_ms to 5000 makes the same gap joinable, so
  // the allowed gap depends on the later sample's period.
  b.ReceivedUtc = a.ReceivedUtc.AddMilliseconds(2001); Assert.False(Protocol.CanJoinSamples(a, b)); b.period_ms = 5000; Assert.True(Protocol.CanJoinSamples(a, b));
  // GapBefore on the later sample, a different boot, or passing the samples in reverse order each
  // prevent joining.
  b.GapBefore = true; Assert.False(Protocol.CanJoinSamples(a, b)); Assert.False(Protocol.CanJoinSamples(a, Parse(Line(1, "B2")))); Assert.False(Protocol.CanJoinSamples(b, a));
 }
 [Fact] public void SplitsLinesAndDropsOverlongOnes() {
  var lines = new LineBuffer(); var got = new System.Collections.Generic.List<string>();
  // The partial "b" carries over to the next Feed and joins "c". The 8193 x's plus "y" form one
  // overlong line that is dropped and counted once, and the following "ok" still arrives.
  lines.Feed("a\r\nb", got.Add); lines.Feed("c\n" + new string('x', 8193) + "y\nok\n", got.Add);
  Assert.Equal(new[] { "a", "bc", "ok" }, got); Assert.Equal(1, lines.Rejected);
 }
}
public class CsvLogTests {
 [Fact] public void RecordsRowsAndFlushesOnInterval() {
  // "=cmd" and a name holding the separator and quotes check the escaping of channel names.
  long now = 0; var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv"); var names = Enumerable.Range(1, 10).Select(i => "T" + i).ToArray(); names[0] = "=cmd"; names[1] = "a;\"b\"";
  var log = new CsvLog(() => now); var s = ProtocolTests.Parse(ProtocolTests.Line());
  try {
   // Record only buffers the row, so Rows is 1 while WrittenRows stays 0 until the interval passes
   // on the injected clock.
   log.SetWriteInterval(1000); log.Start(path, names, ';'); log.Record(s); Assert.Equal(1, log.Rows); Assert.Equal(0, log.WrittenRows);
   // At 1000 the buffered row is written; the row recorded at 1500 stays buffered because the next
   // flush is not yet due.
   now = 1000; log.FlushIfDue(); Assert.Equal(1, log.WrittenRows); now = 1500; log.Record(s); Assert.Equal(1, log.WrittenRows);
   // Starting while a log is active throws. Dispose writes the pending row, so the file holds a
   // header and two rows.
   Assert.Throws<InvalidOperationException>(() => log.Start(path + "2", names, ';')); log.Dispose(); Assert.False(log.Active);
   var rows = File.ReadAllLines(path); Assert.Equal(3, rows.Length); Assert.StartsWith("timestamp;elapsed time;TC1 name;TC1 status;TC1 temperature;TC2 name", rows[0]);
   // The row recorded at 1500 shows elapsed 1.500. "=cmd" gets a leading apostrophe, the name
   // holding ';' is quoted with its quotes doubled, and non-ok channels have an empty temperature.
   Assert.Contains(";1.500;'=cmd;ok;21.25;\"a;\"\"b\"\"\";open;;T3;not_detected;;", rows[2]);
   // Starting on an existing file throws IOException and leaves the log inactive, and fewer than
   // ten names throws ArgumentException.
   Assert.Throws<IOException>(() => log.Start(path, names, ';')); Assert.False(log.Active); Assert.Throws<ArgumentException>(() => log.Start(path + "3", names.Take(9).ToArray(), ';'));
  } finally { log.Dispose(); File.Delete(path); }
 }
 [Fact] public void FlushesBufferedRowsWhenIntervalChanges() {
  long now = 0; var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv"); var log = new CsvLog(() => now);
  // Shortening the interval writes buffered rows at once; 150 is not an allowed interval, and null
  // names are accepted.
  try { log.SetWriteInterval(60000); log.Start(path, new string[10], ','); log.Record(ProtocolTests.Parse(ProtocolTests.Line())); Assert.Equal(0, log.WrittenRows); log.SetWriteInterval(100); Assert.Equal(1, log.WrittenRows); Assert.Throws<ArgumentOutOfRangeException>(() => log.SetWriteInterval(150)); }
  finally { log.Dispose(); File.Delete(path); }
 }
}
public class SettingsTests {
 static string NewDirectory() { var d = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")); Directory.CreateDirectory(d); return d; }
 [Fact] public void SavesAndLoadsSettings() {
  // Saving twice checks that only the settings file remains in the directory afterwards.
  var dir = NewDirectory(); var settings = new AppSettings { SaveIntervalMs = 5000 }; settings.ChannelNames[2] = " Oven\r\n" + new string('x', 50); settings.Save(dir); settings.Save(dir);
  // Carriage return and line feed each become a space, the name is cut to 40 characters with its
  // leading space kept, and unset names load as "Channel n".
  var loaded = AppSettings.Load(dir); Assert.Equal(5000, loaded.SaveIntervalMs); Assert.Equal((" Oven  " + new string('x', 50)).Substring(0, 40), loaded.ChannelNames[2]); Assert.Equal("Channel 1", loaded.ChannelNames[0]);
  Assert.Equal(new[] { AppSettings.FileName }, Directory.GetFiles(dir).Select(Path.GetFileName));
  // Save rejects an unsupported interval instead of writing it.
  settings.SaveIntervalMs = 1234; Assert.Throws<InvalidOperationException>(() => settings.Save(dir));
  // On load, the unsupported 1234 falls back to 100, lines without '=' and channel_11 are ignored,
  // and channel_2 maps to index 1 with its spaces kept.
  File.WriteAllLines(Path.Combine(dir, AppSettings.FileName), new[] { "csv_save_interval_ms=1234", "no separator", "channel_11=x", "channel_2= Pump " });
  loaded = AppSettings.Load(dir); Assert.Equal(100, loaded.SaveIntervalMs); Assert.Equal(" Pump ", loaded.ChannelNames[1]);
 }
 [Fact] public void ImportsLegacySettingsOnce() {
  var dir = NewDirectory(); var legacy = NewDirectory();
  File.WriteAllLines(Path.Combine(legacy, "channel-names.txt"), new[] { "Inlet", "Outlet" }); File.WriteAllText(Path.Combine(legacy, "reading-interval-ms.txt"), "1000\n"); File.WriteAllText(Path.Combine(legacy, "reading-rate.txt"), "10");
  // Legacy names are read one per line, and reading-interval-ms.txt supplies the interval.
  var loaded = AppSettings.Load(dir, legacy); Assert.Equal(new[] { "Inlet", "Outlet", "Channel 3" }, loaded.ChannelNames.Take(3)); Assert.Equal(1000, loaded.SaveIntervalMs);
  // All three legacy files are moved under Archive in the settings directory, leaving the legacy
  // directory empty.
  Assert.Empty(Directory.GetFiles(legacy)); Assert.Equal(3, Directory.GetFiles(Path.Combine(dir, "Archive"), "*", SearchOption.AllDirectories).Length);
  // A legacy file written after the import is not read again.
  File.WriteAllLines(Path.Combine(legacy, "channel-names.txt"), new[] { "Later" }); Assert.Equal("Inlet", AppSettings.Load(dir, legacy).ChannelNames[0]);
 }
 [Fact] public void ChoosesSettingsDirectory() {
  var dir = NewDirectory(); Assert.Equal(dir, AppSettings.GetDirectory(dir));
  // GetDirectory returns the given directory unless it holds the file named by AppInfo.SetupName,
  // in which case the per-user directory is used.
  File.WriteAllText(Path.Combine(dir, AppInfo.SetupName), ""); Assert.Equal(AppSettings.UserSettingsDirectory, AppSettings.GetDirectory(dir));
 }
 [Fact] public void LicenceTextBeginsWithHeading() { Assert.StartsWith(LicenseInfo.Heading + "\n", LicenseInfo.Text.Replace("\r\n", "\n")); }
}
public class WindowTests {
 /// <summary>
 /// Every pixel of the rendered control is compared for an exact ARGB match, so anti-aliased shades
 /// of the colour do not count.
 /// </summary>
 static bool Shows(Control control, Color color) { using (var bitmap = new Bitmap(control.Width, control.Height)) { control.DrawToBitmap(bitmap, new Rectangle(Point.Empty, control.Size)); for (int x = 0; x < bitmap.Width; x++) for (int y = 0; y < bitmap.Height; y++) if (bitmap.GetPixel(x, y).ToArgb() == color.ToArgb()) return true; } return false; }
 [Fact] public void WindowShowsCardsAndChart() {
  using (var form = new MainForm()) {
   form.Show(); Assert.Equal("TC10 Temperature monitor 1.4.0", form.Text);
   // Only top-level controls and their direct children are collected, so cards and chart must sit
   // at most one level deep.
   var all = form.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(c.Controls.Cast<Control>())).ToList();
   var cards = all.OfType<ChannelCard>().ToList(); var chart = all.OfType<TrendChart>().Single(); Assert.Equal(10, cards.Count);
   Assert.Equal(Enumerable.Range(1, 10).Select(i => "Channel " + i), cards.Select(c => c.Controls.OfType<TextBox>().Single().Text));
   // Two joinable samples give the chart a segment drawn in channel 1's colour.
   chart.Add(ProtocolTests.Parse(ProtocolTests.Line(0))); chart.Add(ProtocolTests.Parse(ProtocolTests.Line(1))); Assert.True(Shows(chart, Theme.Colors[0]));
   cards[0].Controls.OfType<CheckBox>().Single().Checked = false; Assert.False(chart.VisibleChannels[0]); Assert.False(Shows(chart, Theme.Colors[0]));
   // The open channel shows Salmon only when SetReading's second argument is false.
   var open = ProtocolTests.Parse(ProtocolTests.Line()).channels[1]; cards[1].SetReading(open, true); Assert.False(Shows(cards[1], Color.Salmon)); cards[1].SetReading(open, false); Assert.True(Shows(cards[1], Color.Salmon));
  }
 }
}
public class SerialReaderTests {
 [Fact] public void ReadsSamplesFromTheStandIn() {
  // The script path resolves four directories up from the test output directory.
  var path = Path.Combine(Path.GetTempPath(), "tty" + Guid.NewGuid().ToString("N")); var stub = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/tc10-device.py"));
  var samples = new ConcurrentQueue<Sample>(); var statuses = new ConcurrentQueue<string>();
  using (var device = Process.Start(new ProcessStartInfo("python3", "\"" + stub + "\" \"" + path + "\"") { UseShellExecute = false })) try {
   // Waits up to 5 s for the script to create the path before opening it.
   for (int i = 0; i < 50 && !File.Exists(path); i++) Thread.Sleep(100);
   // Waits up to 10 s for three samples, and the collected statuses become the failure message.
   using (var reader = new SerialReader(path, samples.Enqueue, statuses.Enqueue)) { for (int i = 0; i < 100 && samples.Count < 3; i++) Thread.Sleep(100); Assert.True(Protocol.IsInputFresh(reader.LastInputUtc, DateTime.UtcNow), string.Join(" | ", statuses)); }
   // Only the first sample after connecting is flagged GapBefore, and seq rises by exactly one
   // between consecutive samples.
   var got = samples.ToArray(); Assert.True(got[0].GapBefore); Assert.False(got[1].GapBefore); for (int i = 1; i < got.Length; i++) Assert.Equal(got[i - 1].seq + 1, got[i].seq); Assert.Contains("Connected", statuses);
  } finally { device.Kill(); device.WaitForExit(); File.Delete(path); }
 }
}
}
