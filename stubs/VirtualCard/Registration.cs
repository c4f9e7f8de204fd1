// STAND-IN (part of the card stand-in): what the card's CSP does on Windows when the card is inserted, for the user that runs
// this: the CA in the Root store, the card's certificate in CurrentUser My with its key (Mono's key store, under the container
// that Mono looks up for a certificate), the key also under the container, provider type and key spec of the CSP, and the
// certificate with the properties the CSP gives it (CERT_KEY_PROV_INFO, friendly name "Prezime, Ime, MBO") in the store that
// stubs/crypt32 reads (~/.config/crypt32/My). The earlier registration goes first. register.sh makes the files it takes, and
// issues the card's key again when the store does not give the certificate back with its key (false).
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace VirtualCard
{
	public static class Registration
	{
		public const string Provider = "CezihCard CSP";
		private const int ProviderType = 1; // PROV_RSA_FULL
		private const int KeySpec = 1; // AT_KEYEXCHANGE

		public static bool Register(string p12, string caFile, string mbo, string name)
		{
			X509Certificate2 card = new X509Certificate2(p12, string.Empty, X509KeyStorageFlags.Exportable);
			X509Certificate2 ca = new X509Certificate2(caFile);
			RSAParameters key = ((RSA)card.PrivateKey).ExportParameters(true);
			foreach (StoreName storeName in new[] { StoreName.My, StoreName.Root })
			{
				X509Store store = new X509Store(storeName, StoreLocation.CurrentUser);
				store.Open(OpenFlags.ReadWrite);
				foreach (X509Certificate2 old in new X509Certificate2Collection(store.Certificates))
				{
					if (old.Issuer != ca.Subject) continue;
					if (storeName == StoreName.My) Persist(MonoContainer(old), null);
					store.Remove(old);
				}
				store.Add(storeName == StoreName.My ? new X509Certificate2(card.RawData) : ca);
				store.Close();
			}
			string container = MonoContainer(card);
			Persist(container, key);
			X509Store my = new X509Store(StoreName.My, StoreLocation.CurrentUser);
			my.Open(OpenFlags.ReadOnly);
			bool keyFound = my.Certificates.Find(X509FindType.FindByThumbprint, card.Thumbprint, false)[0].HasPrivateKey;
			my.Close();
			if (!keyFound)
			{
				Console.WriteLine("Mono ne vraća ključ kartice iz spremišta.");
				return false;
			}

			string crypt32 = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".config", "crypt32", "My");
			if (Directory.Exists(crypt32)) Directory.Delete(crypt32, true);
			Directory.CreateDirectory(crypt32);
			int space = name.LastIndexOf(' ');
			File.WriteAllBytes(Path.Combine(crypt32, card.Thumbprint + ".cer"), card.RawData);
			File.WriteAllText(Path.Combine(crypt32, card.Thumbprint + ".prop"), "subject=" + card.Subject + "\ncontainer=" + container +
				"\nprovider=" + Provider + "\nprovtype=" + ProviderType + "\nkeyspec=" + KeySpec +
				"\nfriendlyname=" + name.Substring(space + 1) + ", " + name.Substring(0, Math.Max(space, 0)) + ", " + mbo + "\n", new UTF8Encoding(false));
			Console.WriteLine("Kartica registrirana: " + card.Subject);
			return true;
		}

		// Mono keeps a certificate's private key under the upper-case hex of Mono.Security's X509Certificate.Hash.
		private static string MonoContainer(X509Certificate2 certificate)
		{
			Type type = Type.GetType("Mono.Security.X509.X509Certificate, Mono.Security, Version=4.0.0.0, Culture=neutral, PublicKeyToken=0738eb9f132ed756", true);
			byte[] hash = (byte[])type.GetProperty("Hash").GetValue(Activator.CreateInstance(type, certificate.RawData));
			return BitConverter.ToString(hash).Replace("-", string.Empty);
		}

		// The key under the container, for Mono's default key number and the CSP's key spec; without a key, what was kept there
		// is deleted.
		private static void Persist(string container, RSAParameters? key)
		{
			foreach (int keyNumber in new[] { -1, KeySpec })
				using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(new CspParameters(ProviderType, null, container) { KeyNumber = keyNumber }))
				{
					if (key.HasValue) rsa.ImportParameters(key.Value);
					rsa.PersistKeyInCsp = key.HasValue; // Mono saves the key when this is set
					if (!key.HasValue) rsa.Clear();
				}
		}
	}
}
