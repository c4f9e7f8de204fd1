// STAND-IN: the pharmacist's smart card (the device can't be had here). It sits in a reader of vsmartcard's virtual PC/SC
// driver (vpcd) for as long as it runs: it connects to vpcd's socket and answers the ATR and the APDUs, checking VERIFY
// against the PIN it was started with. Each message is a 2-byte big-endian length and a payload: 0x00 power off, 0x01 power on,
// 0x02 reset, 0x04 get ATR, anything else an APDU to answer.
// Usage: mono VirtualCard.exe PIN [port]   (port 35963 is the reader "Virtual PCD 00 00", 35964 "Virtual PCD 00 01")
//        mono VirtualCard.exe register card.p12 ca.crt MBO "Ime Prezime"   (the card's registration, register.sh)
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VirtualCard
{
	public static class Program
	{
		private static readonly byte[] Atr = { 0x3B, 0x80, 0x80, 0x01, 0x01 };

		public static void Main(string[] args)
		{
			if (args[0] == "register")
			{
				Environment.ExitCode = Registration.Register(args[1], args[2], args[3], args[4]) ? 0 : 1;
				return;
			}
			byte[] pin = Encoding.ASCII.GetBytes(args[0]);
			int port = args.Length > 1 ? int.Parse(args[1]) : 35963;
			while (true)
			{
				try
				{
					using (TcpClient client = new TcpClient("127.0.0.1", port))
					{
						Console.WriteLine("Kartica je u čitaču (vpcd port " + port + ").");
						Serve(client.GetStream(), pin);
					}
				}
				catch (Exception ex)
				{
					Console.Error.WriteLine(ex.Message);
				}
				Thread.Sleep(1000);
			}
		}

		private static void Serve(Stream stream, byte[] pin)
		{
			while (true)
			{
				byte[] message = Read(stream, 2);
				if (message == null) return;
				message = Read(stream, (message[0] << 8) | message[1]);
				if (message == null) return;
				if (message.Length == 1 && message[0] <= 0x02) continue;
				byte[] answer = message.Length == 1 && message[0] == 0x04 ? Atr : Apdu(message, pin);
				stream.Write(new byte[] { (byte)(answer.Length >> 8), (byte)answer.Length }, 0, 2);
				stream.Write(answer, 0, answer.Length);
			}
		}

		private static byte[] Apdu(byte[] apdu, byte[] pin)
		{
			if (apdu.Length < 4) return new byte[] { 0x67, 0x00 };
			switch (apdu[1])
			{
				case 0xA4: // SELECT
					return new byte[] { 0x90, 0x00 };
				case 0x20: // VERIFY
					byte[] data = apdu.Length > 5 ? apdu.Skip(5).Take(apdu[4]).ToArray() : new byte[0];
					return data.SequenceEqual(pin) ? new byte[] { 0x90, 0x00 } : new byte[] { 0x63, 0xC0 };
				default:
					return new byte[] { 0x6D, 0x00 };
			}
		}

		private static byte[] Read(Stream stream, int count)
		{
			byte[] buffer = new byte[count];
			for (int read = 0; read < count; )
			{
				int n = stream.Read(buffer, read, count - read);
				if (n <= 0) return null;
				read += n;
			}
			return buffer;
		}
	}
}
