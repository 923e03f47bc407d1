/*
 * Does AutoCAD's part for a plug-in, on the AutoCAD stand-in: loads the plug-in assembly named on
 * the command line, as NETLOAD does, and runs the command named there from the classes the
 * assembly lists with [CommandClass]. Prompts are answered on standard input.
 * Usage: AcadHost.exe <plug-in.dll> <COMMAND>
 */
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Runtime;

namespace AcadHost
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length != 2) { Console.Error.WriteLine("Usage: AcadHost.exe <plug-in.dll> <COMMAND>"); return 1; }
            Assembly plugin = Assembly.LoadFrom(args[0]);
            MethodInfo command = plugin.GetCustomAttributes<CommandClassAttribute>().SelectMany(c => c.Type.GetMethods())
                .FirstOrDefault(m => m.GetCustomAttributes<CommandMethodAttribute>().Any(a => string.Equals(a.GlobalName, args[1], StringComparison.OrdinalIgnoreCase)));
            if (command == null) { Console.Error.WriteLine("Unknown command: " + args[1]); return 1; }
            Console.WriteLine("Command: " + args[1]);
            command.Invoke(command.IsStatic ? null : Activator.CreateInstance(command.DeclaringType), null);
            Console.WriteLine();
            return 0;
        }
    }
}
