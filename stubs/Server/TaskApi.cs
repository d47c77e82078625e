// Stands in for the Work Tasks server's web API under /{repository}/api: ping, user log-on and
// log-off, work items, fill forms (metadata, views, submissions, lookups, grids, custom files,
// navigation links, attachments, workflow calls) and queues. Paths, JSON names and status codes
// are the ones the app's service providers use.
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;

namespace QuasaBex.WorkTasks.Stubs.Server
{
    public class TaskApi
    {
        #region Codes

        /// <summary>Request completed (every answer with a body carries a statusCode; this one is success).</summary>
        private const int RequestSuccess = 118;
        private const int UnknownError = 100;
        private const int FailToSaveForm = 110;
        private const int UserIdPasswordProviderWrong = 114;
        private const int InvalidSessionToken = 119;
        private const int RequestDataNullOrEmpty = 123;
        private const int CannotActOnWorkItem = 133;
        private const int LookupNotModified = 138;

        private const int FillFormsRight = 2;
        private const int WorkItemsRight = 4;
        private const int QueueRight = 8;

        #endregion

        private readonly ServerState state;
        private readonly IdentityService identity;
        private readonly ServiceBusTokenService serviceBus;
        private readonly List<Route> routes;

        public TaskApi(ServerState state, IdentityService identity, ServiceBusTokenService serviceBus)
        {
            this.state = state;
            this.identity = identity;
            this.serviceBus = serviceBus;
            this.routes = new List<Route>
            {
                new Route("GET", "ping", false, 0, this.Ping),
                new Route("POST", "mobile/users", false, 0, this.LogOn),
                new Route("DELETE", "mobile/users/logoff", true, 0, this.LogOff),
                new Route("DELETE", "mobile/users/clear", true, 0, this.Clear),
                new Route("PUT", "mobile/notificationsound", true, 0, this.NotificationSound),
                new Route("GET", "mobile/{count}/workitems", true, WorkItemsRight, this.WorkItems),
                new Route("PATCH", "mobile/workitems/{workflow}/{id}/{value}/updateworkitemflag", true, WorkItemsRight, this.Flag),
                new Route("POST", "mobile/workitems", true, WorkItemsRight, this.Act),
                new Route("GET", "mobile/workitems/{searchtext}/searchworkitems", true, WorkItemsRight, this.Search),
                new Route("GET", "mobile/workitems/filter", true, WorkItemsRight, this.Older),
                new Route("GET", "mobile/{count}/attachment/workitems", true, WorkItemsRight, this.Attachments),
                new Route("POST", "mobile/workitems/attachment", true, WorkItemsRight, this.Attachment),
                new Route("GET", "fillforms/{culture}", true, FillFormsRight, this.Forms),
                new Route("GET", "mobile/fillforms/{id}/view/{culture}", true, FillFormsRight, this.FormView),
                new Route("POST", "fillforms", true, FillFormsRight, this.SubmitForm),
                new Route("GET", "lookup/{name}/{count}/{withExtendedInfo}/{hash}/data", true, FillFormsRight, this.Lookup),
                new Route("GET", "datagrid/{name}/{count}/{withExtendedInfo}/{hash}/data/{culture}", true, FillFormsRight, this.Grid),
                new Route("GET", "customfiles/js", true, FillFormsRight, c => this.CustomFiles(c, c.Repository.CustomScripts)),
                new Route("GET", "customfiles/css", true, FillFormsRight, c => this.CustomFiles(c, c.Repository.CustomStyleSheets)),
                new Route("GET", "navigationlinks", true, FillFormsRight, this.NavigationLinks),
                new Route("POST", "fillforms/attachments", true, FillFormsRight, this.SubmitAttachment),
                new Route("POST", "fillforms/invokeworkflow", true, FillFormsRight, this.InvokeWorkflow),
                new Route("GET", "mobile/queue", true, QueueRight, this.Queues),
                new Route("PATCH", "mobile/queue/{workflow}/{workitemid}/pick", true, QueueRight, c => this.QueueAction(c, "pick")),
                new Route("PATCH", "mobile/queue/{workflow}/{workitemid}/recall", true, QueueRight, c => this.QueueAction(c, "recall")),
                new Route("PATCH", "mobile/queue/{workflow}/{workitemid}/putbackinsamequeue", true, QueueRight, c => this.QueueAction(c, "putback")),
                new Route("PATCH", "mobile/queue/{workflow}/{workitemid}/{queueid}/movetodifferentqueue", true, QueueRight, c => this.QueueAction(c, "move")),
                new Route("PATCH", "mobile/queue/{workflow}/{workitemid}/{virtualactorid}/allocate", true, QueueRight, c => this.QueueAction(c, "allocate")),
                new Route("PATCH", "mobile/queue/{workflow}/{workitemid}/{priority}/changepriority", true, QueueRight, c => this.QueueAction(c, "priority")),
            };
        }

        /// <summary>
        /// Answers a request for /{repository}/api/...: finds the repository (404 if unknown), the
        /// route, the session (401 with body 119 if none) and the user's rights (403 if missing).
        /// </summary>
        public async Task<IResult> HandleAsync(HttpContext context)
        {
            // The raw target keeps empty segments ("//") and escaped slashes as the app sent them.
            var rawTarget = context.Features.Get<IHttpRequestFeature>()?.RawTarget ?? context.Request.Path.Value;
            var rawPath = rawTarget.Split('?')[0];
            var segments = rawPath.Split('/').Skip(1).Select(Uri.UnescapeDataString).ToArray();
            if (segments.Length < 3 || !string.Equals(segments[1], "api", StringComparison.OrdinalIgnoreCase))
            {
                return Results.NotFound();
            }

            var body = await new StreamReader(context.Request.Body).ReadToEndAsync();
            lock (this.state.Sync)
            {
                var repository = this.state.FindRepository(segments[0]);
                if (repository == null)
                {
                    return Results.NotFound();
                }

                var path = segments.Skip(2).ToArray();
                var matches = this.routes.Select(r => (route: r, values: r.Match(path))).Where(m => m.values != null).ToList();
                if (matches.Count == 0)
                {
                    return Results.NotFound();
                }

                var match = matches.FirstOrDefault(m => string.Equals(m.route.Method, context.Request.Method, StringComparison.OrdinalIgnoreCase));
                if (match.route == null)
                {
                    return Results.StatusCode(StatusCodes.Status405MethodNotAllowed);
                }

                var call = new Call { Http = context, Repository = repository, Values = match.values, Body = body };
                if (match.route.NeedsSession)
                {
                    call.Session = this.state.FindSession(context.Request, repository);
                    call.User = call.Session == null ? null : ServerState.FindUser(repository, call.Session.UserName);
                    if (call.User == null)
                    {
                        return Results.Text(InvalidSessionToken.ToString(CultureInfo.InvariantCulture), "text/plain", statusCode: StatusCodes.Status401Unauthorized);
                    }

                    if ((call.User.Rights & match.route.Right) != match.route.Right)
                    {
                        return Results.StatusCode(StatusCodes.Status403Forbidden);
                    }
                }

                return match.route.Handler(call);
            }
        }

        #region Users

        /// <summary>#2: the app counts the server as reachable when the body holds this text.</summary>
        private IResult Ping(Call call)
        {
            return Results.Text("Connection successful.", "text/plain");
        }

        /// <summary>#6: checks user and password (or a signed-in identity token) and opens a session.</summary>
        private IResult LogOn(Call call)
        {
            var registration = ReadBody(call.Body);
            if (registration.ValueKind != JsonValueKind.Object)
            {
                return this.Envelope(RequestDataNullOrEmpty);
            }

            var userName = Text(registration, "UserName");
            var providerName = Text(registration, "ProviderName");
            var provider = string.IsNullOrEmpty(providerName)
                ? call.Repository.Providers.FirstOrDefault(p => !p.SingleSignOn)
                : call.Repository.Providers.FirstOrDefault(p => string.Equals(p.Name, providerName, StringComparison.OrdinalIgnoreCase) || string.Equals(p.DisplayName, providerName, StringComparison.OrdinalIgnoreCase));

            UserModel user = null;
            if (provider != null && provider.SingleSignOn)
            {
                // A single sign-on user proves who they are with a token from the identity server.
                var signedIn = this.identity.FindSignedInUser(call.Http.Request, Text(registration, "Password"));
                if (signedIn != null && (string.IsNullOrEmpty(userName) || string.Equals(userName, signedIn, StringComparison.OrdinalIgnoreCase)))
                {
                    user = ServerState.FindUser(call.Repository, signedIn);
                }
            }
            else if (provider != null)
            {
                var candidate = ServerState.FindUser(call.Repository, userName);
                if (candidate != null && candidate.Password == Text(registration, "Password"))
                {
                    user = candidate;
                }
            }

            if (user == null)
            {
                Console.WriteLine($"[users] log-on refused for '{userName}' ({providerName})");
                return Results.Text(UserIdPasswordProviderWrong.ToString(CultureInfo.InvariantCulture), "text/plain", statusCode: StatusCodes.Status401Unauthorized);
            }

            var deviceId = Text(registration, "DeviceId") ?? string.Empty;
            var subscriptionKey = call.Repository.Name + "|" + deviceId + "|" + user.Name;
            if (!this.state.DeviceSubscriptions.TryGetValue(subscriptionKey, out var subscriptionId))
            {
                subscriptionId = Guid.NewGuid();
                this.state.DeviceSubscriptions[subscriptionKey] = subscriptionId;
            }

            var session = new Session
            {
                Token = Guid.NewGuid(),
                Repository = call.Repository.Name,
                UserName = user.Name,
                DeviceId = deviceId,
            };
            this.state.Sessions[session.Token] = session;
            var sound = Text(registration, "NotificationSound");
            if (!string.IsNullOrEmpty(sound))
            {
                user.NotificationSound = sound;
            }

            this.state.Record("logon", call.Repository.Name, user.Name, new { deviceId, deviceName = Text(registration, "DeviceName"), provider = provider.Name, sessionToken = session.Token });
            var bus = call.Repository.ServiceBus;
            return this.Envelope(
                RequestSuccess,
                ("productName", this.state.Data.ProductName),
                ("badgeCount", this.Inbox(call.Repository, user).Count()),
                ("userRights", user.Rights),
                ("sessionToken", session.Token),
                ("deviceSubscriptionId", subscriptionId),
                ("FarmId", user.FarmId),
                ("serviceBusMetadata", new Dictionary<string, string>
                {
                    ["serviceBusName"] = bus.ServiceBusName,
                    ["issuer"] = bus.Issuer,
                    ["issuerKey"] = bus.IssuerKey,
                    ["listener"] = bus.Listener,
                }),
                ("refreshTokenMetadata", this.serviceBus.Issue(call.Repository, user.Name)),
                ("autoLogOffDuration", user.AutoLogOffDuration),
                ("offlineSupport", user.OfflineSupport),
                ("IsRefreshOnWorkItemSubmissionEnabled", user.RefreshOnWorkItemSubmission),
                ("timeout", user.Timeout),
                ("userName", user.Name),
                ("accessToken", this.identity.CreateAccessToken(call.Http.Request, user, "worktasks-server")));
        }

        /// <summary>#7: ends the session.</summary>
        private IResult LogOff(Call call)
        {
            this.state.Sessions.Remove(call.Session.Token);
            this.state.Record("logoff", call.Repository.Name, call.User.Name, new { sessionToken = call.Session.Token });
            return this.Envelope(RequestSuccess);
        }

        /// <summary>#8: ends every session of the device and forgets its subscription.</summary>
        private IResult Clear(Call call)
        {
            foreach (var token in this.state.Sessions.Values.Where(s => s.Repository == call.Session.Repository && s.DeviceId == call.Session.DeviceId).Select(s => s.Token).ToList())
            {
                this.state.Sessions.Remove(token);
            }

            foreach (var key in this.state.DeviceSubscriptions.Keys.Where(k => k.StartsWith(call.Repository.Name + "|" + call.Session.DeviceId + "|", StringComparison.OrdinalIgnoreCase)).ToList())
            {
                this.state.DeviceSubscriptions.Remove(key);
            }

            this.state.Record("clear", call.Repository.Name, call.User.Name, new { deviceId = call.Session.DeviceId });
            return this.Envelope(RequestSuccess);
        }

        /// <summary>#9: keeps the user's notification sound (body: a JSON string).</summary>
        private IResult NotificationSound(Call call)
        {
            var body = ReadBody(call.Body);
            var sound = body.ValueKind == JsonValueKind.String ? body.GetString() : call.Body?.Trim();
            if (string.IsNullOrEmpty(sound))
            {
                return this.Envelope(RequestDataNullOrEmpty);
            }

            call.User.NotificationSound = sound;
            this.state.Record("notificationsound", call.Repository.Name, call.User.Name, new { sound });
            return this.Envelope(RequestSuccess);
        }

        #endregion

        #region Work items

        /// <summary>#10: the newest {count} items of the user's inbox (-1 or less: all).</summary>
        private IResult WorkItems(Call call)
        {
            var items = Take(this.Inbox(call.Repository, call.User), call.Values["count"]);
            return this.WorkItemList(call, items);
        }

        /// <summary>#11: sets the flag of one of the user's items to the value in the path.</summary>
        private IResult Flag(Call call)
        {
            var item = this.FindInboxItem(call, call.Values["id"], call.Values["workflow"]);
            if (item == null || !bool.TryParse(call.Values["value"], out var flagged))
            {
                return this.Envelope(item == null ? CannotActOnWorkItem : RequestDataNullOrEmpty);
            }

            item.IsFlagged = flagged;
            return this.Envelope(RequestSuccess, ("result", true));
        }

        /// <summary>#12: records the action (approve, reject, dismiss...) and takes the item out of the inbox.</summary>
        private IResult Act(Call call)
        {
            var submission = ReadBody(call.Body);
            if (submission.ValueKind != JsonValueKind.Object)
            {
                return this.ErrorEnvelope(RequestDataNullOrEmpty, string.Empty);
            }

            var item = this.FindInboxItem(call, Text(submission, "id"), Text(submission, "workflow"));
            if (item == null)
            {
                return this.ErrorEnvelope(CannotActOnWorkItem, string.Empty);
            }

            var button = Text(submission, "buttonClicked");
            if (string.IsNullOrEmpty(button))
            {
                return this.ErrorEnvelope(RequestDataNullOrEmpty, "No action was chosen for the work item.");
            }

            item.Completed = true;
            this.state.Record("workitemaction", call.Repository.Name, call.User.Name, new
            {
                workItemId = item.WorkItemId,
                workflow = item.WorkflowName,
                subject = item.Subject,
                buttonClicked = button,
                comments = Text(submission, "comments"),
                instanceXml = Text(submission, "instanceXml"),
            });
            return this.ErrorEnvelope(RequestSuccess, string.Empty);
        }

        /// <summary>#13: the user's items whose subject or body contains the text (any case).</summary>
        private IResult Search(Call call)
        {
            var text = call.Values["searchtext"] ?? string.Empty;
            var items = this.Inbox(call.Repository, call.User).Where(w =>
                (w.Subject ?? string.Empty).Contains(text, StringComparison.OrdinalIgnoreCase) || (w.Body ?? string.Empty).Contains(text, StringComparison.OrdinalIgnoreCase));
            return this.WorkItemList(call, items);
        }

        /// <summary>#14: up to count items older than the date (invariant "MM/dd/yyyy HH:mm:ss").</summary>
        private IResult Older(Call call)
        {
            var query = call.Http.Request.Query;
            if (!DateTime.TryParse(query["date"].ToString(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                return this.Envelope(RequestDataNullOrEmpty);
            }

            var items = Take(this.Inbox(call.Repository, call.User).Where(w => w.Timestamp < date), query["count"].ToString());
            return this.WorkItemList(call, items);
        }

        /// <summary>#15: the attachments of the items #10 returns.</summary>
        private IResult Attachments(Call call)
        {
            var items = Take(this.Inbox(call.Repository, call.User), call.Values["count"]);
            return this.Envelope(RequestSuccess, ("formAttachmentDataList", items.SelectMany(w => w.Attachments).Select(AttachmentWire).ToList()));
        }

        /// <summary>#16: one attachment of the user's items, found by id (or file name), with its data.</summary>
        private IResult Attachment(Call call)
        {
            var request = ReadBody(call.Body);
            var id = Text(request, "Id");
            var fileName = Text(request, "FileName");
            var attachment = this.Inbox(call.Repository, call.User).SelectMany(w => w.Attachments)
                .FirstOrDefault(a => (Guid.TryParse(id, out var guid) && guid != Guid.Empty && a.Id == guid) || (!string.IsNullOrEmpty(fileName) && a.FileName == fileName));
            if (attachment == null)
            {
                return this.Envelope(UnknownError);
            }

            return this.Envelope(RequestSuccess, ("formAttachmentData", AttachmentWire(attachment)));
        }

        #endregion

        #region Fill forms

        /// <summary>#17: the forms, page defaults (with the user's ids) and the landing form.</summary>
        private IResult Forms(Call call)
        {
            var repository = call.Repository;
            var landing = repository.Forms.FirstOrDefault(f => f.Id == repository.LandingFormId);
            return this.Envelope(
                RequestSuccess,
                ("fillFormLabel", repository.FillFormLabel),
                ("fillforms", repository.Forms.Select(f => this.FormWire(repository, f, true)).ToList()),
                ("_embedded", new Dictionary<string, object>
                {
                    ["pageDefaults"] = new Dictionary<string, object>
                    {
                        ["culture"] = repository.PageDefaults.Culture,
                        ["locales"] = repository.PageDefaults.Locales,
                        ["lookupTimeout"] = repository.PageDefaults.LookupTimeout,
                        ["serverTimeOffset"] = repository.PageDefaults.ServerTimeOffset,
                        ["themePath"] = repository.PageDefaults.ThemePath,
                        ["virtualActorId"] = call.User.VirtualActorId,
                        ["userId"] = call.User.Id.ToString(),
                    },
                    ["landingForm"] = landing == null ? null : this.FormWire(repository, landing, true),
                }));
        }

        /// <summary>#18: the view of one form and its parameters.</summary>
        private IResult FormView(Call call)
        {
            var form = Guid.TryParse(call.Values["id"], out var id) ? call.Repository.Forms.FirstOrDefault(f => f.Id == id) : null;
            if (form == null)
            {
                return Results.NotFound();
            }

            return this.Envelope(
                RequestSuccess,
                ("View", form.View),
                ("FormParameters", form.Parameters),
                ("_embedded", new Dictionary<string, object>
                {
                    ["associatedForms"] = this.AssociatedForms(call.Repository, form).Select(f => this.FormWire(call.Repository, f, false)).ToList(),
                }));
        }

        /// <summary>#19: keeps a filled form (found by its title).</summary>
        private IResult SubmitForm(Call call)
        {
            var submission = ReadBody(call.Body);
            var title = Text(submission, "Title");
            var form = call.Repository.Forms.FirstOrDefault(f => string.Equals(f.Title, title, StringComparison.OrdinalIgnoreCase));
            if (form == null)
            {
                return this.ErrorEnvelope(FailToSaveForm, $"The form '{title}' is not available.");
            }

            this.state.Record("formsubmission", call.Repository.Name, call.User.Name, new
            {
                formId = form.Id,
                title = form.Title,
                version = Text(submission, "Version"),
                instanceXml = Text(submission, "InstanceXml"),
                itemInConflict = Property(submission, "ItemInConflict").ValueKind == JsonValueKind.True,
            });
            return this.ErrorEnvelope(RequestSuccess, string.Empty);
        }

        /// <summary>#20: lookup rows, or 138 when the caller's hash is current.</summary>
        private IResult Lookup(Call call)
        {
            var lookup = call.Repository.Lookups.FirstOrDefault(l => string.Equals(l.Name, call.Values["name"], StringComparison.OrdinalIgnoreCase));
            if (lookup == null)
            {
                return Results.NotFound();
            }

            if (call.Values["hash"] == lookup.Hash)
            {
                return this.Envelope(LookupNotModified);
            }

            bool.TryParse(call.Values["withExtendedInfo"], out var extended);
            var rows = Take(lookup.Rows, call.Values["count"]).Select(row => extended ? (object)row : Project(row, lookup.DisplayColumn, lookup.ValueColumn)).ToList();
            return this.Envelope(
                RequestSuccess,
                ("data", JsonSerializer.Serialize(rows, ServerState.WriteOptions)),
                ("displayColumn", lookup.DisplayColumn),
                ("valueColumn", lookup.ValueColumn),
                ("hash", lookup.Hash));
        }

        /// <summary>#21: grid rows, or 138 when the caller's hash is current.</summary>
        private IResult Grid(Call call)
        {
            var grid = call.Repository.Grids.FirstOrDefault(g => string.Equals(g.Name, call.Values["name"], StringComparison.OrdinalIgnoreCase));
            if (grid == null)
            {
                return Results.NotFound();
            }

            if (call.Values["hash"] == grid.Hash)
            {
                return this.Envelope(LookupNotModified);
            }

            return this.Envelope(
                RequestSuccess,
                ("data", JsonSerializer.Serialize(Take(grid.Rows, call.Values["count"]).ToList(), ServerState.WriteOptions)),
                ("hash", grid.Hash));
        }

        /// <summary>#22 / #24: custom scripts or style sheets, file name to content.</summary>
        private IResult CustomFiles(Call call, Dictionary<string, string> files)
        {
            return this.Envelope(RequestSuccess, ("FileCollection", files));
        }

        /// <summary>#25: navigation links in menu order.</summary>
        private IResult NavigationLinks(Call call)
        {
            return this.Envelope(
                RequestSuccess,
                ("navigationLinks", call.Repository.NavigationLinks.OrderBy(l => l.MenuOrder).Select(l => new Dictionary<string, object>
                {
                    ["id"] = l.Id,
                    ["formId"] = l.FormId,
                    ["formLinkTitle"] = l.FormLinkTitle,
                    ["formParameters"] = l.FormParameters,
                    ["menuOrder"] = l.MenuOrder,
                }).ToList()));
        }

        /// <summary>#26: keeps a form attachment; result false when its data is not Base64.</summary>
        private IResult SubmitAttachment(Call call)
        {
            var attachment = ReadBody(call.Body);
            var data = Text(attachment, "FileData");
            var valid = !string.IsNullOrEmpty(data) && IsBase64(data);
            this.state.Record("formattachment", call.Repository.Name, call.User.Name, new
            {
                id = Text(attachment, "Id"),
                fileName = Text(attachment, "FileName"),
                filePath = Text(attachment, "FilePath"),
                bytes = valid ? Convert.FromBase64String(data).Length : 0,
                accepted = valid,
            });
            return this.Envelope(RequestSuccess, ("result", valid));
        }

        /// <summary>#27: starts the form's workflow (kept in the log); the success text comes back.</summary>
        private IResult InvokeWorkflow(Call call)
        {
            var request = ReadBody(call.Body);
            var formName = Text(request, "formName");
            var form = Guid.TryParse(Text(request, "formId"), out var formId) && formId != Guid.Empty
                ? call.Repository.Forms.FirstOrDefault(f => f.Id == formId)
                : call.Repository.Forms.FirstOrDefault(f => string.Equals(f.Title, formName, StringComparison.OrdinalIgnoreCase));
            if (form == null)
            {
                return this.ErrorEnvelope(FailToSaveForm, string.Empty);
            }

            var workflow = form.AssociatedWorkflow ?? form.Title;
            this.state.Record("invokeworkflow", call.Repository.Name, call.User.Name, new
            {
                formId = form.Id,
                formName = form.Title,
                workflow,
                buttonText = Text(request, "buttonText"),
                instanceXml = Text(request, "instanceXml"),
            });
            return this.ErrorEnvelope(RequestSuccess, $"Workflow '{workflow}' started.");
        }

        #endregion

        #region Queues

        /// <summary>#28: the queues the user is a member of, with the user's rights, members and items.</summary>
        private IResult Queues(Call call)
        {
            var repository = call.Repository;
            var queues = repository.Queues.Where(q => q.AccessRights.ContainsKey(call.User.Name)).Select(q =>
            {
                var rights = q.AccessRights[call.User.Name];
                return new Dictionary<string, object>
                {
                    ["id"] = q.Id,
                    ["name"] = q.Name,
                    ["accessRights"] = new Dictionary<string, bool>
                    {
                        ["canPickItems"] = rights.CanPickItems,
                        ["canRecallAllocatedItems"] = rights.CanRecallAllocatedItems,
                        ["canPutBackInSameQueue"] = rights.CanPutBackInSameQueue,
                        ["canMoveToDifferentQueue"] = rights.CanMoveToDifferentQueue,
                        ["canAllocateItems"] = rights.CanAllocateItems,
                        ["canChangePriorityLevel"] = rights.CanChangePriorityLevel,
                    },
                    ["users"] = q.AccessRights.Keys.Select(name => ServerState.FindUser(repository, name)).Where(u => u != null).Select(u => new Dictionary<string, object>
                    {
                        ["id"] = u.Id,
                        ["name"] = u.Name,
                        ["virtualActorId"] = u.VirtualActorId,
                    }).ToList(),
                    ["workItems"] = repository.WorkItems.Where(w => w.QueueId == q.Id && !w.Completed).OrderByDescending(w => w.Timestamp).Select(w => new Dictionary<string, object>
                    {
                        ["WorkItemId"] = w.WorkItemId,
                        ["Subject"] = w.Subject,
                        ["Body"] = w.Body,
                        ["Priority"] = w.Priority,
                        ["IsFlagged"] = w.IsFlagged,
                        ["ActivityName"] = w.ActivityName,
                        ["WorkflowName"] = w.WorkflowName,
                        ["Timestamp"] = FormatDate(w.Timestamp),
                        ["QueueId"] = q.Id,
                        ["AssignedTo"] = w.Owner,
                        ["Status"] = w.Owner == null ? "UN" : "AL",
                    }).ToList(),
                };
            }).ToList();
            return this.Envelope(RequestSuccess, ("queueItems", queues));
        }

        /// <summary>
        /// #29-#34: moves a queue item between the queue, its members and other queues, when the
        /// user's rights on the item's queue allow it (403 otherwise).
        /// </summary>
        private IResult QueueAction(Call call, string action)
        {
            var repository = call.Repository;
            var item = Guid.TryParse(call.Values["workitemid"], out var id)
                ? repository.WorkItems.FirstOrDefault(w => w.WorkItemId == id && w.QueueId != null && !w.Completed && string.Equals(w.WorkflowName, call.Values["workflow"], StringComparison.OrdinalIgnoreCase))
                : null;
            var queue = item == null ? null : repository.Queues.FirstOrDefault(q => q.Id == item.QueueId);
            if (queue == null || !queue.AccessRights.TryGetValue(call.User.Name, out var rights))
            {
                return this.ErrorEnvelope(CannotActOnWorkItem, "The work item is not in any of your queues.");
            }

            var allowed = action switch
            {
                "pick" => rights.CanPickItems,
                "recall" => rights.CanRecallAllocatedItems,
                "putback" => rights.CanPutBackInSameQueue,
                "move" => rights.CanMoveToDifferentQueue,
                "allocate" => rights.CanAllocateItems,
                _ => rights.CanChangePriorityLevel,
            };
            if (!allowed)
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }

            string error = null;
            object detail = null;
            switch (action)
            {
                case "pick":
                    if (item.Owner != null)
                    {
                        error = $"The work item is already allocated to {item.Owner}.";
                    }
                    else
                    {
                        item.Owner = call.User.Name;
                    }

                    break;

                case "recall":
                    if (item.Owner == null)
                    {
                        error = "The work item is not allocated.";
                    }
                    else
                    {
                        detail = new { from = item.Owner };
                        item.Owner = null;
                    }

                    break;

                case "putback":
                    if (!string.Equals(item.Owner, call.User.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        error = "The work item is not allocated to you.";
                    }
                    else
                    {
                        item.Owner = null;
                    }

                    break;

                case "move":
                    var target = Guid.TryParse(call.Values["queueid"], out var queueId) ? repository.Queues.FirstOrDefault(q => q.Id == queueId) : null;
                    if (target == null || target.Id == queue.Id)
                    {
                        error = "The target queue does not exist.";
                    }
                    else
                    {
                        item.QueueId = target.Id;
                        item.Owner = null;
                        detail = new { from = queue.Name, to = target.Name };
                    }

                    break;

                case "allocate":
                    var member = Guid.TryParse(call.Values["virtualactorid"], out var actorId)
                        ? queue.AccessRights.Keys.Select(name => ServerState.FindUser(repository, name)).FirstOrDefault(u => u != null && u.VirtualActorId == actorId)
                        : null;
                    if (member == null)
                    {
                        error = "The user is not a member of the queue.";
                    }
                    else
                    {
                        item.Owner = member.Name;
                        detail = new { to = member.Name };
                    }

                    break;

                default:
                    if (!int.TryParse(call.Values["priority"], NumberStyles.Integer, CultureInfo.InvariantCulture, out var priority))
                    {
                        error = "The priority is not a number.";
                    }
                    else
                    {
                        detail = new { from = item.Priority, to = priority };
                        item.Priority = priority.ToString(CultureInfo.InvariantCulture);
                    }

                    break;
            }

            if (error != null)
            {
                return this.ErrorEnvelope(CannotActOnWorkItem, error);
            }

            this.state.Record("queue-" + action, repository.Name, call.User.Name, new { workItemId = item.WorkItemId, queue = queue.Name, detail });
            return this.ErrorEnvelope(RequestSuccess, string.Empty);
        }

        #endregion

        #region Helpers

        /// <summary>The user's open items, newest first.</summary>
        private IEnumerable<WorkItemModel> Inbox(RepositoryModel repository, UserModel user)
        {
            return repository.WorkItems
                .Where(w => !w.Completed && string.Equals(w.Owner, user.Name, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(w => w.Timestamp);
        }

        private WorkItemModel FindInboxItem(Call call, string id, string workflow)
        {
            return Guid.TryParse(id, out var guid)
                ? this.Inbox(call.Repository, call.User).FirstOrDefault(w => w.WorkItemId == guid && (workflow == null || string.Equals(w.WorkflowName, workflow, StringComparison.OrdinalIgnoreCase)))
                : null;
        }

        private IResult WorkItemList(Call call, IEnumerable<WorkItemModel> items)
        {
            return this.Envelope(RequestSuccess, ("workItems", items.Select(w => this.WorkItemWire(call, w)).ToList()));
        }

        private Dictionary<string, object> WorkItemWire(Call call, WorkItemModel item)
        {
            var queue = item.QueueId == null ? null : call.Repository.Queues.FirstOrDefault(q => q.Id == item.QueueId);
            var wire = new Dictionary<string, object>
            {
                ["WorkItemId"] = item.WorkItemId,
                ["Subject"] = item.Subject,
                ["Body"] = item.Body,
                ["Priority"] = item.Priority,
                ["IsFlagged"] = item.IsFlagged,
                ["ActivityName"] = item.ActivityName,
                ["WorkflowName"] = item.WorkflowName,
                ["ExecutionDetailsId"] = item.ExecutionDetailsId,
                ["ShowSaveAsDraft"] = item.ShowSaveAsDraft,
                ["CloseOnSaveAsDraft"] = item.CloseOnSaveAsDraft,
                ["Timestamp"] = FormatDate(item.Timestamp),
                ["InvokeFormId"] = item.InvokeFormId ?? Guid.Empty,
                ["InstanceXml"] = item.InstanceXml,
                ["FormParameters"] = item.FormParameters,
                ["WorkItemFieldData"] = item.WorkItemFieldData,
                ["CanPutBackInSameQueue"] = queue != null && queue.AccessRights.TryGetValue(call.User.Name, out var rights) && rights.CanPutBackInSameQueue,
            };
            var invokeForm = item.InvokeFormId == null ? null : call.Repository.Forms.FirstOrDefault(f => f.Id == item.InvokeFormId);
            if (invokeForm != null)
            {
                wire["InvokeFormMetadata"] = this.FormWire(call.Repository, invokeForm, true);
            }

            return wire;
        }

        private Dictionary<string, object> FormWire(RepositoryModel repository, FormModel form, bool withAssociated)
        {
            return new Dictionary<string, object>
            {
                ["id"] = form.Id,
                ["title"] = form.Title,
                ["formLinkTitle"] = form.FormLinkTitle,
                ["version"] = form.Version,
                ["lastUpdatedDateTime"] = form.LastUpdatedDateTime == null ? null : FormatDate(form.LastUpdatedDateTime.Value),
                ["associatedWorkflow"] = form.AssociatedWorkflow,
                ["parameters"] = form.Parameters,
                ["FormLinkParameters"] = form.FormLinkParameters,
                ["lookupMetadata"] = form.Lookups.Select(l => new Dictionary<string, object> { ["name"] = l.Name, ["extendedInformationEnabled"] = l.ExtendedInformationEnabled }).ToList(),
                ["dataGridMetadata"] = form.Grids.Select(g => new Dictionary<string, object> { ["name"] = g.Name, ["extendedInformationEnabled"] = g.ExtendedInformationEnabled }).ToList(),
                ["associatedFormList"] = withAssociated ? this.AssociatedForms(repository, form).Select(f => this.FormWire(repository, f, false)).ToList() : new List<Dictionary<string, object>>(),
            };
        }

        private IEnumerable<FormModel> AssociatedForms(RepositoryModel repository, FormModel form)
        {
            return form.AssociatedForms.Select(id => repository.Forms.FirstOrDefault(f => f.Id == id)).Where(f => f != null);
        }

        private static Dictionary<string, object> AttachmentWire(AttachmentModel attachment)
        {
            return new Dictionary<string, object>
            {
                ["Id"] = attachment.Id,
                ["FileName"] = attachment.FileName,
                ["FilePath"] = attachment.FilePath,
                ["FileData"] = attachment.FileData,
                ["ItemInConflict"] = false,
                ["IsSubmitted"] = false,
                ["RetryCount"] = 0,
                ["StorageType"] = attachment.StorageType,
                ["Settings"] = attachment.Settings,
                ["IsInbox"] = 1,
            };
        }

        /// <summary>An answer with statusCode and productVersion, then the extra fields in their order.</summary>
        private IResult Envelope(int statusCode, params (string Key, object Value)[] extra)
        {
            var answer = new Dictionary<string, object> { ["statusCode"] = statusCode, ["productVersion"] = this.state.Data.ProductVersion };
            foreach (var (key, value) in extra)
            {
                answer[key] = value;
            }

            return this.Json(answer);
        }

        /// <summary>An answer with statusCode and errorDescription.</summary>
        private IResult ErrorEnvelope(int statusCode, string errorDescription)
        {
            return this.Envelope(statusCode, ("errorDescription", errorDescription));
        }

        private IResult Json(object value)
        {
            return Results.Json(value, ServerState.WriteOptions);
        }

        /// <summary>Takes the first count items; a count below zero, or not a number, takes all.</summary>
        private static IEnumerable<T> Take<T>(IEnumerable<T> items, string count)
        {
            return int.TryParse(count, NumberStyles.Integer, CultureInfo.InvariantCulture, out var limit) && limit >= 0 ? items.Take(limit) : items;
        }

        private static string FormatDate(DateTime value)
        {
            return value.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
        }

        private static Dictionary<string, object> Project(JsonElement row, params string[] columns)
        {
            return columns.Where(c => c != null && Property(row, c).ValueKind != JsonValueKind.Undefined).ToDictionary(c => c, c => (object)Property(row, c));
        }

        private static bool IsBase64(string value)
        {
            var buffer = new byte[value.Length];
            return Convert.TryFromBase64String(value, buffer, out _);
        }

        private static JsonElement ReadBody(string body)
        {
            try
            {
                return string.IsNullOrWhiteSpace(body) ? default : JsonDocument.Parse(body).RootElement;
            }
            catch (JsonException)
            {
                return default;
            }
        }

        /// <summary>A property of a JSON object, its name matched in any case (as the app's JSON library does).</summary>
        internal static JsonElement Property(JsonElement element, string name)
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                foreach (var property in element.EnumerateObject())
                {
                    if (string.Equals(property.Name, name, StringComparison.OrdinalIgnoreCase))
                    {
                        return property.Value;
                    }
                }
            }

            return default;
        }

        internal static string Text(JsonElement element, string name)
        {
            var value = Property(element, name);
            return value.ValueKind switch
            {
                JsonValueKind.String => value.GetString(),
                JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False => value.GetRawText(),
                _ => null,
            };
        }

        #endregion

        /// <summary>One request on its way through a route handler.</summary>
        private class Call
        {
            public HttpContext Http { get; set; }

            public RepositoryModel Repository { get; set; }

            public Session Session { get; set; }

            public UserModel User { get; set; }

            public Dictionary<string, string> Values { get; set; }

            public string Body { get; set; }
        }

        /// <summary>A method and a path template under /{repository}/api; "{name}" segments match any text, even empty.</summary>
        private class Route
        {
            private readonly string[] template;

            public Route(string method, string template, bool needsSession, int right, Func<Call, IResult> handler)
            {
                this.Method = method;
                this.template = template.Split('/');
                this.NeedsSession = needsSession;
                this.Right = right;
                this.Handler = handler;
            }

            public string Method { get; }

            public bool NeedsSession { get; }

            public int Right { get; }

            public Func<Call, IResult> Handler { get; }

            public Dictionary<string, string> Match(string[] path)
            {
                if (path.Length != this.template.Length)
                {
                    return null;
                }

                var values = new Dictionary<string, string>();
                for (var i = 0; i < path.Length; i++)
                {
                    var part = this.template[i];
                    if (part.StartsWith('{'))
                    {
                        values[part.Trim('{', '}')] = path[i];
                    }
                    else if (!string.Equals(part, path[i], StringComparison.OrdinalIgnoreCase))
                    {
                        return null;
                    }
                }

                return values;
            }
        }
    }
}
