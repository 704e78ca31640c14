/*
 * Tracks a device's paid entitlement. It keeps a device id and a license file in a data directory
 * and sends activation or revalidation requests over HTTP. A server answer is accepted only when
 * its token passes an ECDSA SHA-256 signature check plus plan and expiry checks. The entitlement,
 * the cached turn result and its timestamp are shared between callers under one lock. A successful
 * request replaces the state, clears the turn timestamp and saves the file; ResetLicense clears
 * all three and deletes the file.
 */
using TordaTo.Crypto;
using StringTables;
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
namespace App.Push
{
	public sealed class LicenseClient : IDisposable
	{
		private readonly string licensePath;

		private readonly string deviceIdPath;

		private readonly HttpClient httpClient;

		/// <summary>
		/// A cached turn result younger than this is returned by GetTurnStatusAsync unless
		/// forceRefresh is set.
		/// </summary>
		private static readonly TimeSpan TurnCacheDuration = TimeSpan.FromMinutes(8.0);

		/// <summary>
		/// Guards entitlement, turnCheckedAt and turnResult; HTTP calls run outside this lock and
		/// take it again only to publish results.
		/// </summary>
		private readonly object syncRoot = new object();

		private string deviceId;

		private EntitlementState entitlement;

		/// <summary>
		/// MinValue means no turn result has been fetched; GetTurnStatusAsync treats it as stale,
		/// and ResetLicense and every successful license request set it back.
		/// </summary>
		private DateTimeOffset turnCheckedAt = DateTimeOffset.MinValue;

		/// <summary>
		/// Placeholder returned by GetCachedTurnResult until GetTurnStatusAsync stores a real
		/// result.
		/// </summary>
		private ManagedTurnResult turnResult = new ManagedTurnResult(Available: false, Ok: true, StringTable.GetString211(), StringTable.GetString49(), null, null, new JsonArray());

		public const string PushUrl = "https://notify.example";

		public const string ApiKey = "YOUR_API_KEY";

		public const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEot6tfEMwhJPnTlh2BQXJJorGFO2wgsdv9eLQyFKJ4uiUdgiyRz/o9s1jcdXEa4+O/cRhrDdAZ2Igj4sdZtILOA==";

		/// <summary>
		/// 5242880 is 5 × 1024 × 1024 bytes (5 MiB); LargeSizeLimit below is 100 MiB.
		/// </summary>
		public const long SmallSizeLimit = 5242880L;

		public const long LargeSizeLimit = 104857600L;

		public LicenseClient(string dataDirectory)
		{
			// The paths must be assigned before LoadOrCreateDeviceId and LoadState run, because
			// both read those fields.
			Directory.CreateDirectory(dataDirectory);
			licensePath = Path.Combine(dataDirectory, StringTable.GetString212());
			deviceIdPath = Path.Combine(dataDirectory, StringTable.GetString213());
			httpClient = new HttpClient
			{
				Timeout = TimeSpan.FromSeconds(15.0)
			};
			deviceId = LoadOrCreateDeviceId();
			entitlement = LoadState();
		}

		public EntitlementState GetState()
		{
			lock (syncRoot)
			{
				// The token is re-verified on every read, so one that expired or passed its Ref
				// time after loading downgrades the state to unpaid. The license key is kept so
				// RevalidateAsync can still retry it.
				if (entitlement.IsPaid && !string.IsNullOrEmpty(entitlement.Token) && VerifyToken(entitlement.Token) == null)
				{
					entitlement = new EntitlementState(IsPaid: false, StringTable.GetString220(), entitlement.LicenseKey, StringTable.GetString49(), StringTable.GetString49(), 0, 1, 0L, StringTable.GetString221());
				}
				return entitlement;
			}
		}

		public ManagedTurnResult GetCachedTurnResult()
		{
			lock (syncRoot)
			{
				return turnResult;
			}
		}

		public Task<EntitlementState> ActivateAsync(string licenseKey, string email, string orgName)
		{
			// Unlike RevalidateAsync, this passes every failure from SendLicenseRequestAsync on to
			// the caller.
			return SendLicenseRequestAsync(StringTable.GetString222(), licenseKey, email, orgName, false);
		}

		public async Task<EntitlementState> RevalidateAsync(string email, string orgName)
		{
			string licenseKey;
			lock (syncRoot)
			{
				licenseKey = entitlement.LicenseKey;
			}
			// With no stored key there is nothing to revalidate, so the current state is returned
			// unchanged.
			if (string.IsNullOrWhiteSpace(licenseKey))
			{
				return GetState();
			}
			try
			{
				return await SendLicenseRequestAsync(StringTable.GetString451(), licenseKey, email, orgName, true);
			}
			catch (CodedException ex) when (ex.GetErrorCode() == 403 || ex.GetErrorCode() == 404)
			{
				ResetLicense(ex.Message);
				return GetState();
			}
			catch
			{
				return GetState();
			}
		}

		public void ResetLicense(string reason = "")
		{
			lock (syncRoot)
			{
				entitlement = new EntitlementState(IsPaid: false, StringTable.GetString220(), StringTable.GetString49(), StringTable.GetString49(), StringTable.GetString49(), 0, 1, 0L, reason);
				turnCheckedAt = DateTimeOffset.MinValue;
				turnResult = new ManagedTurnResult(Available: false, Ok: true, StringTable.GetString223(), StringTable.GetString49(), null, null, new JsonArray());
				// The file is deleted inside the lock, and delete errors are ignored so the
				// in-memory reset still holds.
				try
				{
					if (File.Exists(licensePath))
					{
						File.Delete(licensePath);
					}
				}
				catch
				{
				}
			}
		}

		public async Task<ManagedTurnResult> GetTurnStatusAsync(bool forceRefresh = false)
		{
			// GetState is used instead of reading the field directly so that an expired token is
			// caught before any request is sent.
			EntitlementState current = GetState();
			if (!current.IsPaid || string.IsNullOrEmpty(current.Token))
			{
				return new ManagedTurnResult(Available: false, Ok: true, StringTable.GetString440(), StringTable.GetString49(), null, null, new JsonArray());
			}
			lock (syncRoot)
			{
				// With no forced refresh, a result fetched less than eight minutes ago is returned
				// without a request.
				if (!forceRefresh && turnCheckedAt > DateTimeOffset.MinValue && DateTimeOffset.UtcNow - turnCheckedAt < TurnCacheDuration)
				{
					return turnResult;
				}
			}
			try
			{
				using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, StringTable.GetString441());
				request.Headers.Add(StringTable.GetString176(), StringTable.GetString177());
				request.Content = new StringContent(JsonSerializer.Serialize(new
				{
					token = current.Token
				}), Encoding.UTF8, StringTable.GetString157());
				using HttpResponseMessage response = await httpClient.SendAsync(request);
				JsonObject json = JsonNode.Parse(await response.Content.ReadAsStringAsync()) as JsonObject;
				JsonArray servers = json?[StringTable.GetString442()] as JsonArray ?? new JsonArray();
				// A server counts as available only when the response flag is true and the server
				// list is non-empty; a true flag with an empty array gives false.
				bool available = (json?[StringTable.GetString436()]?.GetValue<bool>() ?? false) && servers.Count > 0;
				// When not available, ok is always true. When available, ok is the response flag,
				// and a missing flag gives !available, which is false.
				bool ok = (json?[StringTable.GetString443()]?.GetValue<bool>() ?? !available) || !available;
				string message = json?[StringTable.GetString444()]?.GetValue<string>() ?? (available ? StringTable.GetString446() : StringTable.GetString445());
				string detail = json?[StringTable.GetString447()]?.GetValue<string>() ?? StringTable.GetString49();
				int? firstLimit = json?[StringTable.GetString448()]?.GetValue<int?>();
				int? secondLimit = json?[StringTable.GetString449()]?.GetValue<int?>();
				// A JsonNode can have only one parent and servers is still attached to json, so
				// the list is re-parsed into a detached deep copy.
				JsonArray serversCopy = JsonNode.Parse(servers.ToJsonString()) as JsonArray ?? new JsonArray();
				ManagedTurnResult result = new ManagedTurnResult(available, ok, message, detail, firstLimit, secondLimit, serversCopy);
				lock (syncRoot)
				{
					turnCheckedAt = DateTimeOffset.UtcNow;
					turnResult = result;
				}
				return result;
			}
			catch
			{
				// Any failure, including a non-JSON body or a field of the wrong type, returns an
				// unavailable result that is not cached, so the next call tries again.
				return new ManagedTurnResult(Available: false, Ok: true, StringTable.GetString450(), StringTable.GetString49(), null, null, new JsonArray());
			}
		}

		/// <summary>
		/// Returns the decoded payload only when every check passes, otherwise null. The token has
		/// three dot-separated parts, the first of which must equal a fixed header string, and the
		/// signature covers header, separator and payload.
		/// </summary>
		public static EntitlementPayload VerifyToken(string token, string publicKey = null)
		{
			try
			{
				if (string.IsNullOrWhiteSpace(token))
				{
					return null;
				}
				string[] parts = token.Trim().Split('.');
				if (parts.Length != 3 || parts[0] != StringTable.GetString214())
				{
					return null;
				}
				byte[] signature = DecodeBase64Url(parts[2]);
				// IEEE P1363 format is the r and s values concatenated, so 64 bytes means two
				// 32-byte fields.
				if (signature.Length != 64)
				{
					return null;
				}
				// A caller-supplied base64 SubjectPublicKeyInfo replaces the built-in key, for
				// example when testing with other keys.
				byte[] key = Convert.FromBase64String(publicKey ?? StringTable.GetString215());
				using ECDsa eCDsa = ECDsa.Create();
				eCDsa.ImportSubjectPublicKeyInfo(key, out var _);
				byte[] data = Encoding.UTF8.GetBytes(parts[0] + StringTable.GetString216() + parts[1]);
				if (!eCDsa.VerifyData(data, signature, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
				{
					return null;
				}
				EntitlementPayload entitlementPayload = JsonSerializer.Deserialize<EntitlementPayload>(DecodeBase64Url(parts[1]));
				if (entitlementPayload == null)
				{
					return null;
				}
				string plan = entitlementPayload.Plan;
				// Only three plan values are accepted; any other plan, or none, rejects the token.
				if (plan != StringTable.GetString217() && plan != StringTable.GetString218() && plan != StringTable.GetString219())
				{
					return null;
				}
				// Exp and Ref are compared in Unix milliseconds. A Ref of zero or less means no
				// extra cutoff.
				long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
				if (entitlementPayload.Exp <= now)
				{
					return null;
				}
				if (entitlementPayload.Ref > 0 && entitlementPayload.Ref <= now)
				{
					return null;
				}
				return entitlementPayload;
			}
			catch
			{
				return null;
			}
		}

		private async Task<EntitlementState> SendLicenseRequestAsync(string action, string licenseKey, string email, string orgName, bool isRevalidation)
		{
			// The key is trimmed and upper-cased, so " ab-12 " is sent and stored as "AB-12".
			string normalizedKey = (licenseKey ?? StringTable.GetString49()).Trim().ToUpperInvariant();
			if (string.IsNullOrWhiteSpace(normalizedKey))
			{
				throw new InvalidOperationException(StringTable.GetString434());
			}
			using HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, StringTable.GetString435() + action);
			request.Headers.Add(StringTable.GetString176(), StringTable.GetString177());
			request.Content = new StringContent(JsonSerializer.Serialize(new
			{
				licenseKey = normalizedKey,
				email = (email ?? StringTable.GetString49()).Trim().ToLowerInvariant(),
				orgName = string.IsNullOrWhiteSpace(orgName) ? StringTable.GetString48() : orgName.Trim(),
				deviceId = deviceId
			}), Encoding.UTF8, StringTable.GetString157());
			using HttpResponseMessage response = await httpClient.SendAsync(request);
			string body = await response.Content.ReadAsStringAsync();
			JsonObject json = null;
			try
			{
				json = JsonNode.Parse(body) as JsonObject;
			}
			catch
			{
			}
			// A 200 response whose success flag is false or missing also throws, carrying code
			// 200. The HTTP status is kept on CodedException so RevalidateAsync can filter on 403
			// and 404.
			if (!response.IsSuccessStatusCode || !(json?[StringTable.GetString436()]?.GetValue<bool>() ?? false))
			{
				string error = json?[StringTable.GetString437()]?.GetValue<string>() ?? (StringTable.GetString438() + (int)response.StatusCode);
				throw new CodedException((int)response.StatusCode, DescribeError(error));
			}
			string token = json?[StringTable.GetString226()]?.GetValue<string>() ?? StringTable.GetString49();
			// The server's token is checked locally with the same rules as stored tokens before
			// any state changes.
			EntitlementPayload payload = VerifyToken(token);
			if (payload == null)
			{
				throw new InvalidOperationException(StringTable.GetString439());
			}
			// Seats used defaults to 1. Max seats comes from the response or else from the payload
			// with a floor of 1, so a payload Seats of 0 gives 1.
			EntitlementState newState = new EntitlementState(IsPaid: true, payload.Plan, normalizedKey, token, json?[StringTable.GetString227()]?.GetValue<string>() ?? StringTable.GetString49(), json?[StringTable.GetString228()]?.GetValue<int>() ?? 1, json?[StringTable.GetString229()]?.GetValue<int>() ?? Math.Max(1, payload.Seats), payload.Exp, StringTable.GetString49());
			// Saving inside the lock means that, of two overlapping requests, the last one to
			// update memory is also the last to write the file.
			lock (syncRoot)
			{
				entitlement = newState;
				turnCheckedAt = DateTimeOffset.MinValue;
				SaveState(newState);
			}
			return newState;
		}

		/// <summary>
		/// Reuses a non-blank stored id. A new id is a table prefix plus the first 16 characters of
		/// a formatted GUID.
		/// </summary>
		private string LoadOrCreateDeviceId()
		{
			try
			{
				if (File.Exists(deviceIdPath))
				{
					string existing = File.ReadAllText(deviceIdPath).Trim();
					if (!string.IsNullOrWhiteSpace(existing))
					{
						return existing;
					}
				}
				string newId = StringTable.GetString224() + Guid.NewGuid().ToString(StringTable.GetString51()).Substring(0, 16);
				File.WriteAllText(deviceIdPath, newId);
				return newId;
			}
			catch
			{
				// If the file cannot be read or written, a fresh id is returned but not stored, so
				// the next start may get a different one.
				return StringTable.GetString224() + Guid.NewGuid().ToString(StringTable.GetString51()).Substring(0, 16);
			}
		}

		/// <summary>
		/// Every failure path returns an unpaid state, so construction never throws because of the
		/// license file.
		/// </summary>
		private EntitlementState LoadState()
		{
			try
			{
				if (!File.Exists(licensePath))
				{
					return new EntitlementState(IsPaid: false, StringTable.GetString220(), StringTable.GetString49(), StringTable.GetString49(), StringTable.GetString49(), 0, 1, 0L, StringTable.GetString49());
				}
				JsonObject jsonObject = JsonNode.Parse(File.ReadAllText(licensePath)) as JsonObject;
				if (jsonObject == null)
				{
					return new EntitlementState(IsPaid: false, StringTable.GetString220(), StringTable.GetString49(), StringTable.GetString49(), StringTable.GetString49(), 0, 1, 0L, StringTable.GetString49());
				}
				string licenseKey = jsonObject[StringTable.GetString225()]?.GetValue<string>() ?? StringTable.GetString49();
				string token = jsonObject[StringTable.GetString226()]?.GetValue<string>() ?? StringTable.GetString49();
				EntitlementPayload entitlementPayload = VerifyToken(token);
				if (entitlementPayload != null)
				{
					// A saved license key takes precedence, and the payload's Key fills in when
					// none was saved.
					return new EntitlementState(IsPaid: true, entitlementPayload.Plan, string.IsNullOrEmpty(licenseKey) ? entitlementPayload.Key : licenseKey, token, jsonObject[StringTable.GetString227()]?.GetValue<string>() ?? StringTable.GetString49(), jsonObject[StringTable.GetString228()]?.GetValue<int>() ?? 1, jsonObject[StringTable.GetString229()]?.GetValue<int>() ?? Math.Max(1, entitlementPayload.Seats), entitlementPayload.Exp, StringTable.GetString49());
				}
				// If the token fails verification, the saved license key is still kept so a later
				// revalidation can send it.
				return new EntitlementState(IsPaid: false, StringTable.GetString220(), licenseKey, StringTable.GetString49(), StringTable.GetString49(), 0, 1, 0L, StringTable.GetString49());
			}
			catch
			{
				return new EntitlementState(IsPaid: false, StringTable.GetString220(), StringTable.GetString49(), StringTable.GetString49(), StringTable.GetString49(), 0, 1, 0L, StringTable.GetString49());
			}
		}

		/// <summary>
		/// Plan and IsPaid are not written because LoadState derives them again from the token.
		/// Write errors are ignored, leaving memory ahead of disk.
		/// </summary>
		private void SaveState(EntitlementState state)
		{
			try
			{
				string contents = JsonSerializer.Serialize(new
				{
					licenseKey = state.LicenseKey,
					token = state.Token,
					orgName = state.OrgName,
					seatsUsed = state.SeatsUsed,
					maxSeats = state.MaxSeats,
					expiresAt = state.ExpiresAt
				});
				File.WriteAllText(licensePath, contents);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Maps nine known server error codes to messages; any other code is returned unchanged as
		/// its own message.
		/// </summary>
		private static string DescribeError(string code)
		{
			string result;
			if (code == StringTable.GetString230())
			{
				result = StringTable.GetString239();
			}
			else if (code == StringTable.GetString231())
			{
				result = StringTable.GetString240();
			}
			else if (code == StringTable.GetString232())
			{
				result = StringTable.GetString241();
			}
			else if (code == StringTable.GetString233())
			{
				result = StringTable.GetString242();
			}
			else if (code == StringTable.GetString234())
			{
				result = StringTable.GetString243();
			}
			else if (code == StringTable.GetString235())
			{
				result = StringTable.GetString244();
			}
			else if (code == StringTable.GetString236())
			{
				result = StringTable.GetString245();
			}
			else if (code == StringTable.GetString237())
			{
				result = StringTable.GetString246();
			}
			else if (code == StringTable.GetString238())
			{
				result = StringTable.GetString247();
			}
			else
			{
				result = code;
			}
			return result;
		}

		private static byte[] DecodeBase64Url(string value)
		{
			// Turns URL-safe base64 back into standard base64 and restores padding, for example a
			// 22-character value (remainder 2) gets "==" appended.
			string base64 = value.Replace('-', '+').Replace('_', '/');
			int remainder = base64.Length % 4;
			if (remainder > 0)
			{
				base64 += new string('=', 4 - remainder);
			}
			return Convert.FromBase64String(base64);
		}

		/// <summary>
		/// The inverse of DecodeBase64Url: the padding is removed and '+' and '/' are replaced with
		/// URL-safe characters.
		/// </summary>
		public static string EncodeBase64Url(byte[] data)
		{
			return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-')
				.Replace('/', '_');
		}

		public void Dispose()
		{
			httpClient.Dispose();
		}
	}
}
