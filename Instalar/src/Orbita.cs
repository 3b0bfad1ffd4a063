/*
 * Installs a bundled local web app for the current user, and can instead test its server end to
 * end. Main runs Verify when the only argument is --check. Otherwise it shows a form whose Install
 * button calls Install. Install refuses to run if a copy of the app is open or the folder belongs
 * to something else. It then unpacks the embedded app.zip through Extract, registers an uninstall
 * entry, makes shortcuts, replaces older shortcuts that target the same exe, and sets the login
 * entry. Verify unpacks into a temp folder and uses Server and Address to start node.exe and read
 * the local address it prints.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Net;
using System.Net.Sockets;
using System.Security.Principal;
using System.Windows.Forms;
using Microsoft.Win32;
class Orbita
{
 /// <summary>
 /// Install writes or deletes RunName under RunKey. The presence of UninstallKey marks the folder as a
 /// previous install of this product.
 /// </summary>
 const string RunKey="Software\\Microsoft\\Windows\\CurrentVersion\\Run", RunName="DordetroKairos", Product="Dordetro Kairos", UninstallKey="Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\OrbitaAura";
 static string root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Programs","OrbitaAura");
 static string exe=Path.Combine(root,"Orbita.exe");
 static string desktop=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),"Dordetro Kairos.lnk");
 static string start=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs),"Dordetro Kairos.lnk");
 /// <summary>
 /// Extract copies exactly these entries and Verify deletes the same list. An entry missing from
 /// app.zip stops extraction with an exception. "web/planet.js" needs the web folder to exist
 /// first.
 /// </summary>
 static string[] files=new string[]{"Orbita.exe","node.exe","NODE-LICENSE.txt","index.html","style.css","app.js","store.js","backend.js","aura-local.js","version.json","reminders.js","web/planet.js","hills.svg","models.mjs","filestore.mjs","server.mjs","LEEME.md"};

 /// <summary>
 /// Output is redirected so Address can read the first stdout line. The port and optional data
 /// folder reach server.mjs through environment variables. NODE_OPTIONS is removed so an inherited
 /// value is not passed to node.
 /// </summary>
 static Process Server(string dir,int port,bool open,string data=null)
 {
  var f=new ProcessStartInfo(Path.Combine(dir,"node.exe"),"server.mjs --desktop");
  f.RedirectStandardOutput=true;f.RedirectStandardError=true;f.UseShellExecute=false;f.CreateNoWindow=true;f.WorkingDirectory=dir;f.EnvironmentVariables["ORBITA_PORT"]=port.ToString();if(data!=null)f.EnvironmentVariables["ORBITA_DATA"]=data;f.EnvironmentVariables.Remove("NODE_OPTIONS");return Process.Start(f);
 }
 static void Error(string msg){MessageBox.Show(msg,Product,MessageBoxButtons.OK,MessageBoxIcon.Error);}
 [STAThread]
 static int Main(string[] args)
 {
  try
  {
   Application.EnableVisualStyles();
   if(!Environment.Is64BitOperatingSystem) throw new Exception("Se necesita Windows de 64 bits.");
   // Check mode applies only when --check is the sole argument; any other arguments open the
   // installer form.
   if(args.Length==1 && args[0]=="--check"){Verify();return 0;}
   using(var f=new Form())
   {
    f.Text="Instalar Dordetro Kairos";f.ClientSize=new Size(480,334);f.StartPosition=FormStartPosition.CenterScreen;f.FormBorderStyle=FormBorderStyle.FixedDialog;f.MaximizeBox=false;f.MinimizeBox=false;
    f.Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
    f.BackColor=Color.FromArgb(16,17,31);f.ForeColor=Color.FromArgb(245,244,255);f.Font=new Font("Segoe UI",10f);
    var title=new Label{Text=Product,Left=25,Top=20,Width=425,Height=48,ForeColor=Color.FromArgb(203,180,255),Font=new Font("Segoe UI",21f,FontStyle.Bold)};
    var intro=new Label{Text="Tu tiempo, en orden   ·   v1.3.1\n\nSe instalará para tu usuario y se abrirá en tu navegador.\nLas tareas se guardan en archivos de tu equipo (carpeta Dordetro\\Agenda).",Left=29,Top=74,Height=92,Width=440};
    var link=new CheckBox{Text="Crear acceso directo en el escritorio",Checked=true,Top=169,Left=30,Width=415};
    var run=new CheckBox{Text="Abrir Dordetro Kairos al terminar",Checked=true,Top=197,Left=30,Width=415};
    var auto=new CheckBox{Text="Iniciar con Windows para avisarme con la app cerrada",Checked=true,Top=225,Left=30,Width=415};
    var cancel=new Button{Text="Cancelar",FlatStyle=FlatStyle.Flat,DialogResult=DialogResult.Cancel,Left=200,Top=278,Width=110,Height=36};
    var go=new Button{Text="Instalar",BackColor=title.ForeColor,ForeColor=f.BackColor,FlatStyle=FlatStyle.Flat,Left=320,Top=278,Width=130,Height=36};
    // Install runs on the UI thread, so the button is disabled and repainted before the form
    // blocks. On failure the button is restored so the user can retry.
    go.Click+=delegate{ go.Enabled=false;go.Text="Instalando…";f.Refresh();
      try{Install(link.Checked,auto.Checked);if(run.Checked)Process.Start(exe);else MessageBox.Show("Instalación completada. Abre Dordetro Kairos desde Inicio.",Product);f.Close();}
      catch(Exception ex){Error(ex.Message);go.Enabled=true;go.Text="Instalar";}};
    f.Controls.AddRange(new Control[]{title,intro,link,run,auto,cancel,go});f.CancelButton=cancel;f.ShowDialog();
   }
   return 0;
  }catch(Exception ex){if(args.Length==1&&args[0]=="--check"){Console.Error.WriteLine(ex);return 1;}Error(ex.Message);return 1;}
 }
 static string Address(Process p)
 {
  var line=p.StandardOutput.ReadLineAsync();
  if(!line.Wait(15000)){if(!p.HasExited)p.Kill();throw new Exception("El servidor tardó demasiado en iniciar.");}
  string address=line.Result;
  if(address==null)throw new Exception("No se pudo iniciar Dordetro Kairos.\n"+p.StandardError.ReadToEnd());
  if(!Regex.IsMatch(address,"^http://127\\.0\\.0\\.1:\\d{1,5}$"))throw new Exception("Dirección local inesperada.");
  return address;
 }
 static void Extract(string dir)
 {
  // Creates dir and its web subfolder, because File.Create does not create parent directories.
  Directory.CreateDirectory(Path.Combine(dir,"web"));
  using(var a=new ZipArchive(Assembly.GetExecutingAssembly().GetManifestResourceStream("app.zip")))
   foreach(string f in files)using(Stream source=a.GetEntry(f).Open())using(var target=File.Create(Path.Combine(dir,f)))source.CopyTo(target);
 }
 static void Verify()
 {
  var tmp=Path.Combine(Path.GetTempPath(),"OrbitaCheck-"+Guid.NewGuid().ToString("N"));
  try{Extract(tmp);
   // Holds a loopback port open so the server is started on a busy port; the check expects it to
   // choose another one.
   var first=new TcpListener(IPAddress.Loopback,0);first.Start();
   int busy=((IPEndPoint)first.LocalEndpoint).Port;
   using(var server=Server(tmp,busy,false,Path.Combine(tmp,"datos")))
   try
   {
    using(WebClient http=new WebClient())
    {
     // The listener is released only after the server has reported its address.
     http.Proxy=null;string url=Address(server);first.Stop();
     if(!http.DownloadString(url+"/").Contains(Product)||!http.DownloadString(url+"/app.js").Contains("orbita.v1"))throw new Exception("Identidad o almacenamiento incorrectos.");
     if(new Uri(url).Port==busy)throw new Exception("No se cambió el puerto ocupado.");
     // A second server on the same busy port and data folder must print the same address and exit
     // with code 0 within 5 seconds. This shows it reused the running instance instead of starting
     // another.
     using(var second=Server(tmp,busy,false,Path.Combine(tmp,"datos")))
     {try{if(Address(second)!=url||!second.WaitForExit(5000)||second.ExitCode!=0)throw new Exception("No se reutilizó el servidor.");}finally{if(!second.HasExited)second.Kill();}}
     // Polls /state up to 30 times, 200 ms apart (about 6 seconds), ignoring WebExceptions. It
     // fails at once if the server exits.
     for(int i=0;i<30;i++){try{if(http.DownloadString(url+"/state").Contains("orbita"))break;}catch(WebException){}if(server.HasExited||i==29)throw new Exception("Fallo al iniciar el servidor");System.Threading.Thread.Sleep(200);}
     // Each asset must be at least 200 bytes. The exception message is the path that failed.
     foreach(var u in new[]{"/","/app.js","/store.js","/reminders.js","/backend.js","/aura-local.js","/web/planet.js","/hills.svg","/style.css"})if(http.DownloadData(url+u).Length<200)throw new Exception(u);
     if(!http.DownloadString(url+"/data").Contains("\"rev\""))throw new Exception("El almacenamiento en archivos no responde.");
    }
   }
   finally{first.Stop();if(!server.HasExited){server.Kill();server.WaitForExit();}}
  }
  finally{foreach(string f in files)File.Delete(Path.Combine(tmp,f));File.Delete(Path.Combine(tmp,"port.txt"));if(Directory.Exists(Path.Combine(tmp,"datos")))Directory.Delete(Path.Combine(tmp,"datos"),true);if(Directory.Exists(Path.Combine(tmp,"web")))Directory.Delete(Path.Combine(tmp,"web"));if(Directory.Exists(tmp))Directory.Delete(tmp);}
 }
 static void Shortcut(string path)
 {
  // Uses late-bound WScript.Shell COM. The ",0" suffix selects the first icon in the exe.
  dynamic shell=Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
  dynamic s=shell.CreateShortcut(path);s.TargetPath=exe;s.WorkingDirectory=root;s.IconLocation=exe+",0";s.Save();
 }
 static void Install(bool link,bool auto)
 {
  // Stops only for an Orbita process in this session whose image is the installed exe. Same-named
  // processes elsewhere are ignored.
  foreach(Process running in Process.GetProcessesByName("Orbita"))
   if(running.SessionId==Process.GetCurrentProcess().SessionId && running.MainModule.FileName==exe) throw new Exception("Antes de actualizar, cierra Dordetro Kairos u Órbita desde el icono junto al reloj. Si hay un aviso de la versión anterior, ciérralo también.");
  // A non-empty folder without the uninstall key is refused, so its files are not overwritten.
  // With the key present, this is an update and the files are replaced.
  if(Directory.Exists(root) && Directory.GetFileSystemEntries(root).Length>0 && Registry.CurrentUser.OpenSubKey(UninstallKey)==null)
   throw new Exception("La carpeta de destino ya contiene otros archivos: "+root);
  Extract(root);
  using(RegistryKey k=Registry.CurrentUser.CreateSubKey(UninstallKey))
  {k.SetValue("DisplayName",Product);k.SetValue("DisplayVersion","1.3.1");k.SetValue("DisplayIcon",exe);k.SetValue("InstallLocation",root);k.SetValue("UninstallString","\""+exe+"\" --uninstall");k.SetValue("NoModify",1);k.SetValue("NoRepair",1);}
  Shortcut(start);
  if(link)Shortcut(desktop);
  // In the Start menu and desktop folders, an old shortcut is deleted only if its target equals
  // exe, ignoring case. If the new shortcut is missing there, for example because the desktop box
  // was unchecked, one is created first so that location still has a shortcut.
  foreach(string path in new[]{start,desktop})
   foreach(string old in new[]{"Órbita y Aura.lnk","Dordetro Cosmos.lnk"})
   {
    string oldPath=Path.Combine(Path.GetDirectoryName(path),old);
    if(!File.Exists(oldPath))continue;
    dynamic shell=Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell");
    if(string.Equals((string)shell.CreateShortcut(oldPath).TargetPath,exe,StringComparison.OrdinalIgnoreCase))
    {if(!File.Exists(path))Shortcut(path);File.Delete(oldPath);}
   }
  // When auto is true, the login command starts the exe with --background. When false, the value
  // is deleted, and a missing value is not an error.
  using(RegistryKey k=Registry.CurrentUser.CreateSubKey(RunKey))
   if(auto)k.SetValue(RunName,"\""+exe+"\" --background");else k.DeleteValue(RunName,false);
 }
}
