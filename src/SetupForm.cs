/*
 * Runs one install or uninstall in a fixed-layout window. In remove mode the constructor makes the
 * folder read-only and disables or hides the browse button and the shortcut option. Start runs the
 * Engine call on a worker thread, passes its progress back to the UI thread, then turns the action
 * button into Finish. A second click can launch the game and closes the form.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
namespace LostHopelessTD.Setup
{
internal sealed class SetupForm:Form
{
readonly bool remove;
readonly TextBox directory=new TextBox();
readonly CheckBox desktop=new CheckBox();
readonly CheckBox launch=new CheckBox();
readonly ProgressBar progress=new ProgressBar();
readonly Label status=new Label();
readonly Button action=new Button();
readonly Button close=new Button();
readonly Button browse=new Button();
bool busy;
/// <summary>
/// completed is set only after the Engine call succeeds, so after a failure the same button runs
/// the operation again.
/// </summary>
bool completed;
internal SetupForm(bool uninstall,string initialDirectory)
{
remove=uninstall;
Text="Lost Hopeless TD"+(remove?" - Uninstall":" - Setup ALPHA");
ClientSize=new Size(760,505);FormBorderStyle=FormBorderStyle.FixedSingle;MaximizeBox=false;
StartPosition=FormStartPosition.CenterScreen;BackColor=Color.FromArgb(15,23,28);ForeColor=Color.FromArgb(223,222,207);
Font=new Font("Segoe UI",10);Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
PictureBox logo=new PictureBox{Bounds=new Rectangle(22,12,130,130),SizeMode=PictureBoxSizeMode.Zoom};
// GDI+ needs the source stream to stay open for the life of an image read from it. Copying the
// image into a new Bitmap lets both the stream and the source image be disposed here.
using(Stream s=System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Branding.png"))
using(Image image=Image.FromStream(s))logo.Image=new Bitmap(image);
Controls.Add(logo);
AddLabel("LOST HOPELESS TD",174,30,550,36,23,Color.FromArgb(242,166,70));
AddLabel("NO HOPE. ONLY DELAY.",178,72,540,22,11,ForeColor);
AddLabel("Version: ALPHA",178,118,390,22,10,Color.FromArgb(151,160,162));
AddLabel("Publisher: solsarel.de",570,118,164,22,10,Color.FromArgb(151,160,162));
AddLabel(remove?"Installation folder":"Choose installation folder",24,172,700,25,11,ForeColor);
directory.Bounds=new Rectangle(24,206,594,29);directory.Text=initialDirectory;directory.ReadOnly=remove;Controls.Add(directory);
StyleButton(browse,"...",new Rectangle(632,203,102,34));browse.Enabled=!remove;
browse.Click+=delegate{
using(FolderBrowserDialog dialog=new FolderBrowserDialog{SelectedPath=directory.Text,Description="Choose a parent folder. A Lost Hopeless TD subfolder will be used unless you select an existing game installation."})
if(dialog.ShowDialog(this)==DialogResult.OK)directory.Text=Engine.InstallationDirectoryForSelection(dialog.SelectedPath);};
desktop.Text="Create a desktop shortcut";desktop.Bounds=new Rectangle(24,253,700,28);desktop.Visible=!remove;Controls.Add(desktop);
AddLabel(remove?"Only installed files will be removed. Your saved games will be kept.":"Includes Java runtime, Start menu shortcuts and an uninstaller.",24,298,710,44,10,Color.FromArgb(151,160,162));
progress.Bounds=new Rectangle(24,354,710,16);Controls.Add(progress);status.Bounds=new Rectangle(24,384,710,42);status.Text="Ready.";Controls.Add(status);
launch.Text="Launch Lost Hopeless TD now";launch.Bounds=new Rectangle(220,449,320,30);launch.Visible=false;Controls.Add(launch);
StyleButton(close,"Cancel",new Rectangle(24,443,160,40));close.Click+=delegate{Close();};
StyleButton(action,remove?"Uninstall":"Install",new Rectangle(552,443,182,40));action.Click+=Start;
// While busy is set, every close request is cancelled, including the title-bar button and Alt+F4,
// not just the disabled Cancel button.
FormClosing+=delegate(object sender,FormClosingEventArgs args){if(busy)args.Cancel=true;};
Paint+=delegate(object sender,PaintEventArgs args){using(Pen pen=new Pen(Color.FromArgb(173,119,62),2))
{args.Graphics.DrawRectangle(pen,6,6,ClientSize.Width-13,ClientSize.Height-13);args.Graphics.DrawLine(pen,24,153,734,153);}};
}
void AddLabel(string text,int left,int top,int width,int height,int size,Color color)
{Controls.Add(new Label{Text=text,Bounds=new Rectangle(left,top,width,height),Font=new Font("Segoe UI",size),ForeColor=color});}
void StyleButton(Button button,string text,Rectangle bounds)
{
button.Text=text;button.Bounds=bounds;button.FlatStyle=FlatStyle.Flat;button.BackColor=Color.FromArgb(34,47,54);
button.ForeColor=ForeColor;button.FlatAppearance.BorderColor=Color.FromArgb(173,119,62);Controls.Add(button);
}
/// <summary>
/// Because this is an event handler, async void is used here. Exceptions from the awaited task are
/// caught below, and the code after the await resumes on the UI thread.
/// </summary>
async void Start(object sender,EventArgs args)
{
if(completed)
{
// The launch checkbox becomes visible only after a successful install, so Finish after an
// uninstall just closes the form.
if(launch.Visible&&launch.Checked)
Process.Start(new ProcessStartInfo(Path.Combine(directory.Text,Engine.ExeName)){WorkingDirectory=directory.Text,UseShellExecute=false});
Close();return;
}
// The control values are read here on the UI thread, because the worker delegate must not touch
// controls.
string target=directory.Text;bool createDesktop=desktop.Checked;
busy=true;action.Enabled=false;close.Enabled=false;browse.Enabled=false;directory.Enabled=false;desktop.Enabled=false;
// Engine calls this from the worker thread. BeginInvoke queues each update on the UI thread
// without blocking the worker; the value must lie within the bar's range, which is 0 to 100 by
// default.
Action<int,string> progressCallback=delegate(int value,string message){BeginInvoke(new Action(delegate{progress.Value=value;status.Text=message;}));};
try
{
await System.Threading.Tasks.Task.Run(delegate
{
if(remove)Engine.Uninstall(target,progressCallback);else Engine.Install(target,createDesktop,progressCallback);
});
completed=true;
action.Text="Finish";launch.Visible=!remove;close.Text="Close";
}
catch(Exception exception)
{
Engine.Log(exception);status.Text=exception.Message;
MessageBox.Show(this,exception.Message,"Operation not completed",MessageBoxButtons.OK,MessageBoxIcon.Error);
// Only in install mode are the inputs unlocked again after a failure; in remove mode they stay as
// the constructor set them.
browse.Enabled=!remove;directory.Enabled=!remove;desktop.Enabled=!remove;
}
finally{busy=false;action.Enabled=true;close.Enabled=true;}
}
}
}
