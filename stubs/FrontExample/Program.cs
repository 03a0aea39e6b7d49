// Stand-in for the front's part in starting the plug-in, and no more: it finds the IFrontPlugin of the
// plug-in's assembly and, as the front does, creates it only under a licence for the module that its
// PluginLicenseModuleId names. No licence can be had here, so the check always refuses.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Data.License;

namespace FrontExample
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var path = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "iikoConnectorForSymelin.dll");
            Type[] types;
            try { types = Assembly.LoadFrom(path).GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types; } // types built on WPF do not load under Mono
            var pluginType = types.Single(t => t != null && t.IsPublic && typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract);

            var moduleId = pluginType.GetCustomAttribute<PluginLicenseModuleIdAttribute>()?.ModuleId;
            if (moduleId == null || !ModuleLicense.IsGranted(moduleId.Value))
            {
                Console.WriteLine($"The licence of module {moduleId} is refused: {pluginType.FullName} is not started.");
                return 1;
            }

            var front = new Front(Directory.CreateDirectory("plugin-data").FullName, Console.Out);
            front.Install();
            using ((IFrontPlugin)Activator.CreateInstance(pluginType))
            {
                Console.WriteLine($"{pluginType.FullName} started; press Enter to stop it.");
                Console.ReadLine();
            }
            return 0;
        }
    }
}
