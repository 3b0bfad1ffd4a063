/*
 * Stand-in for the bundled Windows node.exe. It replaces this process with the machine's node
 * through libc execvp, so the process id, pipes, environment and working folder that the launcher
 * and the installer's Verify set stay, and their Kill, HasExited and ExitCode act on the server.
 */
using System;
using System.Runtime.InteropServices;
class Node
{
 [DllImport("libc",SetLastError=true)]
 static extern int execvp(string file,string[] argv);
 static int Main(string[] args)
 {
  var argv=new string[args.Length+2];argv[0]="node";args.CopyTo(argv,1);
  execvp("node",argv);
  Console.Error.WriteLine("node.exe: execvp node failed, errno "+Marshal.GetLastWin32Error());return 127;
 }
}
