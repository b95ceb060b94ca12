/*
 * Removes the installed game in two steps. Started without a "--remove <folder>" pair, it copies
 * its own executable to the temp folder under a unique name, starts that copy with "--remove", the
 * quoted folder of the running executable and any "--silent" flag, and exits. The copy then takes
 * a session-wide mutex and runs the uninstall, either silently or through SetupForm.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
namespace LostHopelessTD.Setup
{
internal static class Program
{
[STAThread]
static int Main(string[] args)
{
CultureInfo english=CultureInfo.GetCultureInfo("en-US");
// Both the defaults for new threads and the current thread are set, so formatting and resource
// lookup do not follow the user's locale.
CultureInfo.DefaultThreadCurrentCulture=english;CultureInfo.DefaultThreadCurrentUICulture=english;
Thread.CurrentThread.CurrentCulture=english;Thread.CurrentThread.CurrentUICulture=english;
bool silent=args.Contains("--silent");bool remove=true;
string directory=Path.GetDirectoryName(Application.ExecutablePath);
// The folder comes from the argument only when a value follows "--remove"; a trailing "--remove"
// alone takes the relaunch path.
int removeIndex=Array.IndexOf(args,"--remove");
if(removeIndex>=0&&removeIndex+1<args.Length)
directory=args[removeIndex+1];
else
{
string copy=Path.Combine(Path.GetTempPath(),"LostHopelessTD-uninstall-"+Guid.NewGuid().ToString("N")+".exe");
File.Copy(Application.ExecutablePath,copy);
// Because the copy runs from the temp folder with the temp folder as working directory, this
// executable and its folder are not held open once this process returns.
Process.Start(new ProcessStartInfo(copy,"--remove "+Engine.Quote(directory)+(silent?" --silent":"")){UseShellExecute=false,WorkingDirectory=Path.GetTempPath()});
return 0;
}
try
{
using(Mutex mutex=new Mutex(false,"Local\\LostHopelessTD.Setup"))
{
bool acquired=false;
try
{
// WaitOne(0) does not wait. An abandoned mutex still gives ownership to this thread, so it counts
// as acquired.
try{acquired=mutex.WaitOne(0);}catch(AbandonedMutexException){acquired=true;}
if(!acquired)throw new IOException("Another Lost Hopeless TD installation or uninstallation is already running.");
if(silent)
{
if(remove)Engine.Uninstall(directory,delegate(int v,string m){});
else Engine.Install(directory,false,delegate(int v,string m){});
}
else
{
Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
Application.Run(new SetupForm(remove,directory));
}
}
finally
{
// ReleaseMutex throws for a thread that does not own the mutex, hence the check.
if(acquired)mutex.ReleaseMutex();
}
}
return 0;
}
catch(Exception exception)
{
Engine.Log(exception);
if(!silent)MessageBox.Show(exception.Message,"Lost Hopeless TD",MessageBoxButtons.OK,MessageBoxIcon.Error);
return 1;
}
}
}
internal static class Build
{
internal const string Version="ALPHA";
internal const string NumericVersion="0.1.0";
internal const string PayloadHash="";
}
}
