/*
 * Maps each value of a registration reply to its own JSON key. The values cover session and
 * subscription identifiers, rights, tokens, messaging metadata and client behaviour settings.
 */
using Newtonsoft.Json;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using System;

namespace QuasaBex.WorkTasks.ServiceProvider.Resources
{
	/// <summary>
	/// Resource class hosting user registration response
	/// </summary>
	[System.Diagnostics.DebuggerNonUserCode]
	public class UserRegistrationResource : AppResourceBase
	{
		[JsonProperty("productName")]
		public string ProductName { get; set; }

		[JsonProperty("badgeCount")]
		public int BadgeCount { get; set; }

		[JsonProperty("userRights")]
		public UserRightCodes UserRights { get; set; }

		[JsonProperty("sessionToken")]
		public Guid SessionToken { get; set; }

		[JsonProperty("deviceSubscriptionId")]
		public Guid DeviceSubscriptionId { get; set; }

		/// <summary>
		/// The key keeps this capitalised spelling, unlike the camel-case keys around it.
		/// </summary>
		[JsonProperty("FarmId")]
		public string FarmId { get; set; }

		[JsonProperty("serviceBusMetadata")]
		public ServiceBusData ServiceBusMetadata { get; set; }

		[JsonProperty("refreshTokenMetadata")]
		public TokenData RefreshTokenMetadata { get; set; }

		[JsonProperty("autoLogOffDuration")]
		public int AutoLogOffDuration { get; set; }

		/// <summary>
		/// Nullable, so a value that was never set stays null and is distinct from an explicit
		/// false. The JSON key differs from the property name.
		/// </summary>
		[JsonProperty("offlineSupport")]
		public bool? IsOfflineSupportEnabled { get; set; }

		[JsonProperty("IsRefreshOnWorkItemSubmissionEnabled")]
		public bool? IsRefreshOnWorkItemSubmissionEnabled { get; set; }

		/// <summary>
		/// Null when no timeout was set, rather than zero.
		/// </summary>
		[JsonProperty("timeout")]
		public int? Timeout { get; set; }

		[JsonProperty("userName")]
		public string UserName { get; set; }

		[JsonProperty("accessToken")]
		public string AccessToken { get; set; }
	}
}
