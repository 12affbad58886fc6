// Does AutoCAD's part on the AutoCAD stand-in, and no more: opens an empty drawing, loads AutoBeam.Cad.dll,
// calls the plug-in's IExtensionApplication.Initialize, then runs each command named on the command line
// by its [CommandMethod] name, as AutoCAD does when the user types it.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Runtime;

internal static class Program
{
    private static int Main(string[] args)
    {
        Console.OutputEncoding = new UTF8Encoding(false);
        Application.DocumentManager.Add("Drawing1.dwg");
        var plugin = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AutoBeam.Cad.dll"));
        var types = LoadableTypes(plugin);
        foreach (var type in types.Where(x => typeof(IExtensionApplication).IsAssignableFrom(x) && !x.IsAbstract))
        {
            ((IExtensionApplication)Activator.CreateInstance(type)).Initialize();
        }

        var failed = 0;
        foreach (var name in args)
        {
            Console.Write("\n命令: " + name);
            var command = types
                .SelectMany(x => x.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static))
                .FirstOrDefault(x => x.GetCustomAttributes<CommandMethodAttribute>().Any(a => string.Equals(a.GlobalName, name, StringComparison.OrdinalIgnoreCase)));
            if (command == null)
            {
                Console.Write($"\n未知命令\"{name}\"。\n");
                failed++;
                continue;
            }

            try
            {
                command.Invoke(command.IsStatic ? null : Activator.CreateInstance(command.DeclaringType), null);
            }
            catch (TargetInvocationException ex)
            {
                Console.Write($"\n命令 {name} 出错: {ex.InnerException?.Message}\n");
                failed++;
            }
        }

        Console.WriteLine();
        return failed == 0 ? 0 : 1;
    }

    // The WPF panel's types don't load where WPF is missing (Mono); the commands' class does.
    private static Type[] LoadableTypes(Assembly assembly)
    {
        Type[] types;
        try
        {
            types = assembly.GetTypes();
        }
        catch (ReflectionTypeLoadException ex)
        {
            types = ex.Types.Where(x => x != null).ToArray();
        }

        return types.Where(x =>
        {
            try
            {
                return typeof(object).IsAssignableFrom(x) && x.GetMethods() != null;
            }
            catch (TypeLoadException)
            {
                return false;
            }
        }).ToArray();
    }
}
