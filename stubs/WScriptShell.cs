/*
 * Stand-in for the Windows shell COM object WScript.Shell, which Mono cannot create. Compiled into
 * both programs; Microsoft.VisualBasic.Interaction.CreateObject("WScript.Shell") finds it by its
 * ProgId. A shortcut is a text file of Name=Value lines instead of a binary .lnk.
 */
using System.IO;
using System.Runtime.InteropServices;
[ProgId("WScript.Shell")]
public class WScriptShell
{
 public WshShortcut CreateShortcut(string path){return new WshShortcut(path);}
}
public class WshShortcut
{
 string path;
 public string TargetPath="",WorkingDirectory="",IconLocation="";
 public WshShortcut(string path)
 {
  this.path=path;
  if(!File.Exists(path))return;
  foreach(var line in File.ReadAllLines(path))
  {
   int i=line.IndexOf('=');if(i<0)continue;string value=line.Substring(i+1);
   switch(line.Substring(0,i)){case "TargetPath":TargetPath=value;break;case "WorkingDirectory":WorkingDirectory=value;break;case "IconLocation":IconLocation=value;break;}
  }
 }
 public void Save(){File.WriteAllLines(path,new[]{"TargetPath="+TargetPath,"WorkingDirectory="+WorkingDirectory,"IconLocation="+IconLocation});}
}
