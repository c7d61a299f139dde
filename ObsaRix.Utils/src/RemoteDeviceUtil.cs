/*
 * Keeps one remote device identity store for the current owner behind a lock, and checks a JSON
 * array of report endpoint candidates before it is saved. ReadReportEndpoints checks the action
 * and the size, then parses with a depth limit and a ban on duplicate keys. Each candidate then
 * passes field, kind, count and duplicate checks, and ValidateReportCandidate builds a normalized
 * key from the helper readers and the address or hostname rules. Any JsonException or
 * ArgumentException raised along the way becomes one ArgumentException naming endpointsJson.
 * GetRemoteDeviceIdentity returns null until SetCurrentOwnerUserId has been given a value.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;

namespace ObsaRix.Utils {
	public static class RemoteDeviceUtil {
		/// <summary>
		/// Guards both swapping the store and loading from it, so a load never runs against a store
		/// that is being replaced.
		/// </summary>
		private static readonly object _mObjectAccountLock = new();
		private static RemoteDeviceIdentityStore _mRemoteDeviceIdentityStore;

		/// <summary>
		/// Null clears the store, while a value replaces it with a new store bound to that owner.
		/// </summary>
		public static void SetCurrentOwnerUserId(int? ownerUserId) {
			lock (_mObjectAccountLock)
				_mRemoteDeviceIdentityStore = ownerUserId.HasValue
					? new RemoteDeviceIdentityStore(ownerUserId.Value)
					: null;
		}

		public static RemoteDeviceIdentityStore.Identity GetRemoteDeviceIdentity() {
			lock (_mObjectAccountLock)
				return _mRemoteDeviceIdentityStore?.LoadIfPresent();
		}

		/// <summary>
		/// Returns the parsed array itself once every rule passes. EnableDiscovery needs
		/// remoteEnabled to be true, and DisableDiscovery needs it false with an empty array.
		/// </summary>
		public static JArray ReadReportEndpoints(string act, bool remoteEnabled, string endpointsJson) {
			if (act != "ReportSnapshot" && act != "EnableDiscovery" && act != "DisableDiscovery")
				throw new ArgumentException("不支持此设备更新操作。", nameof(act));

			if (string.IsNullOrWhiteSpace(endpointsJson) || endpointsJson.Length > 8192)
				throw new ArgumentException("候选模板为空或超出大小限制。", nameof(endpointsJson));

			try {
				using var stringReader = new StringReader(endpointsJson);
				using var reader = new JsonTextReader(stringReader) {
					MaxDepth = 4,
					DateParseHandling = DateParseHandling.None
				};
				var endpoints = JArray.Load(reader, new JsonLoadSettings {
					DuplicatePropertyNameHandling = DuplicatePropertyNameHandling.Error
				});

				// A successful Read here means content follows the array, such as "[] []", and
				// that is rejected.
				if (reader.Read() || endpoints.Count > 5 ||
				    (act == "EnableDiscovery" && !remoteEnabled) ||
				    (act == "DisableDiscovery" && (remoteEnabled || endpoints.Count > 0)))
					throw new JsonException();

				var allowedFields = new[] {
					"Kind", "Ipv6", "Hostname", "Scheme", "Port", "Priority", "LocalHttpOk", "CheckedAt"
				};
				var fragments = new HashSet<string>(StringComparer.Ordinal);
				int ipv6Count = 0, hostnameCount = 0;
				foreach (JToken token in endpoints) {
					if (token is not JObject candidate ||
					    candidate.Properties().Any(property => !allowedFields.Contains(property.Name)))
						throw new JsonException();

					long kind = ReadNonNegativeInt64(candidate, "Kind");
					// Kinds are counted before the rest of the candidate is checked, so a fifth
					// kind 1 entry or a second kind 2 entry fails at once.
					if ((kind == 1 && ++ipv6Count > 4) || (kind == 2 && ++hostnameCount > 1))
						throw new JsonException();

					string normalized = ValidateReportCandidate(candidate, kind);
					// Equal keys reject the later candidate. For example, "2400::1" and
					// "2400:0:0::1" on port 80 both give
					// "1|24000000000000000000000000000001|http|80".
					if (!fragments.Add(normalized))
						throw new JsonException();
				}

				return endpoints;
			}
			catch (Exception ex) when (ex is JsonException || ex is ArgumentException) {
				throw new ArgumentException("候选模板不符合HTTP公共IPv6/DDNS、端口、诊断时间或去重规则，请先检查再保存。", nameof(endpointsJson));
			}
		}

		private static string ValidateReportCandidate(JObject candidate, long kind) {
			long port = ReadNonNegativeInt64(candidate, "Port");
			long priority = ReadNonNegativeInt64(candidate, "Priority");
			// Scheme must be the string "http", port must be 1–65535, priority at most 255, and
			// LocalHttpOk a real boolean.
			if (candidate["Scheme"]?.Type != JTokenType.String || candidate["Scheme"].Value<string>() != "http" ||
			    port < 1 || port > 65535 || priority > 255 || candidate["LocalHttpOk"]?.Type != JTokenType.Boolean)
				throw new JsonException();

			string ipv6 = ReadOptionalEndpointText(candidate, "Ipv6", 45);
			string hostname = ReadOptionalEndpointText(candidate, "Hostname", 253);
			string checkedAt = ReadOptionalEndpointText(candidate, "CheckedAt", 40);
			bool localHttpOk = candidate["LocalHttpOk"].Value<bool>();
			string[] checkedFormats = new[] {
				"yyyy-MM-dd'T'HH:mm:ss.FFFFFFF'Z'", "yyyy-MM-dd'T'HH:mm:ss.FFFFFFFzzz"
			};
			// Only the format matters here: UTC "Z" or an explicit offset, with up to seven
			// fractional digits. The parsed value is thrown away.
			if (checkedAt != null && !DateTimeOffset.TryParseExact(
				checkedAt, checkedFormats, CultureInfo.InvariantCulture,
				DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
				out _))
				throw new JsonException();

			string addressKey;
			if (kind == 1) {
				// Kind 1 needs a bare public IPv6 literal with no zone or brackets and no
				// hostname. LocalHttpOk true also needs CheckedAt.
				if (string.IsNullOrWhiteSpace(ipv6) || ipv6.Any(char.IsWhiteSpace) || ipv6.Contains('%') ||
				    ipv6.Contains('[') || ipv6.Contains(']') || !IPAddress.TryParse(ipv6, out var address) ||
				    address.AddressFamily != AddressFamily.InterNetworkV6 || !IsPublicReportAddress(address) ||
				    hostname != null || localHttpOk && checkedAt == null)
					throw new JsonException();
				addressKey = Convert.ToHexString(address.GetAddressBytes());
			}
			else if (kind == 2) {
				// A hostname candidate may carry neither a local check result nor a check time.
				if (string.IsNullOrWhiteSpace(hostname) || ipv6 != null || localHttpOk || checkedAt != null)
					throw new JsonException();
				addressKey = NormalizeReportHostname(hostname);
			}
			else
				throw new JsonException();

			return kind.ToString(CultureInfo.InvariantCulture) + "|" + addressKey +
			       "|http|" + port.ToString(CultureInfo.InvariantCulture);
		}

		private static bool IsPublicReportAddress(IPAddress address) {
			var bytes = address.GetAddressBytes();
			bool documentation = bytes[0] == 0x20 && bytes[1] == 0x01 &&
				bytes[2] == 0x0D && bytes[3] == 0xB8 ||
				bytes[0] == 0x3F && bytes[1] == 0xFF && (bytes[2] & 0xF0) == 0;
			bool mapping48 = bytes[0] == 0x20 && bytes[1] == 0x01 &&
				bytes[2] == 0x00 && bytes[3] == 0x02 && bytes[4] == 0x00 && bytes[5] == 0x00;
			// Accepts only 2000::/3, minus 2001:db8::/32, 3fff::/20, 2001:2::/48 and Teredo.
			bool publicAddress = (bytes[0] & 0b1110_0000) == 0b0010_0000 &&
				!documentation && !mapping48 && !address.IsIPv6Teredo;
			return publicAddress;
		}

		private static string NormalizeReportHostname(string hostname) {
			var idna = new IdnMapping { UseStd3AsciiRules = true };
			string normalized = idna.GetAscii(hostname).ToLowerInvariant();
			// The name is lowercased and loses one trailing dot, so "Example.COM." and
			// "example.com" normalize alike.
			if (normalized.EndsWith(".", StringComparison.Ordinal))
				normalized = normalized[..^1];

			var labels = normalized.Split('.');
			// Needs at least two labels and must not parse as an IP literal.
			if (normalized.Length > 253 || labels.Length < 2 || IPAddress.TryParse(normalized, out _))
				throw new JsonException();
			foreach (string label in labels)
				if (label.Length < 1 || label.Length > 63 || label[0] == '-' || label[^1] == '-' ||
				    label.Any(character =>
					    (character is < 'a' or > 'z') && (character is < '0' or > '9') && character != '-'))
					throw new JsonException();

			return normalized;
		}

		private static string ReadOptionalEndpointText(JObject candidate, string name, int maximumLength) {
			JToken token = candidate[name];
			if (token == null || token.Type == JTokenType.Null)
				return null;

			// A present, non-null value must be a string within maximumLength.
			if (token.Type != JTokenType.String || token.Value<string>().Length > maximumLength)
				throw new JsonException();

			return token.Value<string>();
		}

		private static long ReadNonNegativeInt64(JObject data, string propertyName) {
			JToken token = data[propertyName];
			// NumberStyles.None rejects a sign, so negative integers fail, and values beyond
			// long's range fail TryParse.
			if (token?.Type != JTokenType.Integer ||
			    !long.TryParse(token.ToString(), NumberStyles.None, CultureInfo.InvariantCulture, out long value))
				throw new JsonException("设备候选的整数参数不正确。");

			return value;
		}
	}
}
