// Stand-in for the Wi-Fi module (a device), used because there is no module here.
using System;
using System.Threading;

namespace ModuleStub
{
    public static class Program
    {
        // mono ModuleStub.exe <ptyPath> [apFile]; runs until killed.
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: ModuleStub.exe <ptyPath> [apFile]");
                return 2;
            }
            var module = new Module(args[0], args.Length > 1 ? args[1] : null);
            module.Start();
            Console.WriteLine("ModuleStub: module on " + args[0] + ", " + module.AccessPoints.Count + " access points");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
