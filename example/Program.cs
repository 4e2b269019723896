// Plays the deployment's part: after a patch, runs each installer plug-in of the assembly on the account database.
using System;
using Kingdee.BOS;
using Kingdee.BOS.Install.Core;
using Kingdee.K3.SCM.Installer.PlugIn.IOS;

Context context = new Context();
foreach (Type type in typeof(IOSUpdator).Assembly.GetTypes())
{
    // Only concrete installer types are created, because Activator.CreateInstance throws on an
    // abstract type.
    if (typeof(AbstractKDInstaller).IsAssignableFrom(type) && !type.IsAbstract)
    {
        AbstractKDInstaller installer = (AbstractKDInstaller)Activator.CreateInstance(type);
        installer.Context = context;
        // The installer passes itself as e, because plug-ins read the context from e.
        installer.OnPostInstall(null, installer);
    }
}
