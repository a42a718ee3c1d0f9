using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using Intel.OpenCL.Tools;
using VisualStudioStandIn;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Sites both packages in the Visual Studio stand-in once, on one thread that then runs every
    /// test's calls: siting makes that thread the SDK's UI thread.
    /// </summary>
    public class VisualStudioFixture
    {
        readonly BlockingCollection<Action> calls = new BlockingCollection<Action>();
        public VisualStudio VS;
        public OCLDebugEnginePackage Engine;

        public VisualStudioFixture()
        {
            Thread thread = new Thread(() =>
            {
                foreach (Action call in calls.GetConsumingEnumerable())
                    call();
            });
            thread.IsBackground = true;
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            Invoke(() =>
            {
                VS = new VisualStudio();
                VS.Load<OCLDbgConfigPackage>();
                Engine = VS.Load<OCLDebugEnginePackage>();
            });
        }

        public void Invoke(Action action)
        {
            ExceptionDispatchInfo error = null;
            using (ManualResetEventSlim done = new ManualResetEventSlim())
            {
                calls.Add(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (Exception e)
                    {
                        error = ExceptionDispatchInfo.Capture(e);
                    }
                    done.Set();
                });
                done.Wait();
            }
            if (error != null)
                error.Throw();
        }
    }

    [CollectionDefinition("Visual Studio")]
    public class VisualStudioCollection : ICollectionFixture<VisualStudioFixture>
    {
    }
}
