using System.Configuration.Install;
using System.ComponentModel;
using System.Collections;

namespace WVDAdminInstallHelper
{
	[RunInstaller(true)]
    public class InstallerClass : Installer
    {
		//
		// https://stackoverflow.com/questions/1203206/how-to-create-a-custom-installer-for-a-net-dll
		//
		
		//https://docs.microsoft.com/en-us/dotnet/api/system.configuration.install.installer.install?view=dotnet-plat-ext-3.1
		public override void Install(IDictionary stateSaver)
		{
			base.Install(stateSaver);

			this.Dispose();
		}
		//https://docs.microsoft.com/en-us/dotnet/api/system.configuration.install.installer.onafteruninstall?view=dotnet-plat-ext-3.1
		protected override void OnAfterUninstall(IDictionary savedState)
		{
			base.OnAfterUninstall(savedState);
			this.Dispose();
		}

		//https://docs.microsoft.com/en-us/dotnet/api/system.configuration.install.installer.onafterinstall?view=dotnet-plat-ext-3.1
		protected override void OnAfterInstall(IDictionary savedState)
		{
			base.OnAfterInstall(savedState);
			this.Dispose();
		}

		//https://docs.microsoft.com/en-us/dotnet/api/system.configuration.install.installer.onbeforeuninstall?view=dotnet-plat-ext-3.1
		protected override void OnBeforeUninstall(IDictionary savedState)
		{
			base.OnBeforeUninstall(savedState);
			this.Dispose();
		}

		//https://docs.microsoft.com/en-us/dotnet/api/system.configuration.install.installer.oncommitting?view=dotnet-plat-ext-3.1
		protected override void OnCommitting(IDictionary savedState)
		{
			base.OnCommitting(savedState);
			this.Dispose();
		}

		//https://docs.microsoft.com/en-us/dotnet/api/system.configuration.install.installer.onbeforeinstall?view=dotnet-plat-ext-3.1
		protected override void OnBeforeInstall(IDictionary savedState)
		{
			base.OnBeforeInstall(savedState);

			LogToExternal("Installation or update started - " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString());
			LogToExternal("===========================================================================");

			try
			{
				var dirPath =System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

				LogToExternal("Overwritting file");
				System.IO.File.Copy($"{dirPath}\\Azure.ResourceManager.Compute.X.dll", $"{dirPath}\\Azure.ResourceManager.Compute.dll",true);
			}
			catch (System.Exception ex)
			{
				LogToExternal($"Failed: {ex}");


			}

			this.Dispose();

		}


		private void LogToExternal(string message)
		{
			try
			{
				using (System.IO.StreamWriter w = new System.IO.StreamWriter(System.Environment.GetEnvironmentVariable("temp") + "\\WVDAdmin - Install.log", true))
				{
					w.WriteLine(System.DateTime.UtcNow.ToString("O") + "        " + message);
				}
			}
			catch (System.Exception)
			{
			}
		}
	}
}
