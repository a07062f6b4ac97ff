/*
 * Pairs a saga instance GUID with a tenant code, filled in through either constructor or the
 * settable properties.
 */
using System;

namespace TELTATRO.Messaging.Core.Workflow;

public class SagaIdentifier
{
    public Guid InstanceID { get; set; }
    public string TenantCode { get; set; }

    /// <summary>
    /// Leaves InstanceID as Guid.Empty and TenantCode null until the properties are assigned.
    /// </summary>
    public SagaIdentifier()
    {
    }

    public SagaIdentifier(Guid instanceID, string tenantCode)
    {
        InstanceID = instanceID;
        TenantCode = tenantCode;
    }
}
