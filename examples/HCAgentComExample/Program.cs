// The COM component as the pharmacy application uses it: it creates HCAgentCom.HCAgentCom.IntegrationComponent and calls it
// through IHCAgentCom. Usage: HCAgentComExample.exe "<connection string>" <MBO> <PIN> [G1PrescriptionId to take over]
using System;
using HCAgentCom;

namespace HCAgentComExample
{
	public static class Program
	{
		public static void Main(string[] args)
		{
			HCAgentCom.HCAgentCom.IHCAgentCom component = new HCAgentCom.HCAgentCom.IntegrationComponent();
			Console.WriteLine("GetHCAgentComVersion: " + component.GetHCAgentComVersion());
			Console.WriteLine("GetHCAgentVersion: " + component.GetHCAgentVersion());
			Console.WriteLine("ListSmartCardReaders: " + component.ListSmartCardReaders());

			string error;
			Console.WriteLine("ConnectVPN: " + component.ConnectVPN(out error) + " " + error);
			int result = component.HCInitParameters(args[0], args[1], args[2], out error);
			Console.WriteLine("HCInitParameters: " + result + " " + error);
			Console.WriteLine("VPNConnected: " + component.VPNConnected());
			if (args.Length < 4) return;

			string takeoverId;
			result = component.TakeoverPresc(args[3], out takeoverId, out error);
			Console.WriteLine("TakeoverPresc: " + result + " " + takeoverId + " " + error);
		}
	}
}
