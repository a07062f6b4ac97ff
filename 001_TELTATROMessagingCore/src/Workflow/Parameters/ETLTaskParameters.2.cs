/*
 * Immutable inputs for an ETL job task: the job and compensating job names, job arguments, the
 * target and secondary data stores, optional day offsets, a delete-before-insert switch, and
 * notification texts for start, success and failure. The dictionary overload reads each value by
 * key and forwards it to the typed Create. The typed Create requires only a non-blank job name.
 */
using TELTATRO.Data.Core.Dictionaries;
using System;
using System.Collections.Generic;

namespace TELTATRO.Messaging.Core.Workflow.Parameters
{
    public class ETLTaskParameters
    {
        public string JobName { get; private set; }
        public string CompensatingJobName { get; private set; }
        public string[] JobArgs { get; private set; }
        public string DataStoreName { get; private set; }
        public bool DeleteRecordsFirstBeforeInsert { get; private set; }
        public int? StartOffsetDays { get; private set; }
        public int? EndOffsetDays { get; private set; }
        public string SecondaryDataStoreName { get; private set; }
        public string NotificationMessageOnStart { get; private set; }
        public string NotificationMessageOnSuccess { get; private set; }
        public string NotificationMessageOnFailure { get; private set; }

        private ETLTaskParameters() { }

        /// <summary>
        /// When the optional arguments are omitted, the task gets no job arguments, no delete
        /// before insert, no offsets, no secondary store and empty notification messages. The
        /// dictionary overload passes on whatever GetSafeStringValue returns for the messages, so
        /// the "" defaults apply only to direct callers who leave those arguments out.
        /// </summary>
        public static ETLTaskParameters Create(
            string jobName,
            string compensatingJobName,
            string dataStoreName,
            string[] jobArgs = null,
            bool deleteRecordsFirstBeforeInsert = false,
            int? startOffsetDays = null,
            int? endOffsetDays = null,
            string secondaryDataStoreName = null,
            string notificationMessageOnStart = "",
            string notificationMessageOnSuccess = "",
            string notificationMessageOnFailure = ""
        )
        {
            // Only JobName is checked. A null or blank DataStoreName is accepted as is, and so is
            // a start offset larger than the end offset.
            if (string.IsNullOrWhiteSpace(jobName))
                throw new ArgumentNullException("JobName");


            return new ETLTaskParameters
            {
                JobName = jobName,
                CompensatingJobName = compensatingJobName,
                JobArgs = jobArgs,
                DataStoreName = dataStoreName,
                DeleteRecordsFirstBeforeInsert = deleteRecordsFirstBeforeInsert,
                StartOffsetDays = startOffsetDays,
                EndOffsetDays = endOffsetDays,
                SecondaryDataStoreName = secondaryDataStoreName,
                NotificationMessageOnStart = notificationMessageOnStart,
                NotificationMessageOnSuccess = notificationMessageOnSuccess,
                NotificationMessageOnFailure = notificationMessageOnFailure
            };
        }


        public static ETLTaskParameters Create(IDictionary<string, object> parameters)
        {
            var jobName = parameters.GetSafeStringValue("JobName");
            var compensatingJobName = parameters.GetSafeStringValue("CompensatingJobName");
            var jobArgs = parameters.GetSafeObjectValue<string[]>("JobArgs");
            var dataStoreName = parameters.GetSafeStringValue("DataStoreName");
            
            // A null lookup result means no records are deleted before the insert.
            var deleteRecordsFirstBeforeInsert = parameters.GetSafeBooleanValue("DeleteRecordsFirstBeforeInsert") ?? false;
            // The nullable reads keep an absent offset as null rather than turning it into 0.
            var startOffsetDays = parameters.GetSafeIntValueNullable("StartOffsetDays");
            var endOffsetDays = parameters.GetSafeIntValueNullable("EndOffsetDays");
            var secondaryDataStoreName = parameters.GetSafeStringValue("SecondaryDataStoreName");
            var notificationMessageOnStart = parameters.GetSafeStringValue("NotificationMessageOnStart");
            var notificationMessageOnSuccess = parameters.GetSafeStringValue("NotificationMessageOnSuccess");
            var notificationMessageOnFailure = parameters.GetSafeStringValue("NotificationMessageOnFailure");

            return Create(
                jobName,
                compensatingJobName,
                dataStoreName,
                jobArgs,
                deleteRecordsFirstBeforeInsert,
                startOffsetDays,
                endOffsetDays,
                secondaryDataStoreName,
                notificationMessageOnStart,
                notificationMessageOnSuccess,
                notificationMessageOnFailure
            );
        }
    }
}
