/*
 * Settings for how often a service runs, the age in days of saga records to delete, and a
 * unit-test flag.
 */
namespace TELTATRO.Messaging.SagaExecutionCoordinator.Configuration
{
    internal class OldSagaDeletionServiceOptions
    {
        public int ServiceExecutionFrequencyInMinutes { get; set; }

        public int DeleteSagaRecordsOlderThanInDays { get; set; }

        public bool IsInUnitTestMode { get; set; }
    }
}
