/*
 * Windows job-object message codes, sent through an I/O completion port, kept as uint constants
 * for comparison against the completion key's message value.
 */
namespace EvteTo.Hub.SfdAgent.Interop.Windows
{
    public static class CompletionPortMessages
    {
        public const uint 
            JOB_OBJECT_MSG_END_OF_JOB_TIME = 1, 
            JOB_OBJECT_MSG_END_OF_PROCESS_TIME = 2, 
            JOB_OBJECT_MSG_ACTIVE_PROCESS_LIMIT = 3, 
            JOB_OBJECT_MSG_ACTIVE_PROCESS_ZERO = 4,
            JOB_OBJECT_MSG_NEW_PROCESS = 6,
            JOB_OBJECT_MSG_EXIT_PROCESS = 7,
            JOB_OBJECT_MSG_ABNORMAL_EXIT_PROCESS = 8,
            JOB_OBJECT_MSG_PROCESS_MEMORY_LIMIT = 9,
            JOB_OBJECT_MSG_JOB_MEMORY_LIMIT = 10,
            JOB_OBJECT_MSG_NOTIFICATION_LIMIT = 11,
            JOB_OBJECT_MSG_JOB_CYCLE_TIME_LIMIT = 12,
            JOB_OBJECT_MSG_SILO_TERMINATED = 13;
    }
}
