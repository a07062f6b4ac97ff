/*
 * A workflow task aimed at a data list in a named data store, with a record payload. The caller
 * chooses the handling service rather than the class fixing it, and only Data stays settable after
 * construction.
 */
using TELTATRO.Messaging.Core.ServiceBus.Configuration;
using System.Collections.Generic;

namespace TELTATRO.Messaging.Core.Workflow.Tasks
{
    public class WorkflowDataListTask : WorkflowTask
    {
        public string DataStoreName { get;  }
        public string DataListName { get;  }
        public bool DisableWorkflowTriggers { get;  }
        public IDictionary<string, object> Data { get; set; }

        public WorkflowDataListTask(KnownService handledByKnownService, string commandName, string dataStoreName,
            string dataListName, bool disableWorkflowTriggers, IDictionary<string, object> data)
            : base(handledByKnownService, commandName)
        {
            Data = data;
            DataStoreName = dataStoreName;
            DataListName = dataListName;
            DisableWorkflowTriggers = disableWorkflowTriggers;
        }
    }
}
