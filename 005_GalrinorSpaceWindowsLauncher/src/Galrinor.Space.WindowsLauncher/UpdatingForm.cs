/*
 * Shows a dialog with a marquee progress bar while an update runs, and polls the launcher context
 * every 500 ms. The constructor builds the layout and starts the timer. OnShown then calls the
 * optional handoff callback and closes the form if it returns false. Each tick either refreshes
 * the text and keeps waiting, closes the form, or switches to a recovery message. The shared
 * allowClose flag decides whether OnFormClosing cancels a close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
namespace Galrinor.Space.WindowsLauncher {
internal sealed class UpdatingForm : Form {
 /// <summary>
 /// allowClose stays false until the form closes itself or enters recovery; until then user close
 /// attempts are cancelled.
 /// </summary>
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
 /// <summary>
 /// Close() reports CloseReason.UserClosing, so allowClose must be set first or OnFormClosing would
 /// cancel it.
 /// </summary>
 protected override void OnShown(EventArgs eventArguments){base.OnShown(eventArguments);LauncherDiagnostics.Record("window_shown");if(acknowledgeHandoff==null)HandoffAcknowledged=true;else{HandoffAcknowledged=acknowledgeHandoff();if(!HandoffAcknowledged){allowClose=true;Close();}}}
 /// <summary>
 /// Only UserClosing is blocked; other close reasons, such as Windows shutting down, always pass
 /// through.
 /// </summary>
 protected override void OnFormClosing(FormClosingEventArgs eventArguments){if(!allowClose&&eventArguments.CloseReason==CloseReason.UserClosing){eventArguments.Cancel=true;return;}base.OnFormClosing(eventArguments);} 
 protected override void Dispose(bool disposing){if(disposing)pollTimer.Dispose();base.Dispose(disposing);} 
 private void OnPoll(object sender,EventArgs eventArguments){
  // IO and access errors count as Failed, which leads to the recovery view.
  UpdatePollResult result;try{result=context.PollUpdate();}catch(IOException){result=UpdatePollResult.Failed;}catch(UnauthorizedAccessException){result=UpdatePollResult.Failed;}
  // The text is re-read on every tick, so changes to UpdatingBody appear while the timer keeps
  // running.
  if(result==UpdatePollResult.NoCandidate||result==UpdatePollResult.CandidateStarted){headingLabel.Text=context.Strings.Get("updatingHeading");bodyLabel.Text=context.UpdatingBody;return;}
  // The timer stops first so no later tick overrides the final state; any result not listed here,
  // such as Failed, falls through to recovery.
  pollTimer.Stop();if(result==UpdatePollResult.Completed||result==UpdatePollResult.Cancelled||result==UpdatePollResult.RolledBack){allowClose=true;Close();return;}
  // Restoring the control box lets the user dismiss the recovery message.
  progressBar.Style=ProgressBarStyle.Blocks;headingLabel.Text=context.Strings.Get("recoveryHeading");bodyLabel.Text=context.RecoveryBody;allowClose=true;ControlBox=true;
 }
}
}
