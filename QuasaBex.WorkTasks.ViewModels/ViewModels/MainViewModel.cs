/*
 * Runs the app's top-level navigation as a state machine. Initialize reads persisted flags and the
 * security service's session to open the first child state: EULA, configuration, login or a
 * landing page. Each child's completion comes back through OnChildCompleted, keyed by the callback
 * key given to OnStateChanged. The handlers read the child's result as a string, usually split on
 * ':', pick the next state from the first segment, and on some routes pass a parameter naming the
 * state the user came from. Load separately fetches stored custom files and exposes one
 * stylesheet's text through ApplicationStyles.
 */
using System;
using System.Linq;
using QuasaBex.WorkTasks.Framework;
using QuasaBex.WorkTasks.Framework.Interfaces;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.Log;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.Interfaces.SQLite;
using QuasaBex.WorkTasks.Interfaces.DataObjects;

namespace QuasaBex.WorkTasks.ViewModels.ViewModels
{
	/// <summary>
	/// Carries the state key MAIN; the same string is passed as the navigation parameter when
	/// GoToLandingPage opens the work item listing.
	/// </summary>
	[MapsToState("MAIN")]
	public class MainViewModel : ViewModelBase
	{
		#region Private Properties Region

		/// <summary>
		/// String key/value store read with keys prefixed WorkTasks_; this class only reads it and
		/// never writes to it.
		/// </summary>
		private readonly IPersistenceProvider persistenceProvider;
		/// <summary>
		/// Used only to show the status bar and to clear the badge count before the EULA opens.
		/// </summary>
		private readonly IDeviceInfoProvider deviceInfoProvider;
		/// <summary>
		/// Kept here as well as passed to the base because CheckUserSession reads its session token
		/// and active session and asks it to initialise the application cache.
		/// </summary>
		private readonly ISecurityService securityService;
		/// <summary>
		/// Created once in the constructor; Load queries it for every stored custom form file.
		/// </summary>
		private readonly IDao<FormsCustomFileData> formsCustomFilesDao;
		#endregion
		#region Constructor Region
		/// <summary>
		/// The first four dependencies are required; the security service, log and cache also go
		/// to the base for the inherited bindables. The DAO for custom form files is created once
		/// here and reused by every Load call.
		/// </summary>
		public MainViewModel(IPersistenceProvider persistenceProvider, IDeviceInfoProvider deviceInfoProvider, ISecurityService securityService, IDaoFactory daoFactory, ILogProvider logProvider, ICacheProvider cacheProvider) : base(securityService, logProvider, cacheProvider, null)
		{
			// Each required dependency is checked before it is stored; logProvider and
			// cacheProvider are not checked here and go only to the base.
			if (persistenceProvider == null)
			{
				throw new ArgumentNullException("persistenceProvider", "IPersistenceProvider cannot be null.");
			}
			this.persistenceProvider = persistenceProvider;

			if (deviceInfoProvider == null)
			{
				throw new ArgumentNullException("deviceInfoProvider", "IDeviceInfoProvider cannot be null.");
			}
			this.deviceInfoProvider = deviceInfoProvider;

			if (securityService == null)
			{
				throw new ArgumentNullException("securityService", "SecurityService cannot be null.");
			}
			this.securityService = securityService;
			if (daoFactory == null)
			{
				throw new ArgumentNullException("daoFactory");
			}
			// Only the DAO is kept; the factory itself is not stored.
			this.formsCustomFilesDao = daoFactory.CreateDao<FormsCustomFileData>();
		}
		#endregion
		/// <summary>
		/// Plain auto-property with no change notification of its own; it stays null until Load
		/// finds a non-empty stylesheet.
		/// </summary>
		[BindableMember(BindingType.OneTime)]
		public string ApplicationStyles { get; set; }

		/// <summary>
		/// Awaits the query without cancellation and resumes on the captured context because of
		/// ConfigureAwait(true), so ApplicationStyles is set there.
		/// </summary>
		public override async void Load(object context)
		{
			var values = await formsCustomFilesDao.GetAllAsync(System.Threading.CancellationToken.None).ConfigureAwait(true);
			// A null or empty result leaves ApplicationStyles as it was.
			if (null != values && values.Any())
			{
				// Exact, case-sensitive name match; when several files share the name, Find
				// returns the first in list order.
				var file = values.ToList().Find(x => x.Name == "app.styles.css");
				// A matching file with null or empty Data also leaves the earlier value in place.
				if (null != file && !string.IsNullOrEmpty(file.Data))
				{ 
					ApplicationStyles = file.Data;
				}
			}
		}
		
		/// <summary>
		/// Shows the status bar, then runs the start-up routing, which ends by opening one child
		/// state.
		/// </summary>
		[BindableMember(BindingType.HandlerOnly)]
		public void Initialize()
		{
			deviceInfoProvider.ShowStatusBar();
			CheckApplicationState();
		}

		#region Overrides of ViewModelBase

		/// <summary>
		/// Raised when a child ViewModel is completed.
		/// </summary>
		/// <param name="callbackKey">The callback key specified by the child when it raised the OnStateChanged event.</param>
		/// <param name="result">The result of the child ViewModel. May be null if not result is specified.</param>
		protected override void OnChildCompleted(string callbackKey, object result)
		{
			// Each key here matches a callback key passed to OnStateChanged somewhere in this
			// class; a key not listed does nothing: no navigation and no Done.
			switch (callbackKey)
			{
				case "OnEulaDone":
					{
						OnEulaDone(result);
						break;
					}
				case "OnConfigurationDone":
					{
						OnConfigurationDone(result);
						break;
					}
				case "OnSyncHandlerDone":
					{
						OnSyncHandlerDone(result);
						break;
					}
				case "OnLoginDone":
					{
						OnLoginDone(result);
						break;
					}
				case "OnWorkItemListingDone":
					{
						OnWorkItemListingDone(result);
						break;
					}
				case "OnQueueListingDone":
					{
						OnQueueListingDone(result);
						break;
					}
				case "OnFillFormListingDone":
					{
						OnFillFormListingDone(result);
						break;
					}
				case "OnDashboardFormDone":
					{
						OnDashboardFormDone(result);
						break;
					}
				case "OnOutboxDone":
					{
						OnOutboxDone(result);
						break;
					}
				case "OnSentItemsDone":
					{
						OnSentItemsDone(result);
						break;
					}
				case "OnDraftsDone":
					{
						OnDraftsDone(result);
						break;
					}
			}
		}

		#endregion
		#region Private Methods

		/// <summary>
		/// Checks and navigates state based on the application state
		/// </summary>
		private void CheckApplicationState()
		{
			//Check if the eula is done earlier
			if (string.IsNullOrEmpty(persistenceProvider.GetValue("WorkTasks_Eula")) || persistenceProvider.GetValue("WorkTasks_Eula") != Boolean.TrueString.ToUpperInvariant())
			{
				// The stored flag counts as accepted only when it equals "TRUE", which is
				// Boolean.TrueString upper-cased, so a stored "True" or "true" fails the test and
				// the EULA opens again. The badge count is cleared before the EULA opens.
				deviceInfoProvider.ClearBadgeCount();
				OnStateChanged("EULA", "OnEulaDone");
			}
			else
			{
				// EULA accepted: the session and the device configuration decide the next state.
				CheckUserSession();
			}
		}
		/// <summary>
		/// Checks for saved user sessions and navigate accordingly else navigates user to Configuration page
		/// </summary>
		private void CheckUserSession()
		{
            // Here the demo flag must equal "True" exactly, while GoToLandingPage reads the same
            // key with bool.Parse, which ignores case; a stored "true" passes there but not here.
            string isDemoMode = persistenceProvider.GetValue("WorkTasks_IsDemoMode");
			// A token equal to the string form of Guid.Empty is treated like a missing token.
			string sessionToken = securityService.SessionToken;
			//An active session or demo mode goes straight to the landing page
			if ((!String.IsNullOrEmpty(sessionToken) && sessionToken != Guid.Empty.ToString()) || (!string.IsNullOrEmpty(isDemoMode) && isDemoMode == "True"))
			{
				// The cache is initialised before landing-page routing; the login route below also
				// initialises it, but the configuration routes do not.
				securityService.InitializeApplicationCache();
				GoToLandingPage();
			}
			//Check if previously configured user device
			//if true we can navigate the user to login page else to configuration page
			else if (!string.IsNullOrEmpty(persistenceProvider.GetValue("WorkTasks_DeviceSubscriptionId")) &&
				persistenceProvider.GetValue("WorkTasks_DeviceSubscriptionId") != Guid.Empty.ToString())
			{
				// A stored subscription id means the device was configured before. With no active
				// session, isExpired stays false and login opens.
				IUserSession activeSession = securityService.ActiveSession;
				bool isExpired = false;

				if (activeSession != null)
				{
					// Expired means the provider named by the session, inside the repository named
					// by the session, has a non-empty RedirectUrl; that sends the user back to
					// configuration instead of login. Both entries are expected to exist in their
					// lists.
					isExpired = !string.IsNullOrEmpty(
								activeSession.RepositoryList.FirstOrDefault(item => item.InstanceName == activeSession.Repository)
								.ProviderList.FirstOrDefault(item => item.InstanceName == activeSession.Provider).RedirectUrl);
				}
				if (!isExpired)
				{
					securityService.InitializeApplicationCache();
					OnStateChanged("LOGIN", "OnLoginDone");
				}
				else
				{
					OnStateChanged("CONFIGURATION", "OnConfigurationDone");
				}
			}
			else
			{
				// No subscription id, or one equal to Guid.Empty, means the device is not yet
				// configured.
				OnStateChanged("CONFIGURATION", "OnConfigurationDone");
			}
		}

		/// <summary>
		/// Check and navigate to landing page
		/// </summary>
		private void GoToLandingPage()
		{
			//If landing page is form redirect to dashboard form
			string canView = persistenceProvider.GetValue("WorkTasks_CanFillForm"); 
			// A missing key gives false; otherwise bool.Parse accepts "True" or "False" in any
			// case.
			bool canFillForm = !string.IsNullOrEmpty(canView) && bool.Parse(canView);

			// The dashboard form opens only when a landing form is stored and form filling is
			// allowed. For example, a landing form with CanFillForm "False" falls through to the
			// listings.
			if (!string.IsNullOrEmpty(persistenceProvider.GetValue("WorkTasks_LandingInstanceForm")) && canFillForm)
			{
				OnStateChanged("DASHBOARDFORM", "OnDashboardFormDone");
			}
			else
			{
				// The canView variable is reused for the work item permission.
				canView = persistenceProvider.GetValue("WorkTasks_CanViewWorkItems");
				bool canViewWorkItems = !string.IsNullOrEmpty(canView) && bool.Parse(canView); 
				
				string isDemoMode = persistenceProvider.GetValue("WorkTasks_IsDemoMode");
				bool isDemo = !string.IsNullOrEmpty(isDemoMode) && bool.Parse(isDemoMode);

				// Demo mode alone opens the work item listing even without the view permission.
				// This start-up route passes "MAIN" as the origin; the fill-form route passes
				// none.
				if (canViewWorkItems || isDemo)
				{
					//Go to WorkItem Listing
                    OnStateChanged("WORKITEM", "OnWorkItemListingDone", "MAIN");
				}
				else
				{
					//Go to FillForm Listing
					OnStateChanged("FILLFORM", "OnFillFormListingDone");
				}
			}
		}

		#endregion
		#region Event Handlers

		/// <summary>
		/// called upon Eula page completion
		/// </summary>
		/// <param name="obj">the output or result of Eula page completion</param>
		private void OnEulaDone(object obj)
		{
			// The EULA result is cast straight to bool. Accepted goes on to configuration;
			// declined ends this view model through Done.
			bool isAccepted = (bool)obj;
			if (isAccepted)
			{
				OnStateChanged("CONFIGURATION", "OnConfigurationDone");
			}
			else
			{
				Done();
			}
		}

		/// <summary>
		/// called upon SyncHandler page completion
		/// </summary>
		/// <param name="obj">the output or result of SyncHandler page completion</param>
		private void OnSyncHandlerDone(object obj)
		{
			try
			{
				// A null result ends through Done before any parsing.
				if (obj == null)
				{
					Done();
					return;
				}
				// ToString is used instead of a cast, so any non-null object is accepted. The
				// value is compared whole, not split, so "WORKITEM:abc" reaches the default case
				// and calls Done. No route here passes an origin parameter.
				string result = obj.ToString();
				switch (result)
				{
					case "WORKITEM":
						{
							OnStateChanged("WORKITEM", "OnWorkItemListingDone");
							break;
						}
					case "DASHBOARDFORM":
						{
							OnStateChanged("DASHBOARDFORM", "OnDashboardFormDone");
							break;
						}
					case "FILLFORM":
						{
							OnStateChanged("FILLFORM", "OnFillFormListingDone");
							break;
						}
					case "OUTBOX":
						{
							OnStateChanged("OUTBOX", "OnOutboxDone");
							break;
						}
					case "SENTITEMS":
						{
							OnStateChanged("SENTITEMS", "OnSentItemsDone");
							break;
						}
					case "DRAFTS":
						{
							OnStateChanged("DRAFTS", "OnDraftsDone");
							break;
						}
					case "QUEUE":
						{
							OnStateChanged("QUEUE", "OnQueueListingDone");
							break;
						}
					default:
						{
							// Any unrecognised value, including an empty string, ends through
							// Done.
							Done();
							break;
						}
				}
			}
			catch (InvalidCastException)
			{
			}
		}

		/// <summary>
		/// called upon Configuration page completion
		/// </summary>
		/// <param name="obj">the output or result of Configuration page completion</param>
		private void OnConfigurationDone(object obj)
		{
			try
			{
				if (obj == null)
				{
					Done();
					return;
				}
				string result = obj.ToString();
				// Only the first segment picks the route; only the DASHBOARDFORM branch uses the
				// other segments.
				string[] strArray = result.Split(':');
				switch (strArray[0])
				{
					case "SYNCHANDLER":
						{
							OnStateChanged("SYNCHANDLER", "OnSyncHandlerDone");
							break;
						}
					case "WORKITEM":
						{
							OnStateChanged("WORKITEM", "OnWorkItemListingDone");
							break;
						}
					case "FILLFORM":
						{
							OnStateChanged("FILLFORM", "OnFillFormListingDone");
							break;
						}
					case "LOGIN":
						{
							OnStateChanged("LOGIN", "OnLoginDone");
							break;
						}
					case "DASHBOARDFORM":
						{
							// Exactly four segments are forwarded with CONFIGURATION as the
							// origin. For example, "DASHBOARDFORM:a:b:c" becomes
							// "CONFIGURATION:a:b:c", while three or five segments open the form
							// with no parameter.
							if (strArray.Length == 4)
							{
								string navigationParam = "CONFIGURATION:" + strArray[1] + ":" + strArray[2] + ":" + strArray[3];
								OnStateChanged("DASHBOARDFORM", "OnDashboardFormDone", navigationParam);
							}
							else
							{
                                OnStateChanged("DASHBOARDFORM", "OnDashboardFormDone");
							}
							break;
						}
					case "OUTBOX":
						{
							OnStateChanged("OUTBOX", "OnOutboxDone");
							break;
						}
					case "SENTITEMS":
						{
							OnStateChanged("SENTITEMS", "OnSentItemsDone");
							break;
						}
					case "DRAFTS":
						{
							OnStateChanged("DRAFTS", "OnDraftsDone");
							break;
						}
					case "QUEUE":
						{
							OnStateChanged("QUEUE", "OnQueueListingDone");
							break;
						}

					default:
						{
							// An empty result splits to a single empty segment and lands here, so
							// it also ends through Done.
							Done();
							break;
						}
				}
			}
			catch (InvalidCastException)
			{
            }
        }

		/// <summary>
		/// Raised on Login Completion
		/// </summary>
		/// <param name="obj"></param>
		private void OnLoginDone(object obj)
		{
			try
			{
				if (obj == null)
				{
					Done();
					return;
				}
				// Hard cast: a non-string result throws InvalidCastException, which the empty
				// handler below swallows, so nothing navigates and Done is not called. The string
				// is compared whole, not split.
				string switchCase = (string)obj;
				if (string.IsNullOrEmpty(switchCase))
				{
					Done();
					return;
				}

				switch (switchCase)
				{
					case "CONFIGURATION":
						{
							// This is the only login route that passes an origin, LOGIN, to
							// configuration.
							OnStateChanged("CONFIGURATION", "OnConfigurationDone", "LOGIN");
							break;
						}
					case "DASHBOARDFORM":
						{
							OnStateChanged("DASHBOARDFORM", "OnDashboardFormDone");
							break;
						}
					case "WORKITEM":
						{
							OnStateChanged("WORKITEM", "OnWorkItemListingDone");
							break;
						}
					case "SYNCHANDLER":
						{
							OnStateChanged("SYNCHANDLER", "OnSyncHandlerDone");
							break;
						}
					default:
						{
							Done();
							break;
						}
				}
			}
			catch (InvalidCastException)
			{
			}
		}

		/// <summary>
		/// Raised on WorkItem Listing Completion
		/// </summary>
		/// <param name="obj"></param>
		private void OnWorkItemListingDone(object obj)
		{
			try
			{
				// A null result casts to a null string and ends through Done below; a non-string
				// result is caught and ignored.
				string switchCase = (string)obj;
				if (string.IsNullOrEmpty(switchCase))
				{
					Done();
					return;
				}
				// The first segment picks the target. A first segment matching no branch does
				// nothing: no navigation and no Done.
				string[] switchCaseSplit = switchCase.Split(':');

				if (switchCaseSplit[0] == "FILLFORM")
				{
					OnStateChanged("FILLFORM", "OnFillFormListingDone");
				}
				else if (switchCaseSplit[0] == "LOGIN")
				{
					OnStateChanged("LOGIN", "OnLoginDone");
				}
				else if (switchCaseSplit[0] == "CONFIGURATION")
				{
					// A second segment of exactly "NULL" opens configuration with no origin; any
					// other shape passes WORKITEM as the origin.
					if (switchCaseSplit.Length > 1 && switchCaseSplit[1] == "NULL")
					{
						OnStateChanged("CONFIGURATION", "OnConfigurationDone");
					}
					else
					{
						OnStateChanged("CONFIGURATION", "OnConfigurationDone", "WORKITEM");
					}
				}
				else if (switchCaseSplit[0] == "SYNCHANDLER")
				{
					OnStateChanged("SYNCHANDLER", "OnSyncHandlerDone", "WORKITEM");
				}
				else if (switchCaseSplit[0] == "DASHBOARDFORM")
				{
					Guid instanceId;
					// With a parseable Guid as the second segment, the parameter becomes
					// "WORKITEM:<guid>", plus ":third:fourth" when a non-empty third segment
					// exists; in that case a fourth segment must also be present. The Guid is
					// re-rendered in its default hyphenated form, so a braced input loses its
					// braces.
					if (switchCaseSplit.Length > 1 && Guid.TryParse(switchCaseSplit[1], out instanceId))
					{
						string param = "WORKITEM:" + instanceId + ((switchCaseSplit.Length > 2 && !string.IsNullOrEmpty(switchCaseSplit[2])) ? ":" + switchCaseSplit[2] + ":" + switchCaseSplit[3] : string.Empty);
						OnStateChanged("DASHBOARDFORM", "OnDashboardFormDone", param);
					}
					else
					{
						OnStateChanged("DASHBOARDFORM", "OnDashboardFormDone");
					}
				}
				else if (switchCaseSplit[0] == "OUTBOX")
				{
					// Outbox, sent items and drafts open with no origin, while sync and queue get
					// WORKITEM.
					OnStateChanged("OUTBOX", "OnOutboxDone");
				}
				else if (switchCaseSplit[0] == "SENTITEMS")
				{
					OnStateChanged("SENTITEMS", "OnSentItemsDone");
				}
				else if (switchCaseSplit[0] == "DRAFTS")
				{
					OnStateChanged("DRAFTS", "OnDraftsDone");
				}
				else if (switchCaseSplit[0] == "QUEUE")
				{
					OnStateChanged("QUEUE", "OnQueueListingDone", "WORKITEM");
				}
			}
			catch (InvalidCastException)
			{
			}
		}

		/// <summary>
		/// Raised on FillForm Listing Completion
		/// </summary>
		/// <param name="obj"></param>
		private void OnFillFormListingDone(object obj)
		{
			try
			{
				string switchCase = (string)obj;
				if (string.IsNullOrEmpty(switchCase))
				{
					Done();
					return;
				}
				string[] switchCaseSplit = switchCase.Split(':');
				// Same routing shape as the work item handler, with FILLFORM as the origin where
				// one is passed.
				if (switchCaseSplit[0] == "WORKITEM")
				{
					// The work item listing opens with FILLFORM as its origin.
					OnStateChanged("WORKITEM", "OnWorkItemListingDone", "FILLFORM");
				}
				else if (switchCaseSplit[0] == "LOGIN")
				{
					OnStateChanged("LOGIN", "OnLoginDone");
				}
				else if (switchCaseSplit[0] == "CONFIGURATION")
				{
					if (switchCaseSplit.Length > 1 && switchCaseSplit[1] == "NULL")
					{
						OnStateChanged("CONFIGURATION", "OnConfigurationDone");
					}
					else
					{
						OnStateChanged("CONFIGURATION", "OnConfigurationDone", "FILLFORM");
					}
				}
				else if (switchCaseSplit[0] == "DASHBOARDFORM")
				{
					Guid instanceId;
					if (switchCaseSplit.Length > 1 && Guid.TryParse(switchCaseSplit[1], out instanceId))
					{
						// Built the same way as the work item version. For example,
						// "DASHBOARDFORM:<guid>:x:y" becomes "FILLFORM:<guid>:x:y", and
						// "DASHBOARDFORM:<guid>" becomes "FILLFORM:<guid>".
						string param = "FILLFORM:" + instanceId + ((switchCaseSplit.Length > 2 && !string.IsNullOrEmpty(switchCaseSplit[2])) ? ":" + switchCaseSplit[2] + ":" + switchCaseSplit[3] : string.Empty);
						OnStateChanged("DASHBOARDFORM", "OnDashboardFormDone", param);
					}
					else
					{
						OnStateChanged("DASHBOARDFORM", "OnDashboardFormDone");
					}
				}
				else if (switchCaseSplit[0] == "OUTBOX")
				{
					OnStateChanged("OUTBOX", "OnOutboxDone");
				}
				else if (switchCaseSplit[0] == "SENTITEMS")
				{
					OnStateChanged("SENTITEMS", "OnSentItemsDone");
				}
				else if (switchCaseSplit[0] == "DRAFTS")
				{
					OnStateChanged("DRAFTS", "OnDraftsDone");
				}
				else if (switchCaseSplit[0] == "SYNCHANDLER")
				{
					OnStateChanged("SYNCHANDLER", "OnSyncHandlerDone", "FILLFORM");
				}
				else if (switchCaseSplit[0] == "QUEUE")
				{
					OnStateChanged("QUEUE", "OnQueueListingDone", "FILLFORM");
				}
			}
			catch (InvalidCastException)
			{
			}
		}

		/// <summary>
		/// Raised on DashboardForm completion
		/// </summary>
		/// <param name="obj"></param>
		private void OnDashboardFormDone(object obj)
		{
			try
			{
				string switchCase = (string)obj;
				if (string.IsNullOrEmpty(switchCase))
				{
					Done();
					return;
				}
				string[] switchCaseSplit = switchCase.Split(':');

				// The work item listing opens with DASHBOARDFORM as its origin; fill form, outbox,
				// sent items and drafts below pass none.
				if (switchCaseSplit[0] == "WORKITEM")
				{
					OnStateChanged("WORKITEM", "OnWorkItemListingDone", "DASHBOARDFORM");
				}
				else if (switchCaseSplit[0] == "LOGIN")
				{
					OnStateChanged("LOGIN", "OnLoginDone");
				}
				else if (switchCaseSplit[0] == "CONFIGURATION")
				{
					if (switchCaseSplit.Length > 1 && switchCaseSplit[1] == "NULL")
					{
						OnStateChanged("CONFIGURATION", "OnConfigurationDone");
					}
					else
					{
						// The origin mirrors the four-segment shape OnConfigurationDone checks
						// for. For example, "CONFIGURATION:a:b:c" passes "DASHBOARDFORM:a:b:c",
						// and any other length passes plain "DASHBOARDFORM".
						string instance = "DASHBOARDFORM";
						if (switchCaseSplit.Length == 4)
						{
							instance = instance + ":" + switchCaseSplit[1] + ":" + switchCaseSplit[2] + ":" + switchCaseSplit[3];

						}
						OnStateChanged("CONFIGURATION", "OnConfigurationDone", instance);
					}
				}
				else if (switchCaseSplit[0] == "SYNCHANDLER")
				{
					OnStateChanged("SYNCHANDLER", "OnSyncHandlerDone", "DASHBOARDFORM");
				}
				else if (switchCaseSplit[0] == "FILLFORM")
				{
					OnStateChanged("FILLFORM", "OnFillFormListingDone");
				}
				else if (switchCaseSplit[0] == "OUTBOX")
				{
					OnStateChanged("OUTBOX", "OnOutboxDone");
				}
				else if (switchCaseSplit[0] == "SENTITEMS")
				{
					OnStateChanged("SENTITEMS", "OnSentItemsDone");
				}
				else if (switchCaseSplit[0] == "DRAFTS")
				{
					OnStateChanged("DRAFTS", "OnDraftsDone");
				}
				else if (switchCaseSplit[0] == "QUEUE")
				{
					OnStateChanged("QUEUE", "OnQueueListingDone", "DASHBOARDFORM");
				}
				else if (switchCaseSplit[0] == "DASHBOARDFORM")
				{
					// Another form from a form (a navigation link, the landing form): the form names itself as the origin.
					OnStateChanged("DASHBOARDFORM", "OnDashboardFormDone", switchCaseSplit.Length > 1 ? switchCase : null);
				}
			}
			catch (InvalidCastException)
			{
			}
		}

		/// <summary>
		/// Raised on Outbox Completion
		/// </summary>
		/// <param name="obj"></param>
		private void OnOutboxDone(object obj)
		{
			try
			{
				string switchCase = (string)obj;
				if (string.IsNullOrEmpty(switchCase))
				{
					Done();
					return;
				}
				string[] switchCaseSplit = switchCase.Split(':');

				// Unlike the dashboard, drafts and queue handlers, this route opens the work item
				// listing with no origin.
				if (switchCaseSplit[0] == "WORKITEM")
				{
					OnStateChanged("WORKITEM", "OnWorkItemListingDone");
				}
				else if (switchCaseSplit[0] == "LOGIN")
				{
					OnStateChanged("LOGIN", "OnLoginDone");
				}
				else if (switchCaseSplit[0] == "CONFIGURATION")
				{
					if (switchCaseSplit.Length > 1 && switchCaseSplit[1] == "NULL")
					{
						OnStateChanged("CONFIGURATION", "OnConfigurationDone");
					}
					else
					{
						OnStateChanged("CONFIGURATION", "OnConfigurationDone", "OUTBOX");
					}
				}
				else if (switchCaseSplit[0] == "SYNCHANDLER")
				{

					OnStateChanged("SYNCHANDLER", "OnSyncHandlerDone", "OUTBOX");
				}
				else if (switchCaseSplit[0] == "FILLFORM")
				{
					OnStateChanged("FILLFORM", "OnFillFormListingDone");
				}
				else if (switchCaseSplit[0] == "DASHBOARDFORM")
				{
					Guid instanceId;
					if (switchCaseSplit.Length > 1 && Guid.TryParse(switchCaseSplit[1], out instanceId))
					{
						// Same construction with an OUTBOX prefix; a non-empty third segment needs
						// a fourth present.
						string param = "OUTBOX:" + instanceId + ((switchCaseSplit.Length > 2 && !string.IsNullOrEmpty(switchCaseSplit[2])) ? ":" + switchCaseSplit[2] + ":" + switchCaseSplit[3] : string.Empty);
						OnStateChanged("DASHBOARDFORM", "OnDashboardFormDone", param);
					}
					else
					{
						OnStateChanged("DASHBOARDFORM", "OnDashboardFormDone");
					}
				}
				else if (switchCaseSplit[0] == "SENTITEMS")
				{
					OnStateChanged("SENTITEMS", "OnSentItemsDone");
				}
				else if (switchCaseSplit[0] == "DRAFTS")
				{
					OnStateChanged("DRAFTS", "OnDraftsDone");
				}
				else if (switchCaseSplit[0] == "QUEUE")
				{
					OnStateChanged("QUEUE", "OnQueueListingDone", "OUTBOX");
				}
			}
			catch (InvalidCastException)
			{
			}
		}

		/// <summary>
		/// Raised on SentItems Completion
		/// </summary>
		/// <param name="obj"></param>
		private void OnSentItemsDone(object obj)
		{
			try
			{
				string switchCase = (string)obj;
				if (string.IsNullOrEmpty(switchCase))
				{
					Done();
					return;
				}
				string[] switchCaseSplit = switchCase.Split(':');

				if (switchCaseSplit[0] == "WORKITEM")
				{
					// Work item listing opens with no origin from sent items as well.
					OnStateChanged("WORKITEM", "OnWorkItemListingDone");
				}
				else if (switchCaseSplit[0] == "LOGIN")
				{

					OnStateChanged("LOGIN", "OnLoginDone");

				}
				else if (switchCaseSplit[0] == "CONFIGURATION")
				{
					if (switchCaseSplit.Length > 1 && switchCaseSplit[1] == "NULL")
					{
						OnStateChanged("CONFIGURATION", "OnConfigurationDone");
					}
					else
					{
						OnStateChanged("CONFIGURATION", "OnConfigurationDone", "SENTITEMS");

					}
				}
				else if (switchCaseSplit[0] == "SYNCHANDLER")
				{
					OnStateChanged("SYNCHANDLER", "OnSyncHandlerDone", "SENTITEMS");
				}
				else if (switchCaseSplit[0] == "FILLFORM")
				{
					OnStateChanged("FILLFORM", "OnFillFormListingDone");
				}
				else if (switchCaseSplit[0] == "DASHBOARDFORM")
				{
					Guid instanceId;
					if (switchCaseSplit.Length > 1 && Guid.TryParse(switchCaseSplit[1], out instanceId))
					{
                        // Built differently from the other handlers: the third segment is always
                        // appended and the fourth only when non-empty, so a valid Guid needs at
                        // least three segments. For example, "DASHBOARDFORM:<guid>:x" becomes
                        // "SENTITEMS:<guid>:x".
                        OnStateChanged("DASHBOARDFORM", "OnDashboardFormDone", "SENTITEMS:" + instanceId + ":" + switchCaseSplit[2] + ((switchCaseSplit.Length > 3 && !string.IsNullOrEmpty(switchCaseSplit[3])) ? ":" + switchCaseSplit[3] : string.Empty));
					}
					else
					{
						OnStateChanged("DASHBOARDFORM", "OnDashboardFormDone");
					}
				}
				else if (switchCaseSplit[0] == "OUTBOX")
				{
					OnStateChanged("OUTBOX", "OnOutboxDone");
				}
				else if (switchCaseSplit[0] == "DRAFTS")
				{
					OnStateChanged("DRAFTS", "OnDraftsDone");
				}
				else if (switchCaseSplit[0] == "QUEUE")
				{
					OnStateChanged("QUEUE", "OnQueueListingDone", "SENTITEMS");
				}
			}
			catch (InvalidCastException)
			{
			}
		}

		/// <summary>
		/// Raised on Drafts Completion
		/// </summary>
		/// <param name="obj"></param>
		private void OnDraftsDone(object obj)
		{
			try
			{
				string switchCase = (string)obj;
				if (string.IsNullOrEmpty(switchCase))
				{
					Done();
					return;
				}
				string[] switchCaseSplit = switchCase.Split(':');

				if (switchCaseSplit[0] == "WORKITEM")
				{
					// The work item listing opens with DRAFTS as its origin.
					OnStateChanged("WORKITEM", "OnWorkItemListingDone", "DRAFTS");
				}
				else if (switchCaseSplit[0] == "LOGIN")
				{
					OnStateChanged("LOGIN", "OnLoginDone");
				}
				else if (switchCaseSplit[0] == "CONFIGURATION")
				{
					if (switchCaseSplit.Length > 1 && switchCaseSplit[1] == "NULL")
					{
						OnStateChanged("CONFIGURATION", "OnConfigurationDone");
					}
					else
					{
						OnStateChanged("CONFIGURATION", "OnConfigurationDone", "DRAFTS");
					}
				}
				else if (switchCaseSplit[0] == "SYNCHANDLER")
				{
					OnStateChanged("SYNCHANDLER", "OnSyncHandlerDone", "DRAFTS");
				}
				else if (switchCaseSplit[0] == "FILLFORM")
				{
					OnStateChanged("FILLFORM", "OnFillFormListingDone");
				}
				else if (switchCaseSplit[0] == "DASHBOARDFORM")
				{
					Guid instanceId;
					if (switchCaseSplit.Length > 1 && Guid.TryParse(switchCaseSplit[1], out instanceId))
					{
						// Same construction with a DRAFTS prefix; a non-empty third segment needs
						// a fourth present.
						string param = "DRAFTS:" + instanceId + ((switchCaseSplit.Length > 2 && !string.IsNullOrEmpty(switchCaseSplit[2])) ? ":" + switchCaseSplit[2] + ":" + switchCaseSplit[3] : string.Empty);
						OnStateChanged("DASHBOARDFORM", "OnDashboardFormDone", param);
					}
					else
					{
						OnStateChanged("DASHBOARDFORM", "OnDashboardFormDone");
					}
				}
				else if (switchCaseSplit[0] == "OUTBOX")
				{
					OnStateChanged("OUTBOX", "OnOutboxDone");
				}
				else if (switchCaseSplit[0] == "SENTITEMS")
				{
					OnStateChanged("SENTITEMS", "OnSentItemsDone");
				}
				else if (switchCaseSplit[0] == "QUEUE")
				{
					OnStateChanged("QUEUE", "OnQueueListingDone", "DRAFTS");
				}
			}
			catch (InvalidCastException)
			{
			}
		}
		/// <summary>
		/// Raised on Queue Completion
		/// </summary>
		/// <param name="obj"></param>
		private void OnQueueListingDone(object obj)
		{
			try
			{
				string switchCase = (string)obj;
				if (string.IsNullOrEmpty(switchCase))
				{
					Done();
					return;
				}
				string[] switchCaseSplit = switchCase.Split(':');

				if (switchCaseSplit[0] == "WORKITEM")
				{
					// The work item listing opens with QUEUE as its origin. There is no QUEUE
					// branch, so a queue result naming itself does nothing.
					OnStateChanged("WORKITEM", "OnWorkItemListingDone", "QUEUE");
				}
				else if (switchCaseSplit[0] == "LOGIN")
				{
					OnStateChanged("LOGIN", "OnLoginDone");
				}
				else if (switchCaseSplit[0] == "CONFIGURATION")
				{
					if (switchCaseSplit.Length > 1 && switchCaseSplit[1] == "NULL")
					{
						OnStateChanged("CONFIGURATION", "OnConfigurationDone");
					}
					else
					{
						OnStateChanged("CONFIGURATION", "OnConfigurationDone", "QUEUE");
					}
				}
				else if (switchCaseSplit[0] == "SYNCHANDLER")
				{
					OnStateChanged("SYNCHANDLER", "OnSyncHandlerDone", "QUEUE");
				}
				else if (switchCaseSplit[0] == "FILLFORM")
				{
					OnStateChanged("FILLFORM", "OnFillFormListingDone");
				}
				else if (switchCaseSplit[0] == "DASHBOARDFORM")
				{
					Guid instanceId;
					if (switchCaseSplit.Length > 1 && Guid.TryParse(switchCaseSplit[1], out instanceId))
					{
						// Same shape as the sent items version: the third segment is always
						// appended, so a valid Guid needs at least three segments. For example,
						// "DASHBOARDFORM:<guid>:x:y" becomes "QUEUE:<guid>:x:y".
						OnStateChanged("DASHBOARDFORM", "OnDashboardFormDone", "QUEUE:" + instanceId + ":" + switchCaseSplit[2] + ((switchCaseSplit.Length > 3 && !string.IsNullOrEmpty(switchCaseSplit[3])) ? ":" + switchCaseSplit[3] : string.Empty));
					}
					else
					{
						OnStateChanged("DASHBOARDFORM", "OnDashboardFormDone");
					}
				}
				else if (switchCaseSplit[0] == "OUTBOX")
				{
					OnStateChanged("OUTBOX", "OnOutboxDone");
				}
				else if (switchCaseSplit[0] == "DRAFTS")
				{
					OnStateChanged("DRAFTS", "OnDraftsDone");
				}
				else if (switchCaseSplit[0] == "SENTITEMS")
				{
					OnStateChanged("SENTITEMS", "OnSentItemsDone");
				}
			}
			catch (InvalidCastException)
			{
			}
		}

		#endregion
	}
}
