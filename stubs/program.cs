// Stand-in for the programs the update server hands out: it only says that it started.
using System;
using System.IO;
using System.Reflection;

class Program
{
    static void Main()
    {
        Console.WriteLine(Path.GetFileName(Assembly.GetEntryAssembly().Location) + " started");
    }
}
