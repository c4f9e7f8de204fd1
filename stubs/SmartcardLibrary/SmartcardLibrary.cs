// STAND-IN: the smart-card library (winscard.dll P/Invoke and the card's CSP "CezihCard CSP") over pcsclite, the PC/SC of
// Debian (libpcsclite.so.1, whose DWORD and LONG are 64 bits wide here). It keeps the calling shape SmartCard.cs relies on:
// SCardListReaders fills the string it is handed, the card handle is an int, and the error codes keep Windows' names and values.
// The CSP is a plain stand-in: the PIN set with CryptSetProvParam is checked by the card itself (ISO 7816 VERIFY).
using System;
using System.Runtime.InteropServices;
using System.Text;
using SmartcardLibrary;

namespace SmartcardLibrary
{
	public enum ScopeOption
	{
		User = 0,
		Terminal = 1,
		System = 2
	}

	public enum SmartcardErrorCode : uint
	{
		None = 0,
		InvalidHandle = 0x80100003,
		InvalidParameter = 0x80100004,
		InsufficientBuffer = 0x80100008,
		UnknownReader = 0x80100009,
		Timeout = 0x8010000A,
		SharingViolation = 0x8010000B,
		NoSmartcard = 0x8010000C,
		NotReady = 0x80100010,
		ReaderUnavailable = 0x80100017,
		NoService = 0x8010001D,
		NoReadersAvailable = 0x8010002E,
		UnresponsiveCard = 0x80100066,
		UnpoweredCard = 0x80100067,
		RemovedCard = 0x80100069
	}

	public class SmartcardContextSafeHandle : SafeHandle
	{
		public SmartcardContextSafeHandle() : base(IntPtr.Zero, true)
		{
		}

		public override bool IsInvalid
		{
			get { return handle == IntPtr.Zero; }
		}

		internal void Set(IntPtr context)
		{
			SetHandle(context);
		}

		internal IntPtr Value
		{
			get { return handle; }
		}

		protected override bool ReleaseHandle()
		{
			return hr.cezih.UnsafeNativeMethods.PcscReleaseContext(handle) == 0;
		}
	}
}

namespace hr.cezih
{
	public static class UnsafeNativeMethods
	{
		private const string PcscLite = "libpcsclite.so.1";
		private const ulong SCARD_SHARE_SHARED = 2;
		private const ulong SCARD_PROTOCOL_ANY = 3;
		private const ulong SCARD_LEAVE_CARD = 0;

		[StructLayout(LayoutKind.Sequential)]
		private struct SCARD_IO_REQUEST
		{
			public ulong dwProtocol;
			public ulong cbPciLength;
		}

		[DllImport(PcscLite, EntryPoint = "SCardEstablishContext")]
		private static extern long PcscEstablishContext(ulong dwScope, IntPtr pvReserved1, IntPtr pvReserved2, out IntPtr phContext);

		[DllImport(PcscLite, EntryPoint = "SCardReleaseContext")]
		internal static extern long PcscReleaseContext(IntPtr hContext);

		[DllImport(PcscLite, EntryPoint = "SCardListReaders")]
		private static extern long PcscListReaders(IntPtr hContext, byte[] mszGroups, byte[] mszReaders, ref ulong pcchReaders);

		[DllImport(PcscLite, EntryPoint = "SCardConnect")]
		private static extern long PcscConnect(IntPtr hContext, byte[] szReader, ulong dwShareMode, ulong dwPreferredProtocols, out IntPtr phCard, out ulong pdwActiveProtocol);

		[DllImport(PcscLite, EntryPoint = "SCardDisconnect")]
		private static extern long PcscDisconnect(IntPtr hCard, ulong dwDisposition);

		[DllImport(PcscLite, EntryPoint = "SCardTransmit")]
		private static extern long PcscTransmit(IntPtr hCard, ref SCARD_IO_REQUEST pioSendPci, byte[] pbSendBuffer, ulong cbSendLength, IntPtr pioRecvPci, byte[] pbRecvBuffer, ref ulong pcbRecvLength);

		private static byte[] Ascii(string text)
		{
			return text == null ? null : Encoding.ASCII.GetBytes(text + "\0");
		}

		public static int SCardEstablishContext(ScopeOption scope, IntPtr reserved1, IntPtr reserved2, ref SmartcardContextSafeHandle context)
		{
			IntPtr value;
			long err = PcscEstablishContext((ulong)scope, reserved1, reserved2, out value);
			if (err == 0) context.Set(value);
			return (int)err;
		}

		// Like winscard: without a buffer it gives the size; with one it writes the NUL-separated names into it.
		public static unsafe int SCardListReaders(SmartcardContextSafeHandle context, string groups, string readers, ref int size)
		{
			ulong length = 0;
			long err = PcscListReaders(context.Value, Ascii(groups), null, ref length);
			if (err != 0 || readers == null)
			{
				size = (int)length;
				return (int)err;
			}
			byte[] names = new byte[length];
			err = PcscListReaders(context.Value, Ascii(groups), names, ref length);
			if (err != 0) return (int)err;
			if ((int)length > readers.Length) return unchecked((int)SmartcardErrorCode.InsufficientBuffer);
			fixed (char* target = readers)
			{
				for (int i = 0; i < (int)length; i++) target[i] = (char)names[i];
			}
			size = (int)length;
			return 0;
		}

		public static int SCardConnect(SmartcardContextSafeHandle context, string reader, uint shareMode, uint preferredProtocols, ref int card, ref int activeProtocol)
		{
			IntPtr handle;
			ulong protocol;
			long err = PcscConnect(context.Value, Ascii(reader), shareMode, preferredProtocols, out handle, out protocol);
			if (err == 0)
			{
				card = (int)handle;
				activeProtocol = (int)protocol;
			}
			return (int)err;
		}

		public static int SCardDisconnect(int card, int disposition)
		{
			return (int)PcscDisconnect((IntPtr)card, (ulong)disposition);
		}

		// CSP stand-in: a provider context is the card that sits in one of the readers.
		private class ProviderContext
		{
			public IntPtr Context;
			public IntPtr Card;
			public ulong Protocol;
		}

		/// <summary>
		/// Unlike Windows CryptAcquireContext, which opens the named key container of the provider
		/// given by name and type, this stub ignores container, providerName, providerType and
		/// flags and takes the card in the first listed reader that accepts a shared connection;
		/// the provider handle it returns is a GCHandle to that connection.
		/// </summary>
		public static bool CryptAcquireContext(ref IntPtr provider, string container, string providerName, int providerType, int flags)
		{
			IntPtr context;
			if (PcscEstablishContext((ulong)ScopeOption.System, IntPtr.Zero, IntPtr.Zero, out context) != 0) return false;
			ulong length = 0;
			if (PcscListReaders(context, null, null, ref length) == 0)
			{
				byte[] names = new byte[length];
				PcscListReaders(context, null, names, ref length);
				foreach (string reader in Encoding.ASCII.GetString(names).Split(new char[] { '\0' }, StringSplitOptions.RemoveEmptyEntries))
				{
					IntPtr card;
					ulong protocol;
					if (PcscConnect(context, Ascii(reader), SCARD_SHARE_SHARED, SCARD_PROTOCOL_ANY, out card, out protocol) != 0) continue;
					ProviderContext found = new ProviderContext { Context = context, Card = card, Protocol = protocol };
					provider = GCHandle.ToIntPtr(GCHandle.Alloc(found));
					return true;
				}
			}
			PcscReleaseContext(context);
			return false;
		}

		// PP_SIGNATURE_PIN: the card verifies the PIN. Returns non-zero when the card accepts it.
		public static int CryptSetProvParam(IntPtr provider, int param, byte[] data, int flags)
		{
			// Windows CryptSetProvParam sets whichever parameter param names; this stub ignores
			// param and flags and sends the data of any call that passes this check to the card as
			// a PIN in an ISO 7816 VERIFY command, returning 1 only for the status word 90 00.
			if (provider == IntPtr.Zero || data == null) return 0;
			ProviderContext found = (ProviderContext)GCHandle.FromIntPtr(provider).Target;
			byte[] apdu = new byte[5 + data.Length];
			apdu[1] = 0x20; // VERIFY
			apdu[3] = 0x80;
			apdu[4] = (byte)data.Length;
			Array.Copy(data, 0, apdu, 5, data.Length);
			SCARD_IO_REQUEST pci = new SCARD_IO_REQUEST { dwProtocol = found.Protocol, cbPciLength = 16 };
			byte[] response = new byte[258];
			ulong length = (ulong)response.Length;
			if (PcscTransmit(found.Card, ref pci, apdu, (ulong)apdu.Length, IntPtr.Zero, response, ref length) != 0 || length < 2) return 0;
			return response[length - 2] == 0x90 && response[length - 1] == 0x00 ? 1 : 0;
		}

		public static bool CryptReleaseContext(IntPtr provider, int flags)
		{
			if (provider == IntPtr.Zero) return false;
			GCHandle gc = GCHandle.FromIntPtr(provider);
			ProviderContext found = (ProviderContext)gc.Target;
			gc.Free();
			PcscDisconnect(found.Card, SCARD_LEAVE_CARD);
			PcscReleaseContext(found.Context);
			return true;
		}
	}
}
