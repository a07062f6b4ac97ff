/*
 * Describes an ETL job run: the job and its compensating job, arguments, target data stores, a
 * delete-before-insert flag, an optional day-offset window and three notification messages. The
 * typed Create checks only the job name and stores everything else as given. The dictionary
 * overload reads every value under its property name and forwards it, so both paths end at the
 * same check.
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
        /// <summary>
        /// May be null, since both Create paths pass the arguments through without a default array.
        /// </summary>
        public string[] JobArgs { get; private set; }
        /// <summary>
        /// Unlike the CRUD parameters, the store name is not required here and may be null or
        /// blank.
        /// </summary>
        public string DataStoreName { get; private set; }
        public bool DeleteRecordsFirstBeforeInsert { get; private set; }
        /// <summary>
        /// The two offsets are nullable, so "not given" stays distinct from an offset of 0. The
        /// class itself does not check that the start offset comes before the end offset.
        /// </summary>
        public int? StartOffsetDays { get; private set; }
        public int? EndOffsetDays { get; private set; }

        /// <summary>
        /// In case of something such as Cosmos's Graph data, a second store is used. Place it here to
        /// handle transfers of non-vertex and non-edge data to a store different from what's
        /// in 'DataStoreName' which might be Vertex or Edge related
        /// </summary>
        public string SecondaryDataStoreName { get; private set; }

        /// <summary>
        /// The three notification strings line up with the properties of the same names on
        /// WorkflowTask.
        /// </summary>
        public string NotificationMessageOnStart { get; private set; }
        public string NotificationMessageOnSuccess { get; private set; }
        public string NotificationMessageOnFailure { get; private set; }

        private ETLTaskParameters()
        { }

        /// <summary>
        /// Only the job name is required. All the other values, including a missing compensating
        /// job, are accepted as passed.
        /// </summary>
        public static ETLTaskParameters Create(string jobName,
            string compensatingJobName,
            string dataStoreName,
            string[] jobArgs = null,
            bool deleteRecordsFirstBeforeInsert = false,
            int? startOffsetDays = null, int? endOffsetDays = null,
            string secondaryDataStoreName = null,
            string notificationMessageOnStart = "",
            string notificationMessageOnSuccess = "",
            string notificationMessageOnFailure = "")
        {
            if (string.IsNullOrWhiteSpace(jobName))
            {
                // The exception is named after the JobName property, which is also the dictionary
                // key read by the other overload.
                throw new ArgumentNullException(nameof(JobName));
            }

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
            string jobName = parameters.GetSafeStringValue(nameof(JobName));
            string compensatingJobName = parameters.GetSafeStringValue(nameof(CompensatingJobName));
            // Job arguments are read as a whole string array under the "JobArgs" key rather than
            // as a delimited string.
            string[] jobArgs = parameters.GetSafeObjectValue<string[]>(nameof(JobArgs), false);
            string dataStoreName = parameters.GetSafeStringValue(nameof(DataStoreName));
            // When the flag is absent, the nullable result falls back to false through
            // default(bool).
            bool deleteRecordsFirstBeforeInsert = parameters.GetSafeBooleanValue(nameof(DeleteRecordsFirstBeforeInsert), false) ?? default;
            // Reading the offsets as nullable ints keeps an absent key apart from a stored 0.
            int? startOffsetDays = parameters.GetSafeIntValueNullable(nameof(StartOffsetDays), false);
            int? endOffsetDays = parameters.GetSafeIntValueNullable(nameof(EndOffsetDays), false);
            string secondaryDataStoreName = parameters.GetSafeStringValue(nameof(SecondaryDataStoreName));
            string notificationMessageOnStart = parameters.GetSafeStringValue(nameof(NotificationMessageOnStart));
            string notificationMessageOnSuccess = parameters.GetSafeStringValue(nameof(NotificationMessageOnSuccess));
            string notificationMessageOnFailure = parameters.GetSafeStringValue(nameof(NotificationMessageOnFailure));

            // The arguments are passed by position in the same order as the typed Create's
            // parameters. Adding or reordering parameters there means updating this call to match.
            return Create(jobName,
                compensatingJobName,
                dataStoreName,
                jobArgs,
                deleteRecordsFirstBeforeInsert,
                startOffsetDays, endOffsetDays,
                secondaryDataStoreName,
                notificationMessageOnStart,
                notificationMessageOnSuccess,
                notificationMessageOnFailure);
        }
    }
}
