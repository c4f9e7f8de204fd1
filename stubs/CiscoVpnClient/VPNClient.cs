// STAND-IN: the Cisco VPN Client's command-line programs (a Windows program that can't be had here). The tunnel is the value
// HKLM\SOFTWARE\Cisco Systems\VPN Client\AllAccess\TunnelEstablished, which the real client keeps and the project reads.
//   VPNClient.exe disconnect          the tunnel goes down (TunnelEstablished = 0)
//   ipsecdialer -c "<profile>"        connects Profiles/<profile>.pcf (TunnelEstablished = 1); fails when there is no such profile
// install.sh installs this one program under both names.
using System;
using System.IO;
using Microsoft.Win32;

namespace CiscoVpnClient
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			using (RegistryKey client = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Cisco Systems\\VPN Client"))
			using (RegistryKey access = Registry.LocalMachine.CreateSubKey("SOFTWARE\\Cisco Systems\\VPN Client\\AllAccess"))
			{
				if (args.Length == 1 && args[0] == "disconnect")
				{
					access.SetValue("TunnelEstablished", 0, RegistryValueKind.DWord);
					Console.WriteLine("Disconnected.");
					return 0;
				}
				if (args.Length == 2 && args[0] == "-c")
				{
					string profile = Path.Combine(Path.Combine(client.GetValue("InstallPath").ToString(), "Profiles"), args[1] + ".pcf");
					if (!File.Exists(profile))
					{
						Console.Error.WriteLine("Profile not found: " + args[1]);
						return 1;
					}
					access.SetValue("TunnelEstablished", 1, RegistryValueKind.DWord);
					Console.WriteLine("Connected: " + args[1]);
					return 0;
				}
			}
			Console.Error.WriteLine("Usage: VPNClient.exe disconnect | ipsecdialer -c \"<profile>\"");
			return 2;
		}
	}
}
