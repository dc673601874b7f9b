/*
 * Installs, repairs or removes a Windows Installer package after checking the target folder and
 * the package's SHA-256 hash, and reports progress through a callback. Main accepts no arguments
 * or a preview flag, and holds a per-session mutex so that only one setup window opens.
 * MsiEngine.Run verifies the package stream, builds the property string through InstallSafety,
 * swaps msi.dll's UI for its own record handler, runs the operation and then restores the previous
 * UI and logging. Receive turns installer messages into InstallProgress updates, and stores error
 * text in LastError, which becomes the result's Detail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace SolvaTec.Setup {
 /// <summary>
 /// Follows Windows Installer progress records. Kind 0 resets with a tick total; direction 1 counts
 /// down from Total, and phase 0 marks the execution phase. Percent is clamped to 0..100 and is 0
 /// while Total is 0. For example, Total 200 and Position 50 gives 25.
 /// </summary>
 public sealed class InstallProgress {
  public double Total,Position,Step;
  public bool Backward,StepOnAction,Execution;
  public int Percent {get {return Total<=0?0:(int)Math.Max(0,Math.Min(100,100*Position/Total));}}
  /// <summary>
  /// The arguments are fields 1 to 4 of a progress record, as Receive reads them, and any other
  /// kind is ignored. Kind 3 also raises Position when counting backward, so the remaining distance
  /// grows with the total.
  /// </summary>
  public void Record(int kind,int amount,int direction,int phase) {
   if (kind==0) {Total=Math.Max(0,amount);Backward=direction==1;Position=Backward?Total:0;StepOnAction=false;Execution=phase==0;}
   if (kind==1) {Step=amount;StepOnAction=direction!=0;}
   if (kind==2) Position += Backward ? -amount : amount;
   if (kind==3) {Total+=amount;if(Backward)Position+=amount;}
  }
  /// <summary>
  /// Moves only when a kind 1 record has enabled stepping; each action-data message then advances
  /// by Step.
  /// </summary>
  public void ActionData() {if(StepOnAction)Position+=Backward?-Step:Step;}
 }
 public sealed class InstallResult {
  public uint Code;public string Detail;
  /// <summary>
  /// 3010 and 1641 count as success but require a restart, and 1602 means the user cancelled.
  /// </summary>
  public bool Success {get {return Code==0||Code==3010||Code==1641;}}
  public bool RestartRequired {get {return Code==3010||Code==1641;}}
  public bool Cancelled {get {return Code==1602;}}
 }
 public static class InstallSafety {
  /// <summary>
  /// Rejects quotes and line breaks because Properties puts the result inside a quoted INSTALLDIR.
  /// Returns the full path without a trailing backslash, so "C:\Tools\FXO\" becomes "C:\Tools\FXO",
  /// and "D:\" is rejected as a root. Program Files and the user profile are refused only as exact
  /// matches; their subfolders pass.
  /// </summary>
  public static string DirectoryPath(string input) {
   if (string.IsNullOrWhiteSpace(input) || input.IndexOfAny(new[]{'"', '\r','\n','\0'})>=0 || input.Length>220) throw new ArgumentException(SetupText.T("有効なインストール先を指定してください。", "Specify a valid installation folder."));
   if (input.Length<3 || !char.IsLetter(input[0]) || input[1]!=':' || input[2]!='\\') throw new ArgumentException(SetupText.T("ローカルドライブのフォルダーを指定してください。", "Choose a folder on a local drive."));
   string full=Path.GetFullPath(input).TrimEnd('\\');
   if (full.Length<=3) throw new ArgumentException(SetupText.T("ドライブの直下は選べません。", "The drive root cannot be selected."));
   string windows=Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\');
   if (string.Equals(full,windows,StringComparison.OrdinalIgnoreCase) || full.StartsWith(windows+"\\",StringComparison.OrdinalIgnoreCase)) throw new ArgumentException(SetupText.T("Windowsのシステムフォルダーは選べません。", "The Windows system folder cannot be selected."));
   string[] critical={Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)};
   foreach (string item in critical) if (full.Equals(item.TrimEnd('\\'),StringComparison.OrdinalIgnoreCase)) throw new ArgumentException(SetupText.T("専用のサブフォルダーを指定してください。", "Choose a dedicated subfolder."));
   // Walks from the target up to the drive. Components that do not exist yet are skipped, so a new
   // folder under plain parents is accepted.
   for (DirectoryInfo item=new DirectoryInfo(full); item!=null; item=item.Parent) if (item.Exists && (item.Attributes & FileAttributes.ReparsePoint)!=0) throw new ArgumentException(SetupText.T("リンクではないフォルダーを指定してください。", "Choose a folder that is not a link."));
   return full;
  }
  /// <summary>
  /// Only the install path validates the directory; repair and remove ignore it. All three suppress
  /// reboots and disable Restart Manager.
  /// </summary>
  public static string Properties(InstallOperation operation,string directory) {
   if (operation==InstallOperation.Remove) return "REMOVE=ALL REBOOT=ReallySuppress MSIRESTARTMANAGERCONTROL=Disable AUTOLAUNCHAPP=\"\"";
   if (operation==InstallOperation.Repair) return "REINSTALL=ALL REINSTALLMODE=vomus REBOOT=ReallySuppress MSIRESTARTMANAGERCONTROL=Disable AUTOLAUNCHAPP=\"\"";
   return "INSTALLDIR=\"" + DirectoryPath(directory) + "\" REBOOT=ReallySuppress MSIRESTARTMANAGERCONTROL=Disable AUTOLAUNCHAPP=\"\"";
  }
  /// <summary>
  /// Hashes from the stream's current position to its end and returns lowercase hex without dashes;
  /// Run passes a freshly opened stream at position 0.
  /// </summary>
  public static string Hash(Stream stream) {using (SHA256 sha=SHA256.Create())return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-","").ToLowerInvariant();}
  public static void Verify(Stream stream,string expected) {if (!string.Equals(Hash(stream),expected,StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(SetupText.T("インストールデータの検証に失敗しました。公式サイトから取得し直してください。", "Installation data verification failed. Download it again from the official website."));}
 }
 /// <summary>
 /// Field and Format first call with a null buffer to learn the length, then allocate one more
 /// character for the terminator; Field caps the buffer at 16384. Both helpers, and Info with its
 /// fixed 1024-character buffer, return "" when the call fails.
 /// </summary>
 public static class Msi {
  [UnmanagedFunctionPointer(CallingConvention.Winapi)] public delegate int Handler(IntPtr context,uint message,IntPtr record);
  [DllImport("msi.dll",CharSet=CharSet.Unicode)] public static extern uint MsiInstallProduct(string package,string properties);
  [DllImport("msi.dll",CharSet=CharSet.Unicode)] public static extern uint MsiConfigureProductEx(string product,int level,int state,string properties);
  [DllImport("msi.dll")] public static extern uint MsiSetInternalUI(uint level,ref IntPtr window);
  [DllImport("msi.dll")] public static extern uint MsiSetExternalUIRecord(Handler handler,uint filter,IntPtr context,out Handler previous);
  [DllImport("msi.dll")] public static extern int MsiRecordGetInteger(IntPtr record,uint field);
  [DllImport("msi.dll",CharSet=CharSet.Unicode)] public static extern uint MsiRecordGetString(IntPtr record,uint field,StringBuilder value,ref uint length);
  [DllImport("msi.dll",CharSet=CharSet.Unicode)] public static extern uint MsiFormatRecord(IntPtr install,IntPtr record,StringBuilder value,ref uint length);
  [DllImport("msi.dll",CharSet=CharSet.Unicode)] public static extern int MsiQueryProductState(string product);
  [DllImport("msi.dll",CharSet=CharSet.Unicode)] public static extern uint MsiEnumRelatedProducts(string upgrade,uint reserved,uint index,StringBuilder product);
  [DllImport("msi.dll",CharSet=CharSet.Unicode)] public static extern uint MsiGetProductInfo(string product,string property,StringBuilder value,ref uint length);
  [DllImport("msi.dll",CharSet=CharSet.Unicode)] public static extern uint MsiEnableLog(uint mode,string file,uint attributes);
  public static string Field(IntPtr record,uint field) {uint n=0;MsiRecordGetString(record,field,null,ref n);StringBuilder text=new StringBuilder((int)Math.Min(n+1,16384));uint length=(uint)text.Capacity;return MsiRecordGetString(record,field,text,ref length)==0?text.ToString():"";}
  public static string Format(IntPtr record) {uint n=0;MsiFormatRecord(IntPtr.Zero,record,null,ref n);StringBuilder text=new StringBuilder((int)n+1);uint length=(uint)text.Capacity;return MsiFormatRecord(IntPtr.Zero,record,text,ref length)==0?text.ToString():"";}
  public static string Info(string product,string property) {uint n=1024;StringBuilder text=new StringBuilder((int)n);return MsiGetProductInfo(product,property,text,ref n)==0?text.ToString():"";}
 }
 public sealed class MsiEngine {
  /// <summary>
  /// Read inside the installer callback. Being volatile, a cancel request written from another
  /// thread is seen there.
  /// </summary>
  public volatile bool CanCancel=true,CancelRequested;
  public string LastError="";
  public Action<int,bool,bool,string> OnProgress;
  InstallProgress progress=new InstallProgress();string action="";
  int Receive(IntPtr context,uint raw,IntPtr record) {
   // The top byte selects the message type: progress, action start, action data and common data
   // return 1 (handled), or 2 (cancel) once a cancel was requested while cancelling is allowed.
   // Unhandled types return 0 so the installer falls back to its default handling.
   uint message=raw & 0xFF000000;
   // Any exception while reading a record sets LastError and returns 2, which aborts the install.
   try {
    if (message==0x0A000000) progress.Record(Msi.MsiRecordGetInteger(record,1),Msi.MsiRecordGetInteger(record,2),Msi.MsiRecordGetInteger(record,3),Msi.MsiRecordGetInteger(record,4));
    if (message==0x08000000) action=Msi.Field(record,2);
    if (message==0x09000000) progress.ActionData();
    if (message==0x0A000000||message==0x08000000||message==0x09000000||message==0x0B000000) {
     // A common-data record of type 2 tells whether the cancel button may show; field 2 equal to 1
     // allows cancelling.
     if (message==0x0B000000 && Msi.MsiRecordGetInteger(record,1)==2) CanCancel=Msi.MsiRecordGetInteger(record,2)==1;
     // The bool after the percent asks for an indeterminate bar while the total is unknown or the
     // installer is not yet executing.
     if (OnProgress!=null) OnProgress(progress.Percent,progress.Total<=0||!progress.Execution,CanCancel,action);
     return CancelRequested && CanCancel ? 2 : 1;
    }
    // Files-in-use messages, including the Restart Manager variant, cancel at once with a message
    // instead of prompting.
    if (message==0x05000000 || message==0x19000000) {LastError=SetupText.T("FXOのファイルが使用中です。FXOとCLIを閉じてから再試行してください。", "FXO files are in use. Close FXO and its CLI, then try again.");return 2;}
    if (message==0x01000000 || message==0x02000000 || message==0x00000000) LastError=Msi.Format(record);
    return 0;
   } catch {LastError=SetupText.T("インストール状況の取得に失敗しました。", "Could not retrieve installation progress.");return 2;}
  }
  /// <summary>
  /// The package stays open with FileShare.Read for the whole run, so other writers are blocked
  /// between the hash check and msi.dll reading it.
  /// </summary>
  public InstallResult Run(string package,string hash,string product,string directory,InstallOperation operation,string log,IntPtr window) {
   using (FileStream stream=new FileStream(package,FileMode.Open,FileAccess.Read,FileShare.Read)) {
    InstallSafety.Verify(stream,hash);
    string properties=InstallSafety.Properties(operation,directory);
    // Native code holds only a raw pointer to the callback. The GC.KeepAlive below keeps the
    // delegate from being collected while msi.dll can still call it.
    Msi.Handler handler=Receive;
    // The previous UI level is saved so that both the failure branch and finally can restore it.
    IntPtr owner=window; uint oldLevel=Msi.MsiSetInternalUI(0x202,ref owner);
    Msi.Handler oldHandler;
    uint ui=Msi.MsiSetExternalUIRecord(handler,0x2000F3F,IntPtr.Zero,out oldHandler);
    // If the handler cannot be installed, the UI level is restored here, because finally is not
    // reached yet.
    if (ui!=0) {Msi.MsiSetInternalUI(oldLevel,ref owner);throw new InvalidOperationException(SetupText.T("インストーラーを初期化できません。", "Could not initialize the installer."));}
    uint code;
    try {
     // Logging starts inside try so that finally always switches it off again.
     Msi.MsiEnableLog(0x1FFF,log,2);
     // Remove goes by product code with state 2 (absent), so the verified package file is not
     // passed in that case.
     code=operation==InstallOperation.Remove?Msi.MsiConfigureProductEx(product,0,2,properties):Msi.MsiInstallProduct(package,properties);
     return new InstallResult {Code=code,Detail=LastError};
    } finally {Msi.MsiSetExternalUIRecord(oldHandler,0,IntPtr.Zero,out oldHandler);Msi.MsiSetInternalUI(oldLevel,ref owner);Msi.MsiEnableLog(0,null,0);GC.KeepAlive(handler);}
   }
  }
 }
 /// <summary>
 /// Translations are keyed by language code and then by the English text. A missing embedded
 /// resource gives an empty table, so every language then falls back to English.
 /// </summary>
 public static class SetupText {
  static readonly Dictionary<string,Dictionary<string,string>> translations=Load();
  public static readonly string[] Codes={"ja","en","zh","ko","es","fr","de","pt","zh-TW","it","ru","pl","tr","id"};
  public static readonly string[] Names={"日本語","English","简体中文","한국어","Español","Français","Deutsch","Português","繁體中文","Italiano","Русский","Polski","Türkçe","Bahasa Indonesia"};
  public static string Current=Resolve(CultureInfo.CurrentUICulture.Name);
  /// <summary>
  /// Examples: "zh-Hant-TW" and "zh_HK" give "zh-TW"; "zh-CN" gives "zh"; "pt-BR" gives "pt"; null
  /// or an unlisted language gives "en".
  /// </summary>
  public static string Resolve(string tag) {
   string[] parts=(tag??"").ToLowerInvariant().Replace('_','-').Split('-');
   string language=parts[0];
   if (language=="zh") return Array.IndexOf(parts,"hans")>=0?"zh":(Array.IndexOf(parts,"hant")>=0 || Array.IndexOf(parts,"tw")>=0 || Array.IndexOf(parts,"hk")>=0 || Array.IndexOf(parts,"mo")>=0?"zh-TW":"zh");
   return Array.IndexOf(Codes,language)>=0?language:"en";
  }
  static Dictionary<string,Dictionary<string,string>> Load() {using(Stream stream=Assembly.GetExecutingAssembly().GetManifestResourceStream("Setup.Strings.json")){if(stream==null)return new Dictionary<string,Dictionary<string,string>>();using(var reader=new StreamReader(stream))return new JavaScriptSerializer().Deserialize<Dictionary<string,Dictionary<string,string>>>(reader.ReadToEnd());}}
  /// <summary>
  /// Japanese is returned from the inline text; other languages look up the English text, and it is
  /// returned unchanged when no entry exists.
  /// </summary>
  public static string T(string ja,string en) {if(Current=="ja")return ja;Dictionary<string,string> table;string text;return translations.TryGetValue(Current,out table)&&table.TryGetValue(en,out text)?text:en;}
  /// <summary>
  /// Formats numbers and dates with the culture of the current setup language.
  /// </summary>
  public static string F(string ja,string en,params object[] values) {return string.Format(CultureInfo.GetCultureInfo(Current),T(ja,en),values);}
 }
 public static class Program {
  /// <summary>
  /// Returns 87 for unknown arguments and 1618 when another setup holds the mutex. An abandoned
  /// mutex counts as acquired, and ReleaseMutex runs only after the mutex was owned. In render
  /// mode, startup errors go to render-error.txt in the given folder instead of a message box.
  /// </summary>
  [STAThread] public static int Main(string[] args) {
   try {
    bool render=args.Length==2 && args[0]=="--render-preview";
    bool preview=render||(args.Length==1 && args[0]=="--preview");
    if (args.Length!=0 && !preview) return 87;
    bool owner;using(Mutex mutex=new Mutex(false,"Local\\SolvaTec.Fxo.Setup")){try{owner=mutex.WaitOne(0);}catch(AbandonedMutexException){owner=true;}if(!owner){System.Windows.MessageBox.Show(SetupText.T("FXOのセットアップはすでに開いています。", "FXO setup is already open."),"FXO");return 1618;}try{var app=new System.Windows.Application();var window=new SetupWindow(preview);if(render){window.Render(args[1]);return 0;}app.Run(window.Window);return 0;}finally{mutex.ReleaseMutex();}}
   }catch(Exception ex){if(args.Length==2 && args[0]=="--render-preview"){Directory.CreateDirectory(args[1]);File.WriteAllText(Path.Combine(args[1],"render-error.txt"),ex.ToString());}else System.Windows.MessageBox.Show(SetupText.T("セットアップを開始できませんでした。","Setup could not start.")+"\n"+ex.Message,"FXO",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Hand);return 1;}
  }
 }
}
