using System.Security.Cryptography.X509Certificates;

namespace CyraLor
{
	public class gcCrypto
	{
		/// <summary>
		/// Looks in the current user's personal store, the one WindowsSecureMimeContext signs and
		/// encrypts from. Returns the first match, or null when there is none.
		/// </summary>
		public static X509Certificate2 GetCertificate(string findValue, X509FindType findType)
		{
			X509Store store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
			store.Open(OpenFlags.ReadOnly);
			try
			{
				X509Certificate2Collection found = store.Certificates.Find(findType, findValue, false);
				return found.Count > 0 ? found[0] : null;
			}
			finally
			{
				store.Close();
			}
		}
	}
}
