// Stands in for the Work Tasks server's database: the shape of the data file (data.json) the
// stand-in server loads at start and then keeps in memory.
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuasaBex.WorkTasks.Stubs.Server
{
    /// <summary>The whole data file.</summary>
    public class DataFile
    {
        public string ProductVersion { get; set; }

        public string ProductName { get; set; }

        /// <summary>Sent as "settings" with the repository list.</summary>
        public string Settings { get; set; }

        /// <summary>Body of the forms template script (BPMUITemplates/.../jquery.min.js).</summary>
        public string TemplateScript { get; set; }

        public IdentityConfig Identity { get; set; } = new IdentityConfig();

        public List<RepositoryModel> Repositories { get; set; } = new List<RepositoryModel>();
    }

    public class IdentityConfig
    {
        /// <summary>Lifetime of access and id tokens, in seconds.</summary>
        public int AccessTokenLifetime { get; set; } = 3600;

        public List<ClientModel> Clients { get; set; } = new List<ClientModel>();
    }

    public class ClientModel
    {
        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public List<string> RedirectUris { get; set; } = new List<string>();
    }

    public class RepositoryModel
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public List<ProviderModel> Providers { get; set; } = new List<ProviderModel>();

        public ServiceBusModel ServiceBus { get; set; } = new ServiceBusModel();

        public List<UserModel> Users { get; set; } = new List<UserModel>();

        public List<WorkItemModel> WorkItems { get; set; } = new List<WorkItemModel>();

        public List<FormModel> Forms { get; set; } = new List<FormModel>();

        public string FillFormLabel { get; set; }

        public Guid? LandingFormId { get; set; }

        public PageDefaultsModel PageDefaults { get; set; } = new PageDefaultsModel();

        public List<LookupModel> Lookups { get; set; } = new List<LookupModel>();

        public List<GridModel> Grids { get; set; } = new List<GridModel>();

        public List<NavigationLinkModel> NavigationLinks { get; set; } = new List<NavigationLinkModel>();

        public Dictionary<string, string> CustomScripts { get; set; } = new Dictionary<string, string>();

        public Dictionary<string, string> CustomStyleSheets { get; set; } = new Dictionary<string, string>();

        public List<QueueModel> Queues { get; set; } = new List<QueueModel>();
    }

    public class ProviderModel
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        /// <summary>Sign-in page of a single sign-on provider; "{server}" is replaced by this server's address.</summary>
        public string Url { get; set; }

        /// <summary>True when users of this provider sign in at the identity server, not with a password.</summary>
        public bool SingleSignOn { get; set; }
    }

    public class ServiceBusModel
    {
        public string ServiceBusName { get; set; }

        public string Issuer { get; set; }

        public string IssuerKey { get; set; }

        public string Listener { get; set; }

        public string ClientId { get; set; }

        public string ClientSecret { get; set; }

        public string KeyName { get; set; }

        /// <summary>Lifetime of a shared access signature, in seconds.</summary>
        public int TokenLifetime { get; set; } = 3600;
    }

    public class UserModel
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Password { get; set; }

        /// <summary>Flags: 2 = fill forms, 4 = work items, 8 = queue.</summary>
        public int Rights { get; set; }

        public Guid VirtualActorId { get; set; }

        public string FarmId { get; set; }

        public int AutoLogOffDuration { get; set; }

        public bool? OfflineSupport { get; set; }

        public bool? RefreshOnWorkItemSubmission { get; set; }

        public int? Timeout { get; set; }

        public string NotificationSound { get; set; }
    }

    public class WorkItemModel
    {
        public Guid WorkItemId { get; set; }

        /// <summary>User whose inbox holds the item; null for an unallocated queue item.</summary>
        public string Owner { get; set; }

        /// <summary>Queue the item belongs to; null for a plain inbox item.</summary>
        public Guid? QueueId { get; set; }

        public string Subject { get; set; }

        public string Body { get; set; }

        public string Priority { get; set; }

        public bool IsFlagged { get; set; }

        public string ActivityName { get; set; }

        public string WorkflowName { get; set; }

        public int ExecutionDetailsId { get; set; }

        public bool ShowSaveAsDraft { get; set; }

        public bool CloseOnSaveAsDraft { get; set; }

        public DateTime Timestamp { get; set; }

        public Guid? InvokeFormId { get; set; }

        public string InstanceXml { get; set; }

        public string FormParameters { get; set; }

        public WorkItemFieldModel WorkItemFieldData { get; set; }

        public List<AttachmentModel> Attachments { get; set; } = new List<AttachmentModel>();

        /// <summary>Set once the item was acted on; it then leaves every inbox and queue.</summary>
        [JsonIgnore]
        public bool Completed { get; set; }
    }

    public class WorkItemFieldModel
    {
        public string Name { get; set; }

        public string DisplayName { get; set; }

        public string Value { get; set; }
    }

    public class AttachmentModel
    {
        public Guid Id { get; set; }

        public string FileName { get; set; }

        public string FilePath { get; set; }

        /// <summary>File content, Base64.</summary>
        public string FileData { get; set; }

        public int StorageType { get; set; }

        public string Settings { get; set; }
    }

    public class FormModel
    {
        public Guid Id { get; set; }

        public string Title { get; set; }

        public string FormLinkTitle { get; set; }

        public string Version { get; set; }

        public DateTime? LastUpdatedDateTime { get; set; }

        public string AssociatedWorkflow { get; set; }

        public string Parameters { get; set; }

        public string FormLinkParameters { get; set; }

        /// <summary>View and view model of the form (HTML).</summary>
        public string View { get; set; }

        public List<DataSourceReference> Lookups { get; set; } = new List<DataSourceReference>();

        public List<DataSourceReference> Grids { get; set; } = new List<DataSourceReference>();

        public List<Guid> AssociatedForms { get; set; } = new List<Guid>();
    }

    public class DataSourceReference
    {
        public string Name { get; set; }

        public bool ExtendedInformationEnabled { get; set; }
    }

    public class PageDefaultsModel
    {
        public string Culture { get; set; }

        public Dictionary<string, string> Locales { get; set; } = new Dictionary<string, string>();

        public int LookupTimeout { get; set; }

        public string ServerTimeOffset { get; set; }

        public string ThemePath { get; set; }
    }

    public class LookupModel
    {
        public string Name { get; set; }

        public string DisplayColumn { get; set; }

        public string ValueColumn { get; set; }

        public string Hash { get; set; }

        public List<JsonElement> Rows { get; set; } = new List<JsonElement>();
    }

    public class GridModel
    {
        public string Name { get; set; }

        public string Hash { get; set; }

        public List<JsonElement> Rows { get; set; } = new List<JsonElement>();
    }

    public class NavigationLinkModel
    {
        public Guid Id { get; set; }

        public Guid FormId { get; set; }

        public string FormLinkTitle { get; set; }

        public string FormParameters { get; set; }

        public int MenuOrder { get; set; }
    }

    public class QueueModel
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        /// <summary>Rights per member user name; a user not listed does not see the queue.</summary>
        public Dictionary<string, QueueRightsModel> AccessRights { get; set; } = new Dictionary<string, QueueRightsModel>(StringComparer.OrdinalIgnoreCase);
    }

    public class QueueRightsModel
    {
        public bool CanPickItems { get; set; }

        public bool CanRecallAllocatedItems { get; set; }

        public bool CanPutBackInSameQueue { get; set; }

        public bool CanMoveToDifferentQueue { get; set; }

        public bool CanAllocateItems { get; set; }

        public bool CanChangePriorityLevel { get; set; }
    }
}
