namespace EvteTo.Hub.SfdAgent.Common
{
    public static class SfdConstants
    {
        /// <summary>
        /// The policies of the agent; their names belong to the larger program.
        /// </summary>
        public enum PolicyNames
        {
        }
    }
}
