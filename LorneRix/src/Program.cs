/*
 * Launches the installer file given as the first argument after shutting down every running Revit
 * process, printing a message and stopping if no existing path was given.
 */
using System;
using System.Linq;
using System.IO;
using System.Diagnostics;

namespace LorneRix
{
    class Program
    {
        static void Main(string[] args)
        {
            //接收安裝程式路徑
            var msiPath = args.Length > 0 ? args[0] : null;

            //如果檔案不存在
            if (string.IsNullOrEmpty(msiPath) || !File.Exists(msiPath))
            {
                Console.WriteLine("Installer Not Exist!");
                return;
            }

            //關閉所有Revit程序
            foreach (var revitProcess in Process.GetProcessesByName("Revit").ToList())
            {
                revitProcess.CloseMainWindow();
                // Kill follows CloseMainWindow without waiting, so Revit is ended even if it
                // ignores the close request.
                revitProcess.Kill();
            }

            //開始安裝
            var installer = new Process(); 
            installer.StartInfo = new ProcessStartInfo();
            installer.StartInfo.FileName = msiPath;
            installer.Start();
        }
    }
}
