/*
 * Reads Active Directory attributes from a DirectoryEntry. It picks an email address, preferring
 * the uppercase "SMTP:" proxy address and falling back to the mail attribute. It returns property
 * values, or null when a property is absent, and tests msExchRecipientTypeDetails against a fixed
 * set of values.
 */
using System.DirectoryServices;
using System.Linq;

namespace ElveTo.Common
{
	public static class DirectoryEntryExtensions
	{
		private const string ExchangeRecipientTypeDetailsPropertyName = "msExchRecipientTypeDetails";

		public static string GetEmailAddress(this DirectoryEntry entry)
		{
			string primarySmtp = entry.GetPrimarySmtpAddress();

			if (!string.IsNullOrEmpty(primarySmtp))
			{
				return primarySmtp;
			}

			// If mail is also absent, an empty string comes back, so this method never returns
			// null.
			return entry.GetProperty("mail") ?? "";
		}

		public static string GetProperty(this DirectoryEntry entry, string name)
		{
			return entry.GetRawProperty(name)?.ToString();
		}

		public static bool HasRemoteMailbox(this DirectoryEntry entry)
		{
			if (!entry.Properties.Contains(ExchangeRecipientTypeDetailsPropertyName))
			{
				return false;
			}

			// The attribute is a COM large integer split into two 32-bit halves. LowPart is cast
			// to uint so that a negative low half does not sign-extend over the high bits:
			// HighPart 0 and LowPart -2147483648 give 2147483648.
			var prop = (ActiveDs.IADsLargeInteger)entry.Properties[ExchangeRecipientTypeDetailsPropertyName].Value;
			var i64 = (long)prop.HighPart << 32 | (uint)prop.LowPart;

			// Only an exact match counts, so a value combining several of these bits returns
			// false.
			return RemoteRecipientTypeDetailsValues.Contains(i64);
		}

		public static object GetRawProperty(this DirectoryEntry entry, string name)
		{
			if (!entry.Properties.Contains(name))
			{
				return null;
			}
			return entry.Properties[name].Value;
		}

		private static readonly long[] RemoteRecipientTypeDetailsValues = {
			0x00000000_80000000, /* 2147483648 */
			0x00000002_00000000, /* 8589934592 */
			0x00000004_00000000, /* 17179869184 */
			0x00000008_00000000, /* 34359738368 */
		};

		private static string GetPrimarySmtpAddress(this DirectoryEntry entry)
		{
			// The attribute holds a string when it has one value and an object array when it has
			// several. Any other value, null included, gives an empty array.
			static string[] GetProxyAddresses(object propertyValue) => propertyValue switch
			{
				string address => new[] { address },
				object[] addresses => addresses.Cast<string>().ToArray(),
				_ => new string[0]
			};

			// StartsWith is case-sensitive, so lowercase "smtp:" entries are skipped. Substring(5)
			// strips the five-character prefix.
			return GetProxyAddresses(entry.Properties["proxyaddresses"].Value)
				.FirstOrDefault(address => address.StartsWith("SMTP:"))
				?.Substring(5);
		}
	}
}
