using System;
using System.Diagnostics;
using Newtonsoft.Json;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    /// <summary>
    ///     IdentityServer user in action.
    /// </summary>
    [DebuggerNonUserCode]
    public class UserData
    {
        #region Properties

        /// <summary>
        ///     User Id.
        /// </summary>
        [JsonProperty(PropertyName = "id")]
        public Guid Id { get; set; }

        /// <summary>
        ///     User name.
        /// </summary>
        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        /// <summary>
        /// Guid.Empty is the value when the JSON has no virtualActorId.
        /// </summary>
        [JsonProperty(PropertyName = "virtualActorId")]
        public Guid VirtualActorId {get; set; }

        #endregion
    }
}
