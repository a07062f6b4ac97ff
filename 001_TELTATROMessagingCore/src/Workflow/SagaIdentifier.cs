/*
 * Holds a saga instance's Guid and optional tenant code, settable after parameterless
 * construction.
 */
namespace TELTATRO.Messaging.Core.Workflow;

public class SagaIdentifier
{
  public Guid InstanceID { get; set; }
  public string? TenantCode { get; set; }

  public SagaIdentifier()
  {
  }

  public SagaIdentifier(Guid instanceID, string? tenantCode)
  {
    InstanceID = instanceID;
    TenantCode = tenantCode;
  }
}
