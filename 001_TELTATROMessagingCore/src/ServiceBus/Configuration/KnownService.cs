using System.Diagnostics.CodeAnalysis;

namespace TELTATRO.Messaging.Core.ServiceBus.Configuration;

/// <summary>
/// Definition of the logical service bus queues.
/// The application setting must exist for each known service, e.g. "SB_QUEUE_WORKFLOWENGINE".
/// </summary>
[SuppressMessage("ReSharper", "InconsistentNaming")]
public enum KnownService
{
   /// <summary>
   /// Unknown is zero, so an unset value reads as Unknown; builder strategies use it when they
   /// expect a complete model.
   /// </summary>
   Unknown = 0,
   /// <summary>
   /// Members after Unknown take implicit numbers in order. Add new ones only at the end, so
   /// numbers already saved or sent keep their meaning.
   /// </summary>
   Custom,
   /// <summary>
   ///Communication Service sends emails and SMS messages to end-users through third-party communication gateways.
   /// </summary>
   Communication,
   /// <summary>
   /// DocumentBuilder produces documents that require configured templates.
   /// </summary>
   DocumentBuilder,
   /// <summary>
   /// UserNotification sends in-system messages to other users.
   /// </summary>
   UserNotification,
   /// <summary>
   /// ETLRunner processes cross-database and cross-instance data transfers.
   /// </summary>
   ETLRunner,
   /// <summary>
   /// WorkflowEngine is the handle-message-type non-HTTP worker
   /// </summary>
   WorkflowEngine,
   ProcessManager,
   CRUD,
   /// <summary>
   /// Web application deployed by TELTATRO.
   /// </summary>
   Shell,
   /// <summary>
   /// Identical in function to ProcessManager, but on its own queue.
   /// </summary>
   SagaExecutionCoordinator,
   /// <summary>
   /// Used for running integration tests.  Only service in production thats purpose it to support developers.
   /// </summary>
   IntegrationTest,
   DocumentApprover,
   Tenancy,
   AccountManagement,
   MessageExchange,
   EventGridMessageExchange,
   NotificationChannel,
   UploadChannelCollaboration,
   RetiredRecordDecade,
   WorkflowCoordinator,
   WorkflowEventPublisher,
   DataDistributor,
   Manager,
   AuxilliaryWorkflowManager,
}
