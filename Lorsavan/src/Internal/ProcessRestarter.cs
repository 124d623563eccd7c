using System;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Lorsavan.Internal
{
    // Starts this program again with the same arguments (the new process inherits the standard streams), then exits.
    internal sealed class ProcessRestarter : IApplicationRestarter
    {
        public void Restart()
        {
            var exe = Environment.ProcessPath;
            var args = Environment.GetCommandLineArgs();
            // Under "dotnet app.dll" the first argument is the dll and must be passed on; an app host gets it implicitly.
            var skip = Path.GetFileNameWithoutExtension(exe) == "dotnet" ? 0 : 1;
            var info = new ProcessStartInfo(exe) { UseShellExecute = false };
            foreach (var a in args.Skip(skip)) info.ArgumentList.Add(a);
            Process.Start(info);
            Environment.Exit(0);
        }
    }
}
