/*
 * Parses the command line, resolves the profile directory and takes a named mutex keyed on that
 * profile's identity. If another process holds the mutex, this process forwards the file or
 * focuses that process's window and exits. Only when both calls fail does it go on and run its own
 * instance anyway. The mutex is released after the message loop ends and the browser has shut
 * down.
 */
using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Inklet {
    /// <summary>
    /// Start: Inklet.exe [FILE] [--profile DIR] [--debug-port PORT] [--relaunch-from-update]. One instance
    /// runs per profile; a second start hands FILE to it.
    /// </summary>
    public static class Program {
        static Mutex singleInstance;
        [STAThread]
        static void Main(string[] args) {
            string file=null,profile=null,port=null;bool relaunched=false;
            for(int i=0;i<args.Length;i++){
                // A flag's value is the next argument. A flag given last has no value, so it
                // becomes FILE if none was set yet, like any other word that is not a flag. Later
                // words that are not flags are ignored.
                if(args[i]=="--profile"&&i+1<args.Length)profile=args[++i];
                else if(args[i]=="--debug-port"&&i+1<args.Length)port=args[++i];
                else if(args[i]=="--relaunch-from-update")relaunched=true;
                else if(file==null)file=args[i];
            }
            string defaultProfile=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Inklet");
            profile=Path.GetFullPath(profile??defaultProfile);
            string identity=ShellIntegration.Identity(profile);
            bool owned;
            singleInstance=new Mutex(true,"Local\\"+identity,out owned);
            // After an update the old process may still be closing: wait for it a few seconds.
            if(!owned&&relaunched){try{owned=singleInstance.WaitOne(5000);}catch(AbandonedMutexException){owned=true;}}
            if(!owned){
                if(ShellIntegration.ForwardOpen(identity,file)||ShellIntegration.FocusExistingWindow(identity))return;
            }
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            InkletApplication application=new InkletApplication(profile,file,port,string.Equals(profile,defaultProfile,StringComparison.OrdinalIgnoreCase));
            Application.Run(application);
            application.WaitForBrowserShutdown();
            ReleaseSingleInstanceMutex();
        }
        public static void ReleaseSingleInstanceMutex(){
            // Exchange makes a second call a no-op. ReleaseMutex throws ApplicationException when
            // this thread does not own the mutex, as when forwarding failed and this instance runs
            // without it.
            Mutex held=Interlocked.Exchange(ref singleInstance,null);
            if(held==null)return;
            try{held.ReleaseMutex();}catch(ApplicationException){}
            held.Dispose();
        }
    }
}
