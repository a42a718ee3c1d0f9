namespace Intel.OpenCL.Tools
{
    /// <summary>
    /// State shared by the debugger callback and the thread that waits for OpenCL.
    /// </summary>
    public static class Global
    {
        /// <summary>
        /// The PID of the one process being followed; 0 when none is.
        /// </summary>
        public static int debugedProcessPID;
    }
}
