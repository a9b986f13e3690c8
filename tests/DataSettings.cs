using System;
using System.Configuration;
using System.Linq;
using System.Reflection;

namespace System.Runtime.CompilerServices
{
    [AttributeUsage(AttributeTargets.Method)]
    internal sealed class ModuleInitializerAttribute : Attribute { }
}

namespace VelreRa.Tests
{
    internal static class DataSettings
    {
        /// <summary>
        /// Mono's settings provider reads "entry assembly + .config", and xunit's AppDomain has no
        /// entry assembly, so Settings would keep its defaults: point the provider at the test dll's
        /// .config (src/Web.config) before any test runs, so Settings (and its Reload) read it.
        /// log4net is configured from it here too: once System.Web is touched, Mono no longer finds
        /// that section for the service's own Configure() calls, which then keep this one.
        /// </summary>
        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Load()
        {
            log4net.Config.XmlConfigurator.Configure(new System.IO.FileInfo(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile));
            var settings = (ApplicationSettingsBase)typeof(DB.BeldevelDB).Assembly.GetType("VelreRa.Properties.Settings").GetProperty("Default").GetValue(null);
            object impl = settings.Providers.Cast<SettingsProvider>().First();
            impl = impl.GetType().GetField("impl", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(impl);
            if (impl == null) return;
            impl.GetType().GetMethod("CreateExeMap", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(impl, null);
            var map = (ExeConfigurationFileMap)impl.GetType().GetField("exeMapCurrent", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(impl);
            map.ExeConfigFilename = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            settings.Reload();
        }
    }
}
