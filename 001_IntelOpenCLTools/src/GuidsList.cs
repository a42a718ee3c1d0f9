using System;

namespace Intel.OpenCL.Tools
{
    /// <summary>
    /// The command set's Guid must match guidOclDbgCmdSet in the command table (.vsct).
    /// </summary>
    public static class GuidsList
    {
        public static readonly Guid guidOclDbgCmdSet = new Guid("b0cc4586-f61f-410b-a2ab-36ee8c540df7");
    }
}
