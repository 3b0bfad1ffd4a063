/*
 * Starts the bundled node server, reads the local address it prints, opens that address in the
 * browser, and keeps a tray icon alive for as long as the server runs. A two-second timer shares a
 * queue with the tray: on some ticks it fetches due.tsv and queues title and text pairs, and on
 * others it shows one queued balloon. With --uninstall it instead deletes the listed product
 * files, matching shortcuts and registry entries, and moves its own exe to the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
class Orbita {
  const string RunKey="Software\\Microsoft\\Windows\\CurrentVersion\\Run", RunName="DordetroKairos", Product="Dordetro Kairos";
  static string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","OrbitaAura");
  static string exe=Path.Combine(root,"Orbita.exe");
  static string desktop=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Dordetro Kairos.lnk");
  static string start=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Dordetro Kairos.lnk");
  // Only product files are removed.
  static string[] files={"Orbita.exe","node.exe","NODE-LICENSE.txt","index.html","style.css","app.js","store.js","backend.js","aura-local.js","version.json","reminders.js","web/planet.js","hills.svg","models.mjs","filestore.mjs","server.mjs","LEEME.md"};
  const string UninstallKey="Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\OrbitaAura";
  /// <summary>
  /// Runs node.exe with server.mjs, with both output streams redirected and no window, passing the
  /// port in ORBITA_PORT and, when given, the data folder in ORBITA_DATA. NODE_OPTIONS is removed
  /// from the inherited environment so the child does not receive it.
  /// </summary>
  static Process Server(string dir,int port,bool open,string data=null){
    var p=new ProcessStartInfo(Path.Combine(dir,"node.exe"),"server.mjs --desktop");p.RedirectStandardOutput=true;p.RedirectStandardError=true;p.UseShellExecute=false;p.CreateNoWindow=true;p.WorkingDirectory=dir;
    p.EnvironmentVariables["ORBITA_PORT"]=port.ToString();if(data!=null)p.EnvironmentVariables["ORBITA_DATA"]=data;p.EnvironmentVariables.Remove("NODE_OPTIONS");return Process.Start(p);}
  // Mono's shell execute finds xdg-open for a URL but does not run it, so under Mono it is run directly.
  static void Browse(string url){if(Type.GetType("Mono.Runtime")!=null)Process.Start("xdg-open",url);else Process.Start(url);}
  static void Error(string msg){MessageBox.Show(msg,Product,MessageBoxButtons.OK,MessageBoxIcon.Error);}
  [STAThread]static int Main(string[] args){
    try{
      Application.EnableVisualStyles();
      if(args.Length==1&&args[0]=="--uninstall"){Remove();return 0;}
      // Only a single argument of exactly "--background" stops the browser from opening; any other
      // arguments start normally.
      var fromRun=args.Length==1&&args[0]=="--background";Process server=Server(root,5173,true);
      using(server){
        // Blocks until the server prints its first line, so the URL is known before the browser or
        // the tray uses it; both streams are then drained so the server never waits on a full pipe.
        var url=Address(server);server.StandardOutput.BaseStream.CopyToAsync(Stream.Null);server.StandardError.BaseStream.CopyToAsync(Stream.Null);
        if(!fromRun)Browse(url);
        // If the server has already exited within 800 ms of printing its address, the launcher
        // returns 0 without showing a tray icon.
        if(server.WaitForExit(800))return 0;using(var tray=new NotifyIcon()){
        tray.Icon=System.Drawing.Icon.ExtractAssociatedIcon(exe);tray.Text=Product;tray.Visible=true;
        tray.ContextMenuStrip=new ContextMenuStrip();
        EventHandler open=(s,e)=>Browse(url);
        tray.DoubleClick+=open;tray.BalloonTipClicked+=open;
        tray.ContextMenuStrip.Items.Add("Abrir Dordetro Kairos",null,open);
        tray.ContextMenuStrip.Items.Add("Salir",null,(s,e)=>Application.Exit());
        // Datos de recordatorios para la instancia actual; se cierra al salir.
        Queue<string[]>queue=new Queue<string[]>();int ticks=0;var timer=new Timer{Interval=2000};
        // The tick count is tested before it is incremented, so the first tick (0) fetches but has
        // nothing to show yet. The first balloon appears at tick 3, six seconds in; later balloons
        // come at most every six seconds and fetches every thirty.
        timer.Tick+=(s,e)=>{
          if(server.HasExited){Application.Exit();return;}
          if(queue.Count>0&&ticks%3==0){var b=queue.Dequeue();tray.ShowBalloonTip(8000,b[0],b[1],ToolTipIcon.Info);}
          // Each non-empty line is split on tabs: field 0 is the title, field 1 is the text (empty
          // if missing), and any further fields are ignored. Failed downloads are swallowed, and
          // the next try comes 15 ticks later.
          if(ticks++%15==0){try{using(var c=new WebClient()){c.Proxy=null;c.Encoding=Encoding.UTF8;var t=c.DownloadString(url+"/due.tsv");foreach(var l in t.Split(new[]{'\n'},StringSplitOptions.RemoveEmptyEntries)){var f=l.Split('\t');queue.Enqueue(new[]{f[0],f.Length>1?f[1]:""});}}}catch(Exception){}}
        };timer.Start();try{Application.Run();}finally{tray.Visible=false;if(!server.HasExited)server.Kill();}}}
      // Both paths return 1; a single "--check" argument writes the exception to stderr instead of
      // showing a dialog.
      return 0;}catch(Exception ex){if(args.Length==1&&args[0]=="--check"){Console.Error.WriteLine(ex);return 1;}Error(ex.Message);return 1;}}
  /// <summary>
  /// Waits at most 15 s for the first stdout line; on timeout the server is killed before throwing.
  /// </summary>
  static string Address(Process p){var task=p.StandardOutput.ReadLineAsync();if(!task.Wait(15000)){if(!p.HasExited)p.Kill();throw new Exception("El servidor tardó demasiado en iniciar.");}
    // A null line means stdout closed before anything was printed, so stderr is read into the
    // error message.
    var url=task.Result;if(url==null)throw new Exception("No se pudo iniciar Dordetro Kairos.\n"+p.StandardError.ReadToEnd());
    // Only accept the server's own local origin as the tray/app address.
    if(!Regex.IsMatch(url,@"^http://127\.0\.0\.1:\d{1,5}$"))throw new Exception("Dirección local inesperada.");
    return url;}
  static void Remove(){
    // Only the installed copy uninstalls; any other copy returns silently.
    if(!string.Equals(Application.ExecutablePath,exe,StringComparison.OrdinalIgnoreCase))return;
    if(MessageBox.Show("¿Desinstalar Dordetro Kairos? Tus datos se conservarán en la carpeta %APPDATA%\\Dordetro\\Agenda.",Product,MessageBoxButtons.YesNo)!=DialogResult.Yes)return;
    // Refuse while another instance from this exact path is running; never kill any process.
    foreach(var p in Process.GetProcessesByName("Orbita"))if(p.Id!=Process.GetCurrentProcess().Id){if(p.MainModule.FileName==exe)throw new Exception("Primero cierra Dordetro Kairos u Órbita desde el icono junto al reloj.");}
    // Orbita.exe is skipped here because it is moved last. The web folder is removed only if it is
    // empty after web/planet.js is gone.
    foreach(var f in files)if(f!="Orbita.exe")File.Delete(Path.Combine(root,f));string web=Path.Combine(root,"web");if(Directory.Exists(web)&&Directory.GetFileSystemEntries(web).Length==0)Directory.Delete(web);File.Delete(Path.Combine(root,"port.txt"));
    // Passing false keeps a missing Run value from throwing.
    using(var run=Registry.CurrentUser.OpenSubKey(RunKey,true))if(run!=null)run.DeleteValue(RunName,false);
    // Only shortcuts that point to this exe are deleted.
    foreach(var shortcut in new[]{start,desktop})if(File.Exists(shortcut)){dynamic shell=Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");if(shell.CreateShortcut(shortcut).TargetPath==exe)File.Delete(shortcut);}
    // Remaining PE is the running file that Windows unlocks after this process exits.
    File.Move(exe,Path.Combine(Path.GetTempPath(),"Orbita-"+Guid.NewGuid().ToString("N")+".tmp"));if(Directory.GetFileSystemEntries(root).Length==0)Directory.Delete(root);Registry.CurrentUser.DeleteSubKey(UninstallKey,false);}}
