//Stand-in for InstallUtil.exe, the host that the suite's setup drives to run the installer at Commit and Uninstall.
//mono InstallUtil.exe [/u] [/Name=Value ...] path/to/MiscProductsInstaller.dll
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Reflection;

namespace InstallUtil
{
	public class InstallUtil
	{
		public static void Main(string[] args)
		{
			InstallContext context = new InstallContext();
			bool bUninstall = false;
			string strAssemblyFile = null;
			foreach(string strArg in args)
			{
				if ((strArg.StartsWith("/") || strArg.StartsWith("-")) && strArg.Contains("="))
				{
					int iEquals = strArg.IndexOf('=');
					context.Parameters[strArg.Substring(1, iEquals - 1)] = strArg.Substring(iEquals + 1);
				}
				else if (strArg == "/u" || strArg == "/uninstall")
				{
					bUninstall = true;
				}
				else
				{
					strAssemblyFile = strArg;
				}
			}
			foreach(Type type in Assembly.LoadFrom(strAssemblyFile).GetTypes())
			{
				RunInstallerAttribute runInstaller = (RunInstallerAttribute)Attribute.GetCustomAttribute(type, typeof(RunInstallerAttribute));
				if (type.IsPublic && type.IsSubclassOf(typeof(Installer)) && runInstaller != null && runInstaller.RunInstaller)
				{
					Installer installer = (Installer)Activator.CreateInstance(type);
					installer.Context = context;
					// Each run gets an empty state table and no rollback when Install throws,
					// unlike InstallUtil.exe, which keeps an .InstallState file and rolls back.
					Hashtable state = new Hashtable();
					if (bUninstall)
					{
						installer.Uninstall(state);
						Console.WriteLine("Called Uninstall on {0}", type.FullName);
					}
					else
					{
						installer.Install(state);
						installer.Commit(state);
						Console.WriteLine("Called Install and Commit on {0}", type.FullName);
					}
				}
			}
		}
	}
}
