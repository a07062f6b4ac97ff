namespace TELTATRO.Messaging.SagaExecutionCoordinator.Configuration
{
    /// <summary>
    /// The coordinator's own settings, which a host hands in; nothing here reads them through this contract.
    /// </summary>
    public interface IAppConfiguration
    {
    }
}
