/*
 * Handles self-update and self-test arguments before startup, lets only one launcher run per
 * session, and runs the window. Unhandled UI exceptions are logged and shown, and the app keeps
 * running.
 */
using System.Windows; using System.Windows.Threading; using RO3Emu;
namespace LormeDex;
internal static class Program{[STAThread]public static void Main(string[] args){if(args.Length==2&&args[0]=="--apply-launcher-update"){LauncherSelfUpdate.Install(args[1]);return;}
 if(args.Length==2&&args[0]=="--launcher-update-complete")LauncherSelfUpdate.CompletionJob=args[1];
 LauncherSelfUpdate.SkipOnce=args.Contains("--launcher-update-recovered");
 // A second instance exits quietly when the mutex is already owned.
 if(args.Contains("--self-test")){SelfTest.Run();return;}using var single=new Mutex(true,@"Local\LormeDex.Launcher",out bool owner);if(!owner)return;
 var app=new Application();app.DispatcherUnhandledException+=(_,e)=>{LauncherWindow.Log(e.Exception.ToString());MessageBox.Show("LormeDex encountered an error. Details were saved in launcher.log.","LormeDex");e.Handled=true;};app.Run(new LauncherWindow());}}
