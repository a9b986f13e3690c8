// Stand-in for .NET Framework's InstallUtil (and the event raising of its Installer base class) for
// VelreRa.InstallerVelreRa: Mono's installutil takes no /KEY=value parameters and Mono's Installer
// raises none of the OnBefore/OnAfter events, so this driver does both, in .NET Framework's order.
// Usage: InstallDriver.exe /AESSERVER=ip /AESPORT=n /AESLOGIN=x /AESPASSWORD=x /CM=ip /CMNAME=x /PRODUCTKEY=x /targetdir=dir
using System;
using System.Collections;
using System.Configuration.Install;
using System.Reflection;

public static class InstallDriver
{
    public static int Main(string[] args)
    {
        try
        {
            Run(args);
            Console.WriteLine("The install completed: RemoteConfig.json and RemoteConfig2nd.json written.");
            return 0;
        }
        catch (Exception e)
        {
            Console.Error.WriteLine("The install failed and was rolled back: " + e.Message);
            return 1;
        }
    }

    /// <summary>Installs with Context built from the /KEY=value arguments; throws what the installer throws.</summary>
    public static void Run(string[] args)
    {
        var context = new InstallContext();
        foreach (string arg in args)
        {
            string[] kv = arg.TrimStart('/', '-').Split(new[] { '=' }, 2);
            context.Parameters[kv[0]] = kv.Length > 1 ? kv[1] : "";
        }
        var installer = new VelreRa.InstallerVelreRa { Context = context };
        var state = new Hashtable();
        try
        {
            // .NET's Installer.Install raises OnBeforeInstall and OnAfterInstall itself, when the
            // override calls base.Install (after it has written the config files); Mono's does not.
            installer.Install(state);
            Raise(installer, "OnBeforeInstall", state);
            Raise(installer, "OnAfterInstall", state);
        }
        catch (Exception)
        {
            Raise(installer, "OnBeforeRollback", state);
            installer.Rollback(state);
            Raise(installer, "OnAfterRollback", state);
            throw;
        }
        Raise(installer, "OnCommitting", state);
        installer.Commit(state);
        Raise(installer, "OnCommitted", state);
    }

    static void Raise(Installer installer, string name, IDictionary state)
    {
        try { typeof(Installer).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(installer, new object[] { state }); }
        catch (TargetInvocationException e) { throw e.InnerException; }
    }
}
