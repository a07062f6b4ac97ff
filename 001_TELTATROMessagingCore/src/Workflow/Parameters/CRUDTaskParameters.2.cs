/*
 * Immutable inputs for a task that acts on a data list: the target data store and list, the record
 * data, whether workflow triggers are disabled, and a command name. The dictionary overload reads
 * the values by key and deserializes the Data entry from a JSON string. It then passes everything
 * to the typed overload, which validates the values and applies a default.
 */
using TELTATRO.Data.Core.Dictionaries;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace TELTATRO.Messaging.Core.Workflow.Parameters
{
    public class CRUDTaskParameters
    {
        public string CommandName { get; private set; }
        public string DataStoreName { get; private set; }
        public string DataListName { get; private set; }
        public bool DisableWorkflowTriggers { get; private set; }
        public Dictionary<string, object> Data { get; private set; }

        /// <summary>
        /// The private constructor leaves Create as the only way to build an instance, so its
        /// checks always run.
        /// </summary>
        private CRUDTaskParameters() { }

        public static CRUDTaskParameters Create(
            string commandName,
            string dataStoreName,
            string dataListName,
            bool disableWorkflowTriggers,
            Dictionary<string, object> data
        )
        {
            if (string.IsNullOrWhiteSpace(dataStoreName))
                throw new ArgumentNullException("DataStoreName");

            if (string.IsNullOrWhiteSpace(dataListName))
                throw new ArgumentNullException("DataListName");

            if (data == null)
                throw new ArgumentNullException("Data");

            // A null, empty or whitespace-only command name falls back to "Upsert".
            if (string.IsNullOrWhiteSpace(commandName))
                commandName = "Upsert";

            return new CRUDTaskParameters
            {
                CommandName = commandName,
                DataStoreName = dataStoreName,
                DataListName = dataListName,
                DisableWorkflowTriggers = disableWorkflowTriggers,
                Data = data
            };
        }

        public static CRUDTaskParameters Create(IDictionary<string, object> parameters, string commandName)
        {
            var dataStoreName = parameters.GetSafeStringValue("DataStoreName");
            var dataListName = parameters.GetSafeStringValue("DataListName");
            // A null result from the lookup means triggers stay enabled (false).
            var disableWorkflowTriggers = parameters.GetSafeBooleanValue("DisableWorkflowTriggers") ?? false;

            var dataJson = parameters.GetSafeStringValue("Data");
            // A missing or blank Data string becomes null, which the typed Create then rejects
            // with ArgumentNullException("Data"); text that is not valid JSON makes JsonConvert
            // throw instead.
            var data = string.IsNullOrWhiteSpace(dataJson) ? null : JsonConvert.DeserializeObject<Dictionary<string, object>>(dataJson);

            return Create(commandName, dataStoreName, dataListName, disableWorkflowTriggers, data);
        }
    }
}
