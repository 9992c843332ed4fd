// The start: does the hosts' part (loader, engine frames) and no more, then prints what happened.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;

class Program
{
    static int Main()
    {
        string root = Path.Combine(Path.GetTempPath(), "addons-run-" + Guid.NewGuid().ToString("N"));
        Paths.SetRoot(root);
        var core = Assembly.Load("Core");
        var addons = Assembly.Load("Addons");
        Chainloader.Start(core, addons);
        Console.WriteLine("Started: " + string.Join(", ", Chainloader.Plugins.Keys));
        if (addons.GetType("GarneNo.AddonPlugin") == null)
            Console.WriteLine("AddonPlugin is not built yet (src/AddonPlugin.cs is still left out of the build).");
        return 0;
    }
}
