/*
 * Runs a staged data sync behind a progress screen, then moves the app to its next state.
 * Initialize first checks battery and free memory and only raises a popup notification if either
 * is low. Otherwise it runs work items, queue, fill forms and offline attachments in that order,
 * all sharing one cancellation token. Each stage moves the SyncPercentage string forward, either
 * to fixed milestones or through callbacks that add a per-item delta which the handlers set. Load
 * must run before Done or OnInitializeComplete, because both route to the state it stores.
 */
using Plugin.Battery;
using Plugin.Battery.Abstractions;
using QuasaBex.WorkTasks.Framework;
using QuasaBex.WorkTasks.Framework.Interfaces;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.ErrorConstants;
using QuasaBex.WorkTasks.Interfaces.Log;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.Interfaces.Sync;
using QuasaBex.WorkTasks.Localization;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace QuasaBex.WorkTasks.ViewModels.ViewModels
{
    [MapsToState("SYNCHANDLER")]
    public class SyncHandlerViewModel : ViewModelBase
    {
        public SyncHandlerViewModel(ISecurityService securityService,
            IFillFormSyncHandler fillFormSyncHandler,
            IWorkItemSyncHandler workItemSyncHandler,
            IQueueSyncHandler queueSyncHandler,
            ILogProvider logProvider,
            ICacheProvider cacheProvider) : base(securityService, logProvider, cacheProvider, null)
        {
            if (securityService == null)
                throw new ArgumentNullException("securityService", "ISecurityService cannot be null.");
            this.securityService = securityService;

            if (fillFormSyncHandler == null)
                throw new ArgumentNullException("fillFormSyncHandler", "IFillFormSyncHandler cannot be null.");
            this.fillFormSyncHandler = fillFormSyncHandler;

            if (workItemSyncHandler == null)
                throw new ArgumentNullException("workItemSyncHandler", "IWorkItemSyncHandler cannot be null.");
            this.workItemSyncHandler = workItemSyncHandler;

            if (queueSyncHandler == null)
                throw new ArgumentNullException("queueSyncHandler", "IQueueSyncHandler cannot be null.");
            this.queueSyncHandler = queueSyncHandler;

            if (logProvider == null)
                throw new ArgumentNullException("logProvider", "ILogProvider cannot be null.");
            log = logProvider.GetLogger("SyncHandlerViewModel");
        }

        #region Public Members
        [BindableMember(BindingType.OneWay)]
        public string SyncPercentage { get; set; }

        [BindableMember(BindingType.OneWay)]
        public string SyncMessage { get; set; }

        [BindableMember(BindingType.OneWay)]
        public string SyncBatteryPopup { get; set; }

        [BindableMember(BindingType.OneWay)]
        public string SyncMemoryPopup { get; set; }

        [BindableMember(BindingType.OneWay)]
        public string SyncBatteryAndMemoryPopup { get; set; }

        /// <summary>
        /// Keeps the caller's state name so that routing can return there; a null context leaves
        /// any earlier value in place.
        /// </summary>
        public override void Load(object context)
        {
            if (context != null)
                previousState = context.ToString();
        }

        [BindableMember(BindingType.TwoWay)]
        public override void Done()
        {
            // If Load never received a context, previousState is still null here and null is
            // passed on.
            OnStateCompleted(previousState);
        }

        [BindableMember(BindingType.TwoWay)]
        public void OnInitializeComplete()
        {
            // With no state to return to, the landing dashboard form wins; otherwise users who can
            // view work items go to WORKITEM and the rest go to FILLFORM.
            if (string.IsNullOrEmpty(previousState))
            {
                if (securityService.ActiveSession.LandingInstanceForm != null)
                {
                    OnStateCompleted("DASHBOARDFORM");
                }
                else
                {
                    OnStateCompleted(securityService.ActiveSession.UserCanViewWorkItems ? "WORKITEM" : "FILLFORM");
                }
            }
            else
            {
                // A return to the dashboard is redirected when the session no longer has a landing
                // form, using the same fallback as above.
                if (previousState == "DASHBOARDFORM"
                    && securityService.ActiveSession.LandingInstanceForm == null)
                {
                    OnStateCompleted(securityService.ActiveSession.UserCanViewWorkItems ? "WORKITEM" : "FILLFORM");
                    return;
                }
                OnStateCompleted(previousState);
            }
        }

        [BindableMember(BindingType.TwoWay)]
        public void ShowConfigurationPage()
        {
            // The flag is set before the state change so that the WORKITEM screen can read it when
            // it opens.
            securityService.ShowManageAccount = true;
            OnStateCompleted("WORKITEM");
        }

        [BindableMember(BindingType.TwoWay)]
        public async void Initialize()
        {
            securityService.SyncStartTime = DateTime.UtcNow;
            // A log level containing "3" adds a fixed 5-second pause before the checks start.
            if (!string.IsNullOrEmpty(securityService.LogLevel) && securityService.LogLevel.Contains("3"))
            {
                await Task.Delay(5000);
            }

            // The available memory is divided by 1024 and floored, then compared with
            // MemoryThresholdLevel in those units.
            var availableMemory = Math.Floor(securityService.TotalAvailableMemory() / 1024f);
            var memoryThreshold = securityService.MemoryThresholdLevel();
            var batteryThreshold = securityService.BatteryThresholdLevel();
            var currentBatteryLevel = CrossBattery.Current.RemainingChargePercent;
            var currentBatteryStatus = CrossBattery.Current.Status;
            // The combined popup takes precedence over either single one. A battery reading of 0,
            // or a battery that is charging, never counts as low.
            if (currentBatteryStatus != BatteryStatus.Charging
                && currentBatteryLevel > 0
                && currentBatteryLevel < batteryThreshold
                && availableMemory < memoryThreshold)
            {
                // The popups only raise PropertyChanged; the property values themselves are not
                // set here.
                OnPropertyChanged("SyncBatteryAndMemoryPopup");
            }
            else
            if (currentBatteryStatus != BatteryStatus.Charging
                && currentBatteryLevel > 0
                && currentBatteryLevel < batteryThreshold)
            {
                OnPropertyChanged("SyncBatteryPopup");
            }
            else
            if (availableMemory < memoryThreshold)
            {
                OnPropertyChanged("SyncMemoryPopup");
            }
            else
            {
                // The source is stored on the shared property so that the running handlers can be
                // cancelled through its token.
                CancellationTokenSource = new CancellationTokenSource();
                CancellationToken cancellationToken = CancellationTokenSource.Token;
                log.LogInformation("Sync started");
                // This is captured before any work starts, so LastSyncTime records when the sync
                // began, not when it ended.
                DateTime currentTime = DateTime.UtcNow;
                Stopwatch stopWatch = new Stopwatch();
                Stopwatch totalTime = new Stopwatch();
                totalTime.Start();
                try
                {
                    // Sync Work Items
                    stopWatch.Start();
                    // Work items are needed later, because the fill-form stage takes its form
                    // metadata from them.
                    IEnumerable<WorkItemData> workItems = await SyncWorkItems(cancellationToken);
                    stopWatch.Stop();
                    log.LogSyncTime("Work Item Sync Time - " + stopWatch.Elapsed.ToString(@"mm\:ss\.ff") + " (Time format - mm:ss:ms)");

                    // Sync Queue Entities
                    stopWatch.Restart();
                    // When the queue is disabled, the percentage stays at 5 rather than 10 before
                    // fill forms start, so the fill-form increments fall short of 70 until that
                    // stage sets the milestone itself.
                    if (securityService.IsQueueEnabled)
                    {
                        await SyncQueueItems(cancellationToken);
                    }
                    log.LogSyncTime("Queue Sync Time - " + stopWatch.Elapsed.ToString(@"mm\:ss\.ff"));

                    // Sync FillForms
                    await SyncFillForms(workItems, cancellationToken);

                    // Sync Attachments for WorkItems
                    stopWatch.Restart();
                    await SyncAttachmentsForWorkItems(cancellationToken);
                    log.LogSyncTime("Offline Attachments Sync Time - " + stopWatch.Elapsed.ToString(@"mm\:ss\.ff"));

                    stopWatch.Stop();
                    totalTime.Stop();
                    // The start-time marker is cleared only on this success path; after an error
                    // it keeps the time set at the start of Initialize.
                    securityService.SyncStartTime = DateTime.MinValue;
                    log.LogInformation("Sync completed");
                    ShowLoader = false;
                    securityService.LastSyncTime = currentTime;
                    OnInitializeComplete();
                    log.LogSyncTime("Total Sync Time - " + totalTime.Elapsed.ToString(@"mm\:ss\.ff"));
                    log.LogSyncTime("-----------------------------------------");
                }
                catch (WorkTasksException workTasksException)
                {
                    ErrorMessage = Utility.GetErrorMessageForCode(workTasksException.ErrorCode);
                    log.LogError(workTasksException, "Error Message : {0}", workTasksException.Message);
                }
                catch (TaskCanceledException)
                {
                    // Only a cancellation that came from this token counts as a user cancel and
                    // still navigates on. Any other TaskCanceledException is reported as a
                    // connection timeout, and the screen stays on the error.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        log.LogInformation("Sync operation cancelled");
                        ShowLoader = false;
                        OnInitializeComplete();
                        return;
                    }
                    else
                    {
                        ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.ConnectionTimedOut);
                        log.LogError("Error while syncing '{0}'", ErrorMessage);
                    }
                }
                catch (Exception ex)
                {
                    ErrorMessage = Utility.GetErrorMessageForCode(ServiceProviderErrorConstants.UnknownError);
                    log.LogError(ex, "Error while syncing, Error Message : {0}", ex.Message);
                }

            }
        }

        private async Task<IEnumerable<WorkItemData>> SyncWorkItems(CancellationToken cancellationToken)
        {
            // This is set without a notification, so the view first sees the value 5. The reset
            // matters because later stages add to the current value.
            SyncPercentage = "0";
            // The empty list gives SyncFillForms a non-null sequence when the user can't view work
            // items.
            IEnumerable<WorkItemData> workItems = new List<WorkItemData>();
            if (securityService.ActiveSession.UserCanViewWorkItems)
            {
                workItems = await workItemSyncHandler.SyncWorkItems(cancellationToken);
            }
            SyncPercentage = "5";
            OnPropertyChanged("SyncPercentage");
            return workItems;
        }

        private async Task SyncQueueItems(CancellationToken cancellationToken)
        {
            if (securityService.ActiveSession.UserCanViewQueue)
            {
                await queueSyncHandler.SyncQueueItems(cancellationToken);
            }
            SyncPercentage = "10";
            OnPropertyChanged("SyncPercentage");
        }

        private async Task SyncAttachmentsForWorkItems(CancellationToken cancellationToken)
        {
            // Without offline support the percentage stays at the 100 set by the fill-form stage.
            if (securityService.ActiveSession.IsOfflineSupportEnabled)
            {
                if (securityService.ActiveSession.UserCanViewWorkItems)
                {
                    UpdateSyncMessage("ModalDialog_Title_SyncingWorkItemsAttachment");
                    // The handler reports an item count through UpdateAttachmentProgressDelta and
                    // advances through UpdateAttachmentSyncPercentage, so together they spread 30
                    // points over the attachments.
                    await workItemSyncHandler.SyncAttachmentsForWorkItems(UpdateAttachmentProgressDelta, UpdateAttachmentSyncPercentage, cancellationToken);
                }
                SyncPercentage = "100";
                OnPropertyChanged("SyncPercentage");
            }
        }

        private async Task SyncFillForms(IEnumerable<WorkItemData> workItems, CancellationToken cancellationToken)
        {
            // The query is deferred and is only enumerated when the handler reads it. Work items
            // without form metadata are left out.
            var fillForms = from x in workItems
                            where x.InvokeFormMetadata != null
                            select x.InvokeFormMetadata;

            await fillFormSyncHandler.SyncFillForms(fillForms, UpdateProgressDelta, UpdateSyncPercentage, UpdateSyncMessage, cancellationToken);
            // The fixed milestone corrects any float drift from the increments and leaves room for
            // the 30 attachment points when offline support is on.
            if (securityService.ActiveSession.IsOfflineSupportEnabled)
            {
                SyncPercentage = "70";
                OnPropertyChanged("SyncPercentage");
            }
            else
            {
                SyncPercentage = "100";
                OnPropertyChanged("SyncPercentage");
            }
        }

        private void UpdateSyncPercentage()
        {
            // The current string and the delta are parsed with the invariant culture, so the
            // decimal separator stays '.' on any device locale. Both are added as floats; for
            // example, "10" plus a delta of 15 gives "25", and a delta of 60/7 yields fractional
            // strings.
            SyncPercentage = (float.Parse(SyncPercentage, CultureInfo.InvariantCulture) + float.Parse(progressDelta.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture);
            OnPropertyChanged("SyncPercentage");
        }

        private void UpdateAttachmentSyncPercentage()
        {
            // Works like UpdateSyncPercentage but uses the attachment delta; a delta that has not
            // been set yet adds 0.
            SyncPercentage = (float.Parse(SyncPercentage, CultureInfo.InvariantCulture) + float.Parse(attachmentProgressDelta.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture)).ToString(CultureInfo.InvariantCulture);
            OnPropertyChanged("SyncPercentage");
        }

        private void UpdateProgressDelta(int count)
        {
            // Spreads 60 points over count items; for example, 4 forms give 15 each, so 10 rises
            // to 70 after four increments.
            progressDelta = (double)60 / (double)count;
        }

        private void UpdateAttachmentProgressDelta(int count)
        {
            // Spreads 30 points over count attachments; for example, 3 attachments give 10 each,
            // taking 70 to 100.
            attachmentProgressDelta = (double)30 / (double)count;
        }

        private void UpdateSyncMessage(string syncMessageKey)
        {
            // The handler passes a resource key, not display text, and it is resolved to a
            // localized string here.
            SyncMessage = LocalizationManager.GetLocalizedString(syncMessageKey);
            OnPropertyChanged("SyncMessage");
        }
        #endregion

        #region Private Members

        ISecurityService securityService;
        IFillFormSyncHandler fillFormSyncHandler;
        IWorkItemSyncHandler workItemSyncHandler;
        IQueueSyncHandler queueSyncHandler;
        ILog log;
        /// <summary>
        /// The state name stored by Load, used by Done and OnInitializeComplete as the return
        /// target.
        /// </summary>
        string previousState;
        /// <summary>
        /// Points added per fill-form increment; UpdateProgressDelta sets it and
        /// UpdateSyncPercentage reads it.
        /// </summary>
        double progressDelta;
        double attachmentProgressDelta;
        #endregion
    }
}
