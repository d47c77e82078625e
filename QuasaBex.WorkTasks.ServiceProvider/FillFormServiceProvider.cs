/*
 * Fetches fill-form definitions, form views, lookup and data-grid rows, custom script and style
 * files and navigation links from a server web API, and posts form submissions, attachments and
 * workflow calls to it. Every public method follows the same pipeline. It checks the persisted
 * connected flag, builds signed headers from the cryptography provider and the configuration, and
 * fills the placeholders of a URL template. It then sends the request with a timeout read from
 * persistence and turns the response into a result or into a WorkTasksException carrying a numeric
 * code. The server reports failures in three ways: a non-Ok StatusCode inside a JSON body, a
 * numeric body on HTTP 401, or HTTP 403. The two constructor providers are the only shared state,
 * and settings are read from persistence on every call, so a changed setting takes effect on the
 * next request.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using QuasaBex.WorkTasks.Interfaces;
using QuasaBex.WorkTasks.Interfaces.Configuration;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.Extensions;
using QuasaBex.WorkTasks.Interfaces.Security;
using QuasaBex.WorkTasks.ServiceProvider.Communication;
using QuasaBex.WorkTasks.ServiceProvider.Resources;

namespace QuasaBex.WorkTasks.ServiceProvider
{
    /// <summary>
    /// Implements IFillFormServiceProvider on top of the WebApiCommunication helpers. No method
    /// stores per-call data in fields, so separate calls share nothing but the two providers.
    /// </summary>
    public class FillFormServiceProvider : IFillFormServiceProvider, IDisposable
    {
        /// <summary>
        /// Used only to build request headers; Dispose sets it to null while persistenceProvider is
        /// kept.
        /// </summary>
        private ICryptographyProvider cryptographyProvider;
        /// <summary>
        /// Supplies the connected flag, the request timeout and the lookup and grid row count, each
        /// read fresh on every call.
        /// </summary>
        private IPersistenceProvider persistenceProvider;

        /// <summary>
        /// Both providers are required; a null argument throws ArgumentNullException naming that
        /// parameter. Later methods therefore use the providers without null checks, until Dispose
        /// clears the cryptography provider.
        /// </summary>
        public FillFormServiceProvider (
            ICryptographyProvider cryptographyProvider,
            IPersistenceProvider persistenceProvider)
        {
            if (cryptographyProvider == null) {
                throw new ArgumentNullException ("cryptographyProvider", "ICryptoProvider cannot be null.");
            }

            this.cryptographyProvider = cryptographyProvider;

            if (persistenceProvider == null) {
                throw new ArgumentNullException ("persistenceProvider", "IPersistenceProvider cannot be null.");
            }

            this.persistenceProvider = persistenceProvider;
        }

        /// <summary>
        /// Returns the list of fillable forms together with page defaults, the landing form and a
        /// label. In this method the HTTP response is attached to the exception for body-status,
        /// 401 and 403 failures alike.
        /// </summary>
        public async Task<FillFormMetadata> GetFillFormsAsync (ConfigurationData configuration, CancellationToken cancellationToken)
        {
            // The check runs before the try block. NotConnected is therefore thrown directly, and
            // a FormatException from IsConnectedToServer escapes as it is instead of becoming
            // UnknownErrorOccured.
            if (!IsConnectedToServer ()) {
                throw new WorkTasksException ((int)ErrorCode.NotConnected);
            }

            try {
                // Headers are built on each call from the configuration passed in, so switching
                // configurations needs no reset of this provider.
                WebApiHeaders webApiHeaders = WebApiCommunication.CreateWebApiHeaders (this.cryptographyProvider, configuration);

                // The {culture} placeholder is still present after BuildUrl; the version checks
                // below decide what replaces it.
                string uriComcatenated = WebApiCommunication.BuildUrl ("/{entityname}/api/fillforms/{culture}", configuration);
                if (configuration.ProductVersion.StartsWith ("5", StringComparison.OrdinalIgnoreCase)) {
                    if (configuration.ProductVersion.StartsWith ("5.2.4", StringComparison.OrdinalIgnoreCase)) {
                        // ExM 5.2.4 has had culture query string since 5.2.3
                        uriComcatenated = uriComcatenated.Replace ("{culture}", Uri.EscapeDataString (CultureInfo.CurrentUICulture.Name));
                    } else {
                        // Replacing the placeholder with an empty string keeps the slash before
                        // it, so the path ends in "/".
                        uriComcatenated = uriComcatenated.Replace ("{culture}", string.Empty);
                    }
                } else {
                    uriComcatenated = uriComcatenated.Replace ("{culture}", Uri.EscapeDataString (CultureInfo.CurrentUICulture.Name));
                }

                // The timeout setting is read for each request, with 60 passed to ToIntOrDefault
                // as its fallback value.
                var response = await WebApiCommunication.ExecuteGet (
                                   new Uri (uriComcatenated), webApiHeaders, cancellationToken, persistenceProvider.GetValue ("WorkTasks_Timeout").ToIntOrDefault (60));
                // A 2xx status only means the transport succeeded. The JSON body carries its own
                // StatusCode, which must also equal ErrorCode.Ok.
                if (response.IsSuccessStatusCode) {
                    var content = await WebApiCommunication.GetResponseBody (response);
                    // An empty 2xx body holds no status to read, so it is reported as
                    // UnknownErrorOccured with the response attached.
                    if (string.IsNullOrEmpty (content)) {
                        throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, response);
                    }

                    // Malformed JSON makes Newtonsoft throw, and the final catch converts that
                    // into UnknownErrorOccured carrying the parser's message.
                    var formsResource = JsonConvert.DeserializeObject<FillFormsMetadataResource> (content);
                    // The server's own code becomes the exception code unchanged, so callers see
                    // the same number the server reported.
                    if (formsResource.StatusCode != (int)ErrorCode.Ok) {
                        throw new WorkTasksException (formsResource.StatusCode, response);
                    }

                    // FillFormMetadataList is passed to the List constructor, so a null list
                    // throws ArgumentNullException and ends as UnknownErrorOccured. When Embedded
                    // is absent, PageDefaults and the landing form both come back null instead of
                    // failing.
                    return new FillFormMetadata () {
                        FillFormData = new System.Collections.Generic.List<FillFormData> (formsResource.FillFormMetadataList),
                        FormPageDefaultsData = formsResource.Embedded != null ? formsResource.Embedded.PageDefaults : null,
                        LandingInstanceForm = formsResource.Embedded != null ? formsResource.Embedded.LandingFormMetadata : null,
                        FillFormLabel = formsResource.FillFormLabel
                    };
                } else {
                    // On 401 the body may be a bare integer such as "42", which becomes the
                    // exception code. A non-numeric or empty body falls through and ends as
                    // UnknownErrorOccured.
                    if (response.StatusCode == HttpStatusCode.Unauthorized) {
                        var content = await WebApiCommunication.GetResponseBody (response);
                        if (!string.IsNullOrEmpty (content)) {
                            int exmStatusCode;
                            if (int.TryParse (content, out exmStatusCode)) {
                                throw new WorkTasksException (exmStatusCode, response);
                            }
                        }
                    }

                    // A 403 maps to MobileClientDisabled whatever the body contains.
                    if (response.StatusCode == HttpStatusCode.Forbidden) {
                        throw new WorkTasksException ((int)ErrorCode.MobileClientDisabled, response);
                    }

                    // Any other non-2xx status, for example 404 or 500, is reported as
                    // UnknownErrorOccured with the response attached.
                    throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, response);
                }
            } catch (WorkTasksException) {
                // Rethrown as is, so the specific codes raised above are not rewrapped by the
                // general catch below.
                throw;
            } catch (TaskCanceledException) {
                // Cancellation through the token reaches the caller untouched, which lets it tell
                // a cancel apart from a failure.
                throw;
            } catch (Exception e) {
                // Not connected, remote server not found, server down and such
                throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, e.Message);
            }
        }

        /// <summary>
        /// Fetches the view and view model of one form by its id, along with its form parameters.
        /// Unlike GetFillFormsAsync, the exceptions for a non-Ok body status, a numeric 401 body
        /// and a 403 carry no response. Only an empty body and other HTTP failures attach it.
        /// </summary>
        public async Task<FillFormViewMetadata> GetViewAndViewModelByFormId (ConfigurationData configuration, Guid formId, CancellationToken cancellationToken)
        {
            if (!IsConnectedToServer ()) {
                throw new WorkTasksException ((int)ErrorCode.NotConnected);
            }

            try {
                WebApiHeaders webApiHeaders = WebApiCommunication.CreateWebApiHeaders (this.cryptographyProvider, configuration);

                string uriComcatenated = WebApiCommunication.BuildUrl ("/{entityname}/api/mobile/fillforms/{id}/view/{culture}", configuration);
                // A Guid formats as hex digits and hyphens, so escaping leaves it unchanged. For
                // example, the path becomes
                // .../fillforms/3f2504e0-4f89-11d3-9a0c-0305e82c3301/view/{culture} before the
                // culture step.
                uriComcatenated = uriComcatenated.Replace ("{id}", Uri.EscapeDataString (formId.ToString ()));
                // Same culture rule as GetFillFormsAsync: "5.2.4"-prefixed and non-5 versions get
                // a culture segment, and other 5.x versions get an empty segment with a trailing
                // slash.
                if (configuration.ProductVersion.StartsWith ("5", StringComparison.OrdinalIgnoreCase)) {
                    if (configuration.ProductVersion.StartsWith ("5.2.4", StringComparison.OrdinalIgnoreCase)) {
                        // ExM 5.2.4 has had culture query string since 5.2.3
                        uriComcatenated = uriComcatenated.Replace ("{culture}", Uri.EscapeDataString (CultureInfo.CurrentUICulture.Name));
                    } else {
                        uriComcatenated = uriComcatenated.Replace ("{culture}", string.Empty);
                    }
                } else {
                    uriComcatenated = uriComcatenated.Replace ("{culture}", Uri.EscapeDataString (CultureInfo.CurrentUICulture.Name));
                }

                var response = await WebApiCommunication.ExecuteGet (
                                   new Uri (uriComcatenated), webApiHeaders, cancellationToken, persistenceProvider.GetValue ("WorkTasks_Timeout").ToIntOrDefault (60));
                if (response.IsSuccessStatusCode) {
                    var content = await WebApiCommunication.GetResponseBody (response);
                    if (string.IsNullOrEmpty (content)) {
                        throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, response);
                    }

                    // View and FormParameters are handed to the result as deserialized, without
                    // null checks, so either may be null if the JSON omits it.
                    var viewResource = JsonConvert.DeserializeObject<FillFormViewResource> (content);
                    if (viewResource.StatusCode != (int)ErrorCode.Ok) {
                        throw new WorkTasksException (viewResource.StatusCode);
                    }

                    return new FillFormViewMetadata {
                        ViewAndViewModel = viewResource.View,
                        FormParameters = viewResource.FormParameters
                    };
                } else {
                    if (response.StatusCode == HttpStatusCode.Unauthorized) {
                        var content = await WebApiCommunication.GetResponseBody (response);
                        if (!string.IsNullOrEmpty (content)) {
                            int exmStatusCode;
                            if (int.TryParse (content, out exmStatusCode)) {
                                throw new WorkTasksException (exmStatusCode);
                            }
                        }
                    }

                    if (response.StatusCode == HttpStatusCode.Forbidden) {
                        throw new WorkTasksException ((int)ErrorCode.MobileClientDisabled);
                    }

                    throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, response);
                }
            } catch (WorkTasksException) {
                throw;
            } catch (TaskCanceledException) {
                throw;
            } catch (Exception e) {
                // Not connected, remote server not found, server down and such
                throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, e.Message);
            }
        }

        /// <summary>
        /// Posts a completed form and returns a string: empty on success, or the server's error
        /// description when the body reports a non-Ok status with a description. A non-Ok status
        /// without a description is thrown instead. Callers must therefore treat a non-empty return
        /// as a failure message, not only exceptions.
        /// </summary>
        public async Task<string> SubmitFillForm (ConfigurationData configuration, FormSubmissionData formSubmissionData, CancellationToken cancellationToken)
        {
            if (!IsConnectedToServer ()) {
                throw new WorkTasksException ((int)ErrorCode.NotConnected);
            }

            try {
                WebApiHeaders webApiHeaders = WebApiCommunication.CreateWebApiHeaders (this.cryptographyProvider, configuration);

                string uriComcatenated = WebApiCommunication.BuildUrl ("/{entityname}/api/fillforms", configuration);

                // formSubmissionData goes to ExecutePost as given; this method neither adds fields
                // nor validates it.
                var response = await WebApiCommunication.ExecutePost (
                                   new Uri (uriComcatenated), formSubmissionData, webApiHeaders, cancellationToken, persistenceProvider.GetValue ("WorkTasks_Timeout").ToIntOrDefault (60));
                if (response.IsSuccessStatusCode) {
                    var content = await WebApiCommunication.GetResponseBody (response);
                    if (string.IsNullOrEmpty (content)) {
                        throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, response);
                    }

                    // Only StatusCode and ErrorDescription are read from the deserialized
                    // AppErrorResource.
                    var formResource = JsonConvert.DeserializeObject<AppErrorResource> (content);
                    if (formResource.StatusCode != (int)ErrorCode.Ok) {
                        // A reported failure that comes with text is returned, not thrown. For a
                        // non-Ok code with the description "Field required", the method returns
                        // "Field required"; with the same code and an empty description, it throws
                        // that code.
                        var errorDescription = formResource.ErrorDescription;
                        if (!string.IsNullOrEmpty (errorDescription)) {
                            return errorDescription;
                        }

                        // Without a description there is no message to hand back, so the server's
                        // code is thrown.
                        throw new WorkTasksException (formResource.StatusCode);
                    }

                    // The empty string is the success signal for callers of this method.
                    return string.Empty;
                } else {
                    if (response.StatusCode == HttpStatusCode.Unauthorized) {
                        var content = await WebApiCommunication.GetResponseBody (response);
                        if (!string.IsNullOrEmpty (content)) {
                            int exmStatusCode;
                            if (int.TryParse (content, out exmStatusCode)) {
                                throw new WorkTasksException (exmStatusCode);
                            }
                        }
                    }

                    if (response.StatusCode == HttpStatusCode.Forbidden) {
                        throw new WorkTasksException ((int)ErrorCode.MobileClientDisabled);
                    }

                    throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, response);
                }
            } catch (WorkTasksException) {
                throw;
            } catch (TaskCanceledException) {
                throw;
            } catch (Exception e) {
                // Not connected, remote server not found, server down and such
                throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, e.Message);
            }
        }

        /// <summary>
        /// Refreshes the rows of a named lookup, sending the caller's hash so the server can answer
        /// NoDataToSync when nothing changed. On NoDataToSync the same input object is returned.
        /// Otherwise a new object is built from the caller's name and extended-info flag plus the
        /// server's columns, rows and hash.
        /// </summary>
        public async Task<FormLookupData> GetLookupDataByTitle (ConfigurationData configuration, FormLookupData formLookupData, CancellationToken cancellationToken)
        {
            if (!IsConnectedToServer ()) {
                throw new WorkTasksException ((int)ErrorCode.NotConnected);
            }

            try {
                WebApiHeaders webApiHeaders = WebApiCommunication.CreateWebApiHeaders (cryptographyProvider, configuration);
                var uriComcatenated = WebApiCommunication.BuildUrl ("/{entityname}/api/lookup/{name}/{count}/{withExtendedInfo}/{hash}/data", configuration);
                // Escaping percent-encodes spaces, slashes and braces, so "Cost Centers" becomes
                // Cost%20Centers, and a name cannot add a placeholder that a later Replace would
                // fill. A null name throws ArgumentNullException, which is reported as
                // UnknownErrorOccured.
                uriComcatenated = uriComcatenated.Replace ("{name}", Uri.EscapeDataString (formLookupData.Name));
                // bool.ToString yields "True" or "False" with a capital letter, and that exact
                // text appears in the path.
                uriComcatenated = uriComcatenated.Replace ("{withExtendedInfo}", formLookupData.ExtendedInformationEnabled.ToString ());
                // The hash is inserted unescaped. When it is null, string.Replace removes the
                // placeholder and leaves an empty segment, for example .../10000/False//data.
                uriComcatenated = uriComcatenated.Replace ("{hash}", formLookupData.Hash);

                // One stored setting governs the row count for both lookups and data grids; the
                // two methods differ only in their default.
                string itemsToSync = persistenceProvider.GetValue ("WorkTasks_ItemsToSyncForLookupAndDataGrid");
                // int.TryParse accepts surrounding whitespace and a sign, so " 250 " is sent as
                // "250" and "-1" as "-1". Text such as "all", or an empty or missing value, falls
                // back to the default.
                if (!string.IsNullOrEmpty (itemsToSync) && int.TryParse (itemsToSync, out var collectionCount)) {
                    uriComcatenated = uriComcatenated.Replace ("{count}", collectionCount.ToString ());
                } else {
                    // set default value to 10000
                    uriComcatenated = uriComcatenated.Replace ("{count}", "10000");
                }

                var response = await WebApiCommunication.ExecuteGet (
                                   new Uri (uriComcatenated), webApiHeaders, cancellationToken, persistenceProvider.GetValue ("WorkTasks_Timeout").ToIntOrDefault (60));
                if (response.IsSuccessStatusCode) {
                    var content = await WebApiCommunication.GetResponseBody (response);
                    if (string.IsNullOrEmpty (content)) {
                        throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, response);
                    }

                    var formLookupDataResource = JsonConvert.DeserializeObject<FormLookupDataResource> (content);
                    // NoDataToSync is tested before the Ok check because it is not an error. The
                    // caller's existing rows and hash stay valid, and the same object comes back.
                    if (formLookupDataResource.StatusCode == (int)ErrorCode.NoDataToSync) {
                        return formLookupData;
                    }

                    // Any other non-Ok code from the body is thrown as the exception code.
                    if (formLookupDataResource.StatusCode != (int)ErrorCode.Ok) {
                        throw new WorkTasksException (formLookupDataResource.StatusCode);
                    }

                    // The returned Hash comes from the server, so passing this result into the
                    // next call sends the new hash instead of the old one.
                    return new FormLookupData {
                        Name = formLookupData.Name,
                        ExtendedInformationEnabled = formLookupData.ExtendedInformationEnabled,
                        DisplayColumn = formLookupDataResource.DisplayColumn,
                        ValueColumn = formLookupDataResource.ValueColumn,
                        Data = formLookupDataResource.Data,
                        Hash = formLookupDataResource.Hash
                    };
                } else {
                    if (response.StatusCode == HttpStatusCode.Unauthorized) {
                        var content = await WebApiCommunication.GetResponseBody (response);
                        if (!string.IsNullOrEmpty (content)) {
                            int exmStatusCode;
                            if (int.TryParse (content, out exmStatusCode)) {
                                throw new WorkTasksException (exmStatusCode);
                            }
                        }
                    }

                    if (response.StatusCode == HttpStatusCode.Forbidden) {
                        throw new WorkTasksException ((int)ErrorCode.MobileClientDisabled);
                    }

                    throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, response);
                }
            } catch (WorkTasksException) {
                throw;
            } catch (TaskCanceledException) {
                throw;
            } catch (Exception e) {
                // Not connected, remote server not found, server down and such
                throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, e.Message);
            }
        }

        /// <summary>
        /// Same sync pattern as GetLookupDataByTitle, applied to a named data grid with a default
        /// row count of 5000 and its own culture rules. The result carries only the name, rows,
        /// flag and hash, with no display or value columns.
        /// </summary>
        public async Task<FormGridData> GetGridDataByTitle (ConfigurationData configuration, FormGridData formGridData, CancellationToken cancellationToken)
        {
            if (!IsConnectedToServer ()) {
                throw new WorkTasksException ((int)ErrorCode.NotConnected);
            }

            try {
                WebApiHeaders webApiHeaders = WebApiCommunication.CreateWebApiHeaders (cryptographyProvider, configuration);
                var uriComcatenated = WebApiCommunication.BuildUrl ("/{entityname}/api/datagrid/{name}/{count}/{withExtendedInfo}/{hash}/data/{culture}", configuration);
                uriComcatenated = uriComcatenated.Replace ("{name}", Uri.EscapeDataString (formGridData.Name));
                uriComcatenated = uriComcatenated.Replace ("{withExtendedInfo}", formGridData.ExtendedInformationEnabled.ToString ());
                uriComcatenated = uriComcatenated.Replace ("{hash}", formGridData.Hash);

                string itemsToSync = persistenceProvider.GetValue ("WorkTasks_ItemsToSyncForLookupAndDataGrid");
                if (!string.IsNullOrEmpty (itemsToSync) && int.TryParse (itemsToSync, out var collectionCount)) {
                    uriComcatenated = uriComcatenated.Replace ("{count}", collectionCount.ToString ());
                } else {
                    // set default value to 5000
                    uriComcatenated = uriComcatenated.Replace ("{count}", "5000");
                }

                // Culture rules here differ from the fill-form methods. Every version starting
                // with "5", including "5.2.4", gets an empty segment, and so do versions starting
                // with "6.0" and exactly "6.1.1053". Under an en-US UI culture, "6.1.1053" ends in
                // .../data/ while "6.1.1054" and "7.0" end in .../data/en-US.
                if (configuration.ProductVersion.StartsWith ("5", StringComparison.OrdinalIgnoreCase)) {
                    uriComcatenated = uriComcatenated.Replace ("{culture}", string.Empty);
                } else if (configuration.ProductVersion.StartsWith ("6", StringComparison.OrdinalIgnoreCase)) {
                    // Equals compares the whole string, so "6.1.1053.0" does not match and
                    // receives a culture segment.
                    if (configuration.ProductVersion.StartsWith ("6.0", StringComparison.OrdinalIgnoreCase) ||
                            configuration.ProductVersion.Equals ("6.1.1053", StringComparison.OrdinalIgnoreCase)) {
                        uriComcatenated = uriComcatenated.Replace ("{culture}", string.Empty);
                    } else {
                        uriComcatenated = uriComcatenated.Replace ("{culture}", Uri.EscapeDataString (CultureInfo.CurrentUICulture.Name));
                    }
                } else {
                    uriComcatenated = uriComcatenated.Replace ("{culture}", Uri.EscapeDataString (CultureInfo.CurrentUICulture.Name));
                }

                var response = await WebApiCommunication.ExecuteGet (
                                   new Uri (uriComcatenated), webApiHeaders, cancellationToken, persistenceProvider.GetValue ("WorkTasks_Timeout").ToIntOrDefault (60));
                if (response.IsSuccessStatusCode) {
                    var content = await WebApiCommunication.GetResponseBody (response);
                    if (string.IsNullOrEmpty (content)) {
                        throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, response);
                    }

                    var formGridDataResource = JsonConvert.DeserializeObject<FormGridDataResource> (content);
                    // As with lookups, NoDataToSync returns the caller's object unchanged.
                    if (formGridDataResource.StatusCode == (int)ErrorCode.NoDataToSync) {
                        return formGridData;
                    }

                    if (formGridDataResource.StatusCode != (int)ErrorCode.Ok) {
                        throw new WorkTasksException (formGridDataResource.StatusCode);
                    }

                    return new FormGridData {
                        Name = formGridData.Name,
                        Data = formGridDataResource.Data,
                        ExtendedInformationEnabled = formGridData.ExtendedInformationEnabled,
                        Hash = formGridDataResource.Hash
                    };
                } else {
                    if (response.StatusCode == HttpStatusCode.Unauthorized) {
                        var content = await WebApiCommunication.GetResponseBody (response);
                        if (!string.IsNullOrEmpty (content)) {
                            int exmStatusCode;
                            if (int.TryParse (content, out exmStatusCode)) {
                                throw new WorkTasksException (exmStatusCode);
                            }
                        }
                    }

                    if (response.StatusCode == HttpStatusCode.Forbidden) {
                        throw new WorkTasksException ((int)ErrorCode.MobileClientDisabled);
                    }

                    throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, response);
                }
            } catch (WorkTasksException) {
                throw;
            } catch (TaskCanceledException) {
                throw;
            } catch (Exception e) {
                // Not connected, remote server not found, server down and such
                throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, e.Message);
            }
        }

        /// <summary>
        /// Downloads the custom JavaScript files as name and content pairs taken from the server's
        /// FileCollection.
        /// </summary>
        public async Task<System.Collections.Generic.IEnumerable<FormsCustomFileData>> GetFormsCustomJavaScriptFiles (ConfigurationData configuration, CancellationToken cancellationToken)
        {
            if (!IsConnectedToServer ()) {
                throw new WorkTasksException ((int)ErrorCode.NotConnected);
            }

            try {
                WebApiHeaders webApiHeaders = WebApiCommunication.CreateWebApiHeaders (cryptographyProvider, configuration);
                var uriComcatenated = WebApiCommunication.BuildUrl ("/{entityname}/api/customfiles/js", configuration);

                var response = await WebApiCommunication.ExecuteGet (
                                   new Uri (uriComcatenated), webApiHeaders, cancellationToken, persistenceProvider.GetValue ("WorkTasks_Timeout").ToIntOrDefault (60));
                if (response.IsSuccessStatusCode) {
                    var content = await WebApiCommunication.GetResponseBody (response);
                    if (string.IsNullOrEmpty (content)) {
                        throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, response);
                    }

                    var filesResource = JsonConvert.DeserializeObject<CustomFileResource> (content);
                    if (filesResource.StatusCode != (int)ErrorCode.Ok) {
                        throw new WorkTasksException (filesResource.StatusCode);
                    }

                    // Select throws ArgumentNullException at once when FileCollection is null, and
                    // the final catch reports it as UnknownErrorOccured. ToList builds the whole
                    // list before returning, with each key as Name and each value as Data.
                    return filesResource.FileCollection.Select (file => new FormsCustomFileData {
                        Name = file.Key,
                        Data = file.Value,
                        ResourceType = ResourceType.JavaScript.ToString ()
                    }).ToList ();
                } else {
                    if (response.StatusCode == HttpStatusCode.Unauthorized) {
                        var content = await WebApiCommunication.GetResponseBody (response);
                        if (!string.IsNullOrEmpty (content)) {
                            int exmStatusCode;
                            if (int.TryParse (content, out exmStatusCode)) {
                                throw new WorkTasksException (exmStatusCode);
                            }
                        }
                    }

                    if (response.StatusCode == HttpStatusCode.Forbidden) {
                        throw new WorkTasksException ((int)ErrorCode.MobileClientDisabled);
                    }

                    throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, response);
                }
            } catch (WorkTasksException) {
                throw;
            } catch (TaskCanceledException) {
                throw;
            } catch (Exception e) {
                // Not connected, remote server not found, server down and such
                throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, e.Message);
            }
        }

        /// <summary>
        /// Downloads jquery.min.js from the templates folder and returns it as a single JavaScript
        /// file. The body is raw script text, so unlike the other methods it is not parsed as JSON
        /// and carries no body status.
        /// </summary>
        public async Task<FormsCustomFileData> GetFormsCustomJqueryFiles (ConfigurationData configuration, CancellationToken cancellationToken)
        {
            if (!IsConnectedToServer ()) {
                throw new WorkTasksException ((int)ErrorCode.NotConnected);
            }

            try {
                WebApiHeaders webApiHeaders = WebApiCommunication.CreateWebApiHeaders (cryptographyProvider, configuration);
                // This template has no {entityname} or other placeholder, so this method fills
                // nothing in it.
                string uriComcatenated = WebApiCommunication.BuildUrl ("/BPMUITemplates/Default/NextGenForms/js/jquery.min.js", configuration);
                // Any non-empty SharedAccessSignatureToken switches to the per-user path; a null
                // or empty token keeps /BPMUITemplates/... at the root.
                if (!string.IsNullOrEmpty (configuration.SharedAccessSignatureToken)) {
                    // When sas token is in configuration, the templates path
                    // in the text storage contains the user name.
                    string userNameInPath = string.Empty;
                    if (configuration.Provider.ToUpperInvariant () == "ACTIVEDIRECTORY") {
                        userNameInPath = configuration.UserName.Replace ("\\", "_");
                    } else {
                        userNameInPath = configuration.UserName;
                    }

                    // Replace changes every occurrence of the text in the built URL. For the
                    // example above, the path becomes
                    // /DOMAIN_user/BPMUITemplates/Default/NextGenForms/js/jquery.min.js.
                    uriComcatenated = uriComcatenated.Replace ("BPMUITemplates", userNameInPath + "/BPMUITemplates");
                }

                // ExecuteJavaScriptContent is used here instead of ExecuteGet, with the same
                // headers and timeout.
                var response = await WebApiCommunication.ExecuteJavaScriptContent (
                                   new Uri (uriComcatenated), webApiHeaders, cancellationToken, persistenceProvider.GetValue ("WorkTasks_Timeout").ToIntOrDefault (60));
                if (response.IsSuccessStatusCode) {
                    // The whole script is read into one string, and an empty file is treated as a
                    // failure.
                    var content = await WebApiCommunication.GetResponseBody (response);
                    if (string.IsNullOrEmpty (content)) {
                        throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, response);
                    }

                    if (response.StatusCode == HttpStatusCode.Forbidden) {
                        throw new WorkTasksException ((int)ErrorCode.MobileClientDisabled);
                    }

                    // The file name is fixed, not taken from the response, and the content is
                    // returned as received.
                    return new FormsCustomFileData {
                        Name = "jquery.min.js",
                        Data = content,
                        ResourceType = ResourceType.JavaScript.ToString ()
                    };
                } else {
                    if (response.StatusCode == HttpStatusCode.Unauthorized) {
                        var content = await WebApiCommunication.GetResponseBody (response);
                        if (!string.IsNullOrEmpty (content)) {
                            int exmStatusCode;
                            if (int.TryParse (content, out exmStatusCode)) {
                                throw new WorkTasksException (exmStatusCode);
                            }
                        }
                    }

                    if (response.StatusCode == HttpStatusCode.Forbidden) {
                        throw new WorkTasksException ((int)ErrorCode.MobileClientDisabled);
                    }

                    throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, response);
                }
            } catch (WorkTasksException) {
                throw;
            } catch (TaskCanceledException) {
                throw;
            } catch (Exception e) {
                // Not connected, remote server not found, server down and such
                throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, e.Message);
            }
        }

        /// <summary>
        /// Same flow as GetFormsCustomJavaScriptFiles against the css endpoint, with each entry
        /// tagged as ResourceType.StyleSheet.
        /// </summary>
        public async Task<System.Collections.Generic.IEnumerable<FormsCustomFileData>> GetFormsCustomStyleSheets (ConfigurationData configuration, CancellationToken cancellationToken)
        {
            if (!IsConnectedToServer ()) {
                throw new WorkTasksException ((int)ErrorCode.NotConnected);
            }

            try {
                WebApiHeaders webApiHeaders = WebApiCommunication.CreateWebApiHeaders (cryptographyProvider, configuration);
                var uriComcatenated = WebApiCommunication.BuildUrl ("/{entityname}/api/customfiles/css", configuration);

                var response = await WebApiCommunication.ExecuteGet (
                                   new Uri (uriComcatenated), webApiHeaders, cancellationToken, persistenceProvider.GetValue ("WorkTasks_Timeout").ToIntOrDefault (60));
                if (response.IsSuccessStatusCode) {
                    var content = await WebApiCommunication.GetResponseBody (response);
                    if (string.IsNullOrEmpty (content)) {
                        throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, response);
                    }

                    var customFilesResource = JsonConvert.DeserializeObject<CustomFileResource> (content);
                    if (customFilesResource.StatusCode != (int)ErrorCode.Ok) {
                        throw new WorkTasksException (customFilesResource.StatusCode);
                    }

                    return customFilesResource.FileCollection.Select (file => new FormsCustomFileData {
                        Name = file.Key,
                        Data = file.Value,
                        ResourceType = ResourceType.StyleSheet.ToString ()
                    }).ToList ();
                } else {
                    if (response.StatusCode == HttpStatusCode.Unauthorized) {
                        var content = await WebApiCommunication.GetResponseBody (response);
                        if (!string.IsNullOrEmpty (content)) {
                            int exmStatusCode;
                            if (int.TryParse (content, out exmStatusCode)) {
                                throw new WorkTasksException (exmStatusCode);
                            }
                        }
                    }

                    if (response.StatusCode == HttpStatusCode.Forbidden) {
                        throw new WorkTasksException ((int)ErrorCode.MobileClientDisabled);
                    }

                    throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, response);
                }
            } catch (WorkTasksException) {
                throw;
            } catch (TaskCanceledException) {
                throw;
            } catch (Exception e) {
                // Not connected, remote server not found, server down and such
                throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, e.Message);
            }
        }

        /// <summary>
        /// Reads navigation links and is lenient where the other methods throw: a non-Ok body
        /// status or an unexpected HTTP status yields an empty list. Not being connected, an empty
        /// 2xx body, a numeric 401 body, a 403 and transport failures still throw.
        /// </summary>
        public async Task<System.Collections.Generic.IEnumerable<FormLinkData>> GetFormLinksAsync (ConfigurationData configuration, CancellationToken cancellationToken)
        {
            if (!IsConnectedToServer ()) {
                throw new WorkTasksException ((int)ErrorCode.NotConnected);
            }

            try {
                WebApiHeaders webApiHeaders = WebApiCommunication.CreateWebApiHeaders (this.cryptographyProvider, configuration);

                string uriComcatenated = WebApiCommunication.BuildUrl ("/{entityname}/api/navigationlinks", configuration);

                var response = await WebApiCommunication.ExecuteGet (
                                   new Uri (uriComcatenated), webApiHeaders, cancellationToken, persistenceProvider.GetValue ("WorkTasks_Timeout").ToIntOrDefault (60));
                if (response.IsSuccessStatusCode) {
                    var content = await WebApiCommunication.GetResponseBody (response);
                    if (string.IsNullOrEmpty (content)) {
                        throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, response);
                    }

                    var formLinkResource = JsonConvert.DeserializeObject<FormLinksMetadataResource> (content);
                    if (formLinkResource.StatusCode != (int)ErrorCode.Ok) {
                        // A fresh empty list is returned, so callers can enumerate the result
                        // without a null check.
                        return new System.Collections.Generic.List<FormLinkData> ();
                    }

                    // A null FormLinkMetadataList makes ToList throw ArgumentNullException, which
                    // is reported as UnknownErrorOccured.
                    return formLinkResource.FormLinkMetadataList.ToList ();
                } else {
                    if (response.StatusCode == HttpStatusCode.Unauthorized) {
                        var content = await WebApiCommunication.GetResponseBody (response);
                        if (!string.IsNullOrEmpty (content)) {
                            int exmStatusCode;
                            if (int.TryParse (content, out exmStatusCode)) {
                                throw new WorkTasksException (exmStatusCode);
                            }
                        }
                    }

                    if (response.StatusCode == HttpStatusCode.Forbidden) {
                        throw new WorkTasksException ((int)ErrorCode.MobileClientDisabled);
                    }

                    // Statuses such as 404 or 500 end here, and so does a 401 whose body is not a
                    // number.
                    return new System.Collections.Generic.List<FormLinkData> ();
                }
            } catch (WorkTasksException) {
                throw;
            } catch (TaskCanceledException) {
                throw;
            } catch (Exception e) {
                // Not connected, remote server not found, server down and such
                throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, e.Message);
            }
        }

        /// <summary>
        /// Uploads one form attachment and returns the server's boolean Result. A non-Ok body
        /// status is thrown, so false can only come from an Ok response.
        /// </summary>
        public async Task<bool> SubmitFormAttachmentData (ConfigurationData configuration, FormAttachmentData formAttachmentData, CancellationToken cancellationToken)
        {
            if (!IsConnectedToServer ()) {
                throw new WorkTasksException ((int)ErrorCode.NotConnected);
            }

            try {
                WebApiHeaders webApiHeaders = WebApiCommunication.CreateWebApiHeaders (this.cryptographyProvider, configuration);

                string uriComcatenated = WebApiCommunication.BuildUrl ("/{entityname}/api/fillforms/attachments", configuration);

                // The attachment is wrapped in FormAttachmentRequestData, and ExecutePost receives
                // the wrapper, not formAttachmentData itself.
                FormAttachmentRequestData requestData = new FormAttachmentRequestData (formAttachmentData);

                var response = await WebApiCommunication.ExecutePost (
                                   new Uri (uriComcatenated), requestData, webApiHeaders, cancellationToken, persistenceProvider.GetValue ("WorkTasks_Timeout").ToIntOrDefault (60));
                if (response.IsSuccessStatusCode) {
                    var content = await WebApiCommunication.GetResponseBody (response);
                    if (string.IsNullOrEmpty (content)) {
                        throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, response);
                    }

                    var attachResource = JsonConvert.DeserializeObject<BoolResource> (content);
                    if (attachResource.StatusCode != (int)ErrorCode.Ok) {
                        throw new WorkTasksException (attachResource.StatusCode);
                    }

                    return attachResource.Result;
                } else {
                    if (response.StatusCode == HttpStatusCode.Unauthorized) {
                        var content = await WebApiCommunication.GetResponseBody (response);
                        if (!string.IsNullOrEmpty (content)) {
                            int exmStatusCode;
                            if (int.TryParse (content, out exmStatusCode)) {
                                throw new WorkTasksException (exmStatusCode);
                            }
                        }
                    }

                    if (response.StatusCode == HttpStatusCode.Forbidden) {
                        throw new WorkTasksException ((int)ErrorCode.MobileClientDisabled);
                    }

                    throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, response);
                }
            } catch (WorkTasksException) {
                throw;
            } catch (TaskCanceledException) {
                throw;
            } catch (Exception e) {
                // Not connected, remote server not found, server down and such
                throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, e.Message);
            }
        }

        /// <summary>
        /// Posts a request to start a workflow from a form and returns the ErrorDescription of an
        /// Ok response, which may be null or empty. Unlike SubmitFillForm, any non-Ok status is
        /// thrown even when a description is present.
        /// </summary>
        public async Task<string> SubmitFormInvokeWorkflowData (ConfigurationData configuration, FormInvokeWorkflowData formInvokeWorkflowData, CancellationToken cancellationToken)
        {
            if (!IsConnectedToServer ()) {
                throw new WorkTasksException ((int)ErrorCode.NotConnected);
            }

            try {
                WebApiHeaders webApiHeaders = WebApiCommunication.CreateWebApiHeaders (this.cryptographyProvider, configuration);
                string uriComcatenated = WebApiCommunication.BuildUrl ("/{entityname}/api/fillforms/invokeworkflow", configuration);

                var response = await WebApiCommunication.ExecutePost (
                                   new Uri (uriComcatenated), formInvokeWorkflowData, webApiHeaders, cancellationToken, persistenceProvider.GetValue ("WorkTasks_Timeout").ToIntOrDefault (60));
                if (response.IsSuccessStatusCode) {
                    var content = await WebApiCommunication.GetResponseBody (response);
                    if (string.IsNullOrEmpty (content)) {
                        throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, response);
                    }

                    var invokeWorkflowResource = JsonConvert.DeserializeObject<AppErrorResource> (content);
                    if (invokeWorkflowResource.StatusCode != (int)ErrorCode.Ok) {
                        throw new WorkTasksException (invokeWorkflowResource.StatusCode);
                    }

                    // On success the description field is the returned message; nothing here turns
                    // a null into an empty string.
                    return invokeWorkflowResource.ErrorDescription;
                } else {
                    if (response.StatusCode == HttpStatusCode.Unauthorized) {
                        var content = await WebApiCommunication.GetResponseBody (response);
                        if (!string.IsNullOrEmpty (content)) {
                            int exmStatusCode;
                            if (int.TryParse (content, out exmStatusCode)) {
                                throw new WorkTasksException (exmStatusCode);
                            }
                        }
                    }

                    if (response.StatusCode == HttpStatusCode.Forbidden) {
                        throw new WorkTasksException ((int)ErrorCode.MobileClientDisabled);
                    }

                    throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, response);
                }
            } catch (WorkTasksException) {
                throw;
            } catch (TaskCanceledException) {
                throw;
            } catch (Exception e) {
                // Not connected, remote server not found, server down and such
                throw new WorkTasksException ((int)ErrorCode.UnknownErrorOccured, e.Message);
            }
        }

        /// <summary>
        /// Entry point of the dispose pattern; calling it twice has no further effect, because
        /// Dispose(bool) only assigns null.
        /// </summary>
        public void Dispose ()
        {
            Dispose (true);
            // Tells the runtime not to run a finalizer for this object.
            GC.SuppressFinalize (this);
        }

        /// <summary>
        /// Reads the connected flag stored under WorkTasks_IsConnectedToServer. Convert.ToBoolean
        /// returns false for null and accepts "True" or "false" in any case, with surrounding
        /// whitespace. Other text such as "1" or "yes" throws FormatException, which callers let
        /// escape because they call this before their try blocks.
        /// </summary>
        private bool IsConnectedToServer ()
        {
            return System.Convert.ToBoolean (
                       persistenceProvider.GetValue ("WorkTasks_IsConnectedToServer"),
                       CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only the cryptography provider reference is cleared, and that provider is not disposed
        /// here; persistenceProvider stays set. A request made after Dispose passes a null provider
        /// to CreateWebApiHeaders.
        /// </summary>
        private void Dispose (bool disposing)
        {
            if (disposing) {
                this.cryptographyProvider = null;
            }
        }
    }
}
