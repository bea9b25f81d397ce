/*
 * Holds the program's fixed constants, the channel names and CSV save interval stored as key=value
 * lines, and the embedded license text. Load prefers settings.txt; without it, Load imports older
 * single-purpose files, writes them out through Save and archives them. GetDirectory picks the
 * folder, and Save writes through a temporary file so the settings file changes in one step.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;

namespace TC10 {
 public static class AppInfo {
  public const string Name="TC10 Temperature monitor",Publisher="STUDIO RENROVEX",Version="1.4.0";
  public const string ExecutableName="TC10-Monitor.exe", SetupName="TC10-Setup.exe";
  public const int ChannelCount=10,ScanIntervalMs=100;
  /// <summary>
  /// Allowed CSV save intervals; Load ignores and Save rejects any other value, and Protocol reuses
  /// this same array.
  /// </summary>
  public static readonly int[] SaveIntervalsMs={100,200,500,1000,5000,10000,30000,60000};
 }

 public sealed class AppSettings {
  public const string FileName="settings.txt";
  public int SaveIntervalMs {get;set;}
  public string[] ChannelNames {get;private set;}
  /// <summary>
  /// Defaults: the interval equals the 100 ms scan interval and names run from "Channel 1" to
  /// "Channel 10".
  /// </summary>
  public AppSettings(){SaveIntervalMs=AppInfo.ScanIntervalMs;ChannelNames=new string[AppInfo.ChannelCount];for(int i=0;i<ChannelNames.Length;i++)ChannelNames[i]="Channel "+(i+1);}
  public static string UserSettingsDirectory{get{return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Studio Renrovex","TC10");}}

  public static string GetDirectory(string applicationDirectory){
   // A setup executable beside the program marks an installed copy, whose settings go under local
   // application data; otherwise they stay beside the program.
   bool managed=File.Exists(Path.Combine(applicationDirectory,AppInfo.SetupName));
   return managed?UserSettingsDirectory:applicationDirectory;
  }
  public static AppSettings Load(string directory,string legacyDirectory=null){
   string file=Path.Combine(directory,FileName);
   var settings=new AppSettings();
   if(File.Exists(file)){
    foreach(var raw in File.ReadAllLines(file,Encoding.UTF8)){
     // Lines without '=' and unknown keys are skipped; keys are trimmed, values are not.
     int split=raw.IndexOf('=');if(split<0)continue;
     string key=raw.Substring(0,split).Trim(),value=raw.Substring(split+1);
     int n;
     // An interval outside SaveIntervalsMs keeps the default; channel keys must be channel_1 to
     // channel_10, so channel_3=Oven sets ChannelNames[2].
     if(key=="csv_save_interval_ms"&&int.TryParse(value,out n)){
      if(Array.IndexOf(AppInfo.SaveIntervalsMs,n)>=0)settings.SaveIntervalMs=n;
     }
     else if(key.StartsWith("channel_",StringComparison.Ordinal)&&int.TryParse(key.Substring(8),out n)&&n>=1&&n<=AppInfo.ChannelCount){settings.ChannelNames[n-1]=CleanName(value);}
    }
    return settings;
   }
   // Reached only without settings.txt; old files come from legacyDirectory, or from directory
   // when none is given.
   string legacy=legacyDirectory??directory;
   string namesFile=Path.Combine(legacy,"channel-names.txt");
   string intervalFile=Path.Combine(legacy,"reading-interval-ms.txt");
   bool importedLegacy=File.Exists(namesFile)||File.Exists(intervalFile);
   if(File.Exists(namesFile)){
    var names=File.ReadAllLines(namesFile,Encoding.UTF8);
    for(int i=0;i<Math.Min(names.Length,AppInfo.ChannelCount);i++)settings.ChannelNames[i]=CleanName(names[i]);
   }
   int interval;
   if(File.Exists(intervalFile)&&int.TryParse(File.ReadAllText(intervalFile),out interval)&&Array.IndexOf(AppInfo.SaveIntervalsMs,interval)>=0)settings.SaveIntervalMs=interval;
   // Archiving runs only after Save succeeds, and only when an old file was found.
   if(importedLegacy){settings.Save(directory);ArchiveLegacySettings(legacy,directory);}
   return settings;
  }
  public void Save(string directory){
   if(Array.IndexOf(AppInfo.SaveIntervalsMs,SaveIntervalMs)<0)throw new InvalidOperationException("The CSV save interval is invalid.");
   var lines=new string[AppInfo.ChannelCount+1];
   lines[0]="csv_save_interval_ms="+SaveIntervalMs.ToString(CultureInfo.InvariantCulture);
   for(int i=0;i<ChannelNames.Length;i++)lines[i+1]="channel_"+(i+1)+"="+CleanName(ChannelNames[i]);
   Directory.CreateDirectory(directory);
   string file=Path.Combine(directory,FileName);
   // A unique temporary name keeps concurrent saves apart; finally removes it if writing or
   // replacing fails.
   string temporary=file+"."+Guid.NewGuid().ToString("N")+".tmp";
   try{
    File.WriteAllLines(temporary,lines,new UTF8Encoding(false));
    // File.Replace needs an existing target, so a first save moves the file into place.
    if(File.Exists(file))File.Replace(temporary,file,null);else File.Move(temporary,file);
   }finally{if(File.Exists(temporary))File.Delete(temporary);}
  }
  /// <summary>
  /// Line breaks become spaces so a name cannot split a settings line; names are cut to 40
  /// characters and null becomes empty.
  /// </summary>
  static string CleanName(string value){string clean=(value??"").Replace('\r',' ').Replace('\n',' ');return clean.Length>40?clean.Substring(0,40):clean;}
  static void ArchiveLegacySettings(string source,string destination){
   string archive=Path.Combine(destination,"Archive","Legacy-Settings-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,6));
   string[] names={"channel-names.txt","reading-interval-ms.txt","reading-rate.txt"};
   foreach(string name in names){
    string origin=Path.Combine(source,name);
    if(!File.Exists(origin))continue;
    // A file that cannot be moved stays put; the error is ignored so loading still succeeds.
    try{Directory.CreateDirectory(archive);File.Move(origin,Path.Combine(archive,name));}
    catch(UnauthorizedAccessException){}
    catch(IOException){}
   }
  }
 }
 static class LicenseInfo {
  public const string FileName="Studio-Renrovex-LICENSE.txt";
  public const string Heading="STUDIO RENROVEX SOFTWARE LICENSE";
  public static string Text {
   get {
    using(Stream resource=Assembly.GetExecutingAssembly().GetManifestResourceStream("TC10.License"))
    using(StreamReader reader=new StreamReader(resource,Encoding.UTF8)) return reader.ReadToEnd();
   }
  }
 }
}
