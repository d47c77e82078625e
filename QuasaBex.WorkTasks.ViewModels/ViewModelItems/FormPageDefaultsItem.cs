/*
 * Copies a form's page-wide defaults into an item serialized as JSON. These are the culture,
 * locale strings, lookup timeout, server time offset, theme path and user identifiers.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

using Newtonsoft.Json;

using QuasaBex.WorkTasks.Interfaces.DataObjects;

namespace QuasaBex.WorkTasks.ViewModels.ViewModelItems
{
    public class FormPageDefaultsItem
    {
        public FormPageDefaultsItem(FormPageDefaultsData formPageDefaultsData)
        {
            if (formPageDefaultsData == null)
            {
                throw new ArgumentNullException("formPageDefaultsData");
            }

            this.Culture = formPageDefaultsData.Culture;
            // The dictionary is assigned by reference, so the record and this item share one
            // instance, and changes through either are seen by both.
            this.Locales = formPageDefaultsData.Locales;
            this.LookupTimeout = formPageDefaultsData.LookupTimeout;
            // The offset stays a string and is not parsed here.
            this.ServerTimeOffset = formPageDefaultsData.ServerTimeOffset;
            this.ThemePath = formPageDefaultsData.ThemePath;
            this.VirtualActorId = formPageDefaultsData.VirtualActorId;
            this.UserId = formPageDefaultsData.UserId;
        }

        public string Culture { get; internal set; }
        
        public Dictionary<string, string> Locales { get; internal set; }

        public int LookupTimeout { get; internal set; }

        public string ServerTimeOffset { get; internal set; }

        public string ThemePath { get; internal set; }

        public Guid VirtualActorId { get; internal set; }

        public string UserId { get; internal set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
