using System;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
namespace App.Push
{
	/// <summary>The licence state LicenseClient keeps and hands out; ExpiresAt is Unix milliseconds.</summary>
	public sealed record EntitlementState(bool IsPaid, string Plan, string LicenseKey, string Token, string OrgName, int SeatsUsed, int MaxSeats, long ExpiresAt, string Reason);

	/// <summary>The relay-access status; Servers holds the relay entries the server returned.</summary>
	public sealed record ManagedTurnResult(bool Available, bool Ok, string Message, string Detail, int? FirstLimit, int? SecondLimit, JsonArray Servers);

	/// <summary>The signed payload of a licence token. Exp and Ref are Unix milliseconds.</summary>
	public sealed class EntitlementPayload
	{
		[JsonPropertyName("plan")]
		public string Plan { get; set; } = "";

		[JsonPropertyName("seats")]
		public int Seats { get; set; }

		[JsonPropertyName("lk")]
		public string Key { get; set; } = "";

		[JsonPropertyName("exp")]
		public long Exp { get; set; }

		[JsonPropertyName("mtd")]
		public long Ref { get; set; }
	}

	/// <summary>A licence server error with its HTTP status code.</summary>
	public sealed class CodedException : Exception
	{
		private readonly int code;

		public CodedException(int code, string message) : base(message)
		{
			this.code = code;
		}

		public int GetErrorCode()
		{
			return code;
		}
	}
}
