using System;
using System.IO;

using DeviceManager;
using OpenNETCF.Desktop.Communication;
using Xunit;

namespace DeviceManager.Tests
{
	public class DeviceInstallerTests : DeviceEnvironment
	{
		// C18: a cradled device (its folder tree) is reached over RAPI; DeviceInstaller copies the
		// device program into its Program Files, reporting each file, and registers it; uninstall
		// takes the files, shortcuts and registry values away again.
		[Fact]
		public void TheDeviceProgramIsInstalledOnACradledDeviceAndUninstalled()
		{
			string program = Path.Combine(Path.Combine(Path.Combine(Path.Combine(BinFolder, "DeviceInstaller"), "PocketPCSDK2003"), "arm"), "CalroNix");
			Directory.CreateDirectory(program);
			foreach (string file in new string[] { "DeviceCalroNix.exe", "DeviceMelsatiaStart.exe", "Version.xml" })
				File.WriteAllText(Path.Combine(program, file), file);
			string deviceRoot = TempFolder();
			RAPI.DeviceRoot = deviceRoot;
			try
			{
				Device device = null;
				Assert.True(WaitUntil(delegate { return (device = RemoteDeviceManager.Instance.getRapiDevice()) != null && device.isConnected; }));
				Assert.False(device.isMelsatiaInstalled);

				DeviceInstaller installer = new DeviceInstaller(device);
				int announced = 0, progress = 0, completed = 0, failed = 0;
				installer.registerInstallStartedEventHandler(delegate(int files) { announced = files; });
				installer.registerInstallProgressEventHandler(delegate { progress++; });
				installer.registerInstallCompletedEventHandler(delegate { completed++; });
				installer.registerInstallExceptionEventHandler(delegate { failed++; });
				installer.installMelsatia();
				Assert.True(installer.addAllRegistryKeys());

				string installed = Path.Combine(Path.Combine(deviceRoot, "Program Files"), "CalroNix");
				Assert.Equal(0, failed);
				Assert.Equal(1, completed);
				Assert.Equal(3, progress);
				Assert.True(announced >= progress);
				Assert.Equal("DeviceCalroNix.exe", File.ReadAllText(Path.Combine(installed, "DeviceCalroNix.exe")));
				Assert.True(File.Exists(Path.Combine(deviceRoot, "Windows/Start Menu/Programs/Melsatia.lnk")));
				Assert.True(device.isMelsatiaInstalled);

				Assert.True(installer.unInstallMelsatia(false, false));
				Assert.False(Directory.Exists(installed));
				Assert.False(File.Exists(Path.Combine(deviceRoot, "Windows/Start Menu/Programs/Melsatia.lnk")));
				Assert.Empty(CERegistry.LocalMachine.CreateSubKey(@"SOFTWARE\Melsatia").GetValueNames());
				Assert.False(device.isMelsatiaInstalled);
			}
			finally
			{
				RAPI.DeviceRoot = null;
			}
		}
	}
}
