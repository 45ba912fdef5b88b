using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
namespace Galrinor.Space.WindowsLauncher {
internal static class WindowsSystemNsisUpdate {
 internal const string ResultFileName="system-nsis-update.ini";
 internal const string RepairExecutable=".galrinor-system-update-repair-required.exe";
 public static bool IsSystemInstallation(string launcherDirectory,string expectedSystemDirectory,string marker) {return SamePath(launcherDirectory,expectedSystemDirectory)&&marker!=null&&IsSystemMarker(marker);}
 public static string ResolveUserStatePath(string directory,bool systemInstallation,string installDirectory) {
  string systemState=Path.Combine(directory,systemInstallation?"state.system.ini":"state.ini");
  if(!systemInstallation||File.Exists(systemState))return systemState;
  string legacy=Path.Combine(directory,"state.ini");var values=Read(legacy);
  return SamePath(Get(values,"installDir"),installDirectory)&&Get(values,"applyMode")=="nsis"?legacy:systemState;
 }
 public static bool IsSystemContext(string launcherDirectory,string expectedSystemDirectory,IDictionary<string,string> stable,IDictionary<string,string> user,string marker) {
  if(!SamePath(launcherDirectory,expectedSystemDirectory)||!SamePath(Get(stable,"installDir"),Get(user,"installDir"))||Get(user,"applyMode")!="nsis")return false;
  if(marker!=null)return IsSystemMarker(marker);return Get(user,"systemNsisUpdate")=="1";
 }
 public static bool IsSystemMarker(string marker){return marker!=null&&marker.Length<1024&&Regex.IsMatch(marker,@"^\s*\{\s*""installType""\s*:\s*""system""\s*\}\s*$");}
 public static bool Matches(IDictionary<string,string> receipt,IDictionary<string,string> state) {
  DateTime start;return Get(receipt,"systemNsisUpdate")=="1"&&Get(receipt,"applyMode")=="nsis"&&Get(state,"applyMode")=="nsis"&&
   SamePath(Get(receipt,"installDir"),Get(state,"installDir"))&&!String.IsNullOrWhiteSpace(Get(receipt,"targetVersion"))&&
   Get(receipt,"targetVersion")==Get(state,"targetVersion")&&DateTime.TryParse(Get(receipt,"applyStartedAt"),out start)&&Get(receipt,"applyStartedAt")==Get(state,"applyStartedAt")&&Get(receipt,"releaseId")==Get(state,"releaseId");
 }
 public static Dictionary<string,string> Complete(IDictionary<string,string> transaction,string result) {
  if(result!="installed"&&result!="cancelled"&&result!="failed-recoverable"&&result!="repair-required")throw new InvalidDataException("System 更新结果无效。");
  var values=new Dictionary<string,string>(transaction,StringComparer.OrdinalIgnoreCase);
  values["systemNsisUpdate"]="1";values["systemNsisResult"]=result;values["status"]=result=="repair-required"?"repair-required":"idle";
  if(result=="repair-required")values["appExecutable"]=RepairExecutable;
  values["updatedAt"]=DateTime.UtcNow.ToString("o");return values;
 }
 public static Dictionary<string,string> Read(string path) {try {var info=new FileInfo(path);if(!info.Exists||info.Length>65536||(info.Attributes&FileAttributes.ReparsePoint)!=0)return new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);return new Dictionary<string,string>(KeyValueFile.Read(path),StringComparer.OrdinalIgnoreCase);} catch(Exception){return new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);}}
 public static string Get(IDictionary<string,string> values,string key){string value;return values.TryGetValue(key,out value)?value:null;}
 public static bool SamePath(string left,string right){if(String.IsNullOrWhiteSpace(left)||String.IsNullOrWhiteSpace(right))return false;try{string l=Path.GetFullPath(left).TrimEnd('\\','/'),r=Path.GetFullPath(right).TrimEnd('\\','/');return String.Equals(l,r,StringComparison.OrdinalIgnoreCase);}catch(Exception){return false;}}
}

internal sealed class UpdatingForm : Form {
 private readonly LauncherContext context;private readonly Label headingLabel;private readonly Label bodyLabel;private readonly ProgressBar progressBar;private readonly Timer pollTimer;private readonly Func<bool> acknowledgeHandoff;private bool allowClose;
 public UpdatingForm(LauncherContext context,Func<bool> acknowledgeHandoff=null) {
  this.context=context;this.acknowledgeHandoff=acknowledgeHandoff;var strings=context.Strings;Text=strings.Get("windowTitle");
  StartPosition=FormStartPosition.CenterScreen;FormBorderStyle=FormBorderStyle.FixedDialog;MaximizeBox=false;MinimizeBox=false;ControlBox=false;ShowInTaskbar=true;
  AutoScaleDimensions=new SizeF(96,96);AutoScaleMode=AutoScaleMode.Dpi;AutoSize=true;AutoSizeMode=AutoSizeMode.GrowAndShrink;Font=SystemFonts.MessageBoxFont;
  var panel=new TableLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,ColumnCount=1,RowCount=3,Location=Point.Empty,Margin=Padding.Empty,Padding=new Padding(24,20,24,20)};
  panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,372));panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));panel.RowStyles.Add(new RowStyle(SizeType.Absolute,8));
  headingLabel=new Label{AutoSize=true,Dock=DockStyle.Fill,Font=new Font(Font.FontFamily,10.5F,FontStyle.Bold,GraphicsUnit.Point),Margin=new Padding(0,0,0,8),MaximumSize=new Size(372,0),Text=strings.Get("updatingHeading")};panel.Controls.Add(headingLabel,0,0);
  bodyLabel=new Label{AutoSize=true,Dock=DockStyle.Fill,Margin=new Padding(0,0,0,16),MaximumSize=new Size(372,0),Text=context.UpdatingBody};panel.Controls.Add(bodyLabel,0,1);
  progressBar=new ProgressBar{Dock=DockStyle.Fill,Margin=Padding.Empty,MinimumSize=new Size(0,8),Style=ProgressBarStyle.Marquee,MarqueeAnimationSpeed=32};panel.Controls.Add(progressBar,0,2);
  Controls.Add(panel);
  pollTimer=new Timer{Interval=500};pollTimer.Tick+=OnPoll;pollTimer.Start();
 }
 public bool HandoffAcknowledged{get;private set;}
 protected override void OnShown(EventArgs eventArguments){base.OnShown(eventArguments);LauncherDiagnostics.Record("window_shown");if(acknowledgeHandoff==null)HandoffAcknowledged=true;else{HandoffAcknowledged=acknowledgeHandoff();if(!HandoffAcknowledged){allowClose=true;Close();}}}
 protected override void OnFormClosing(FormClosingEventArgs eventArguments){if(!allowClose&&eventArguments.CloseReason==CloseReason.UserClosing){eventArguments.Cancel=true;return;}base.OnFormClosing(eventArguments);} 
 protected override void Dispose(bool disposing){if(disposing)pollTimer.Dispose();base.Dispose(disposing);} 
 private void OnPoll(object sender,EventArgs eventArguments){
  UpdatePollResult result;try{result=context.PollUpdate();}catch(IOException){result=UpdatePollResult.Failed;}catch(UnauthorizedAccessException){result=UpdatePollResult.Failed;}
  if(result==UpdatePollResult.NoCandidate||result==UpdatePollResult.CandidateStarted){headingLabel.Text=context.Strings.Get("updatingHeading");bodyLabel.Text=context.UpdatingBody;return;}
  pollTimer.Stop();if(result==UpdatePollResult.Completed||result==UpdatePollResult.Cancelled||result==UpdatePollResult.RolledBack){allowClose=true;Close();return;}
  progressBar.Style=ProgressBarStyle.Blocks;headingLabel.Text=context.Strings.Get("recoveryHeading");bodyLabel.Text=context.RecoveryBody;allowClose=true;ControlBox=true;
 }
}
}
