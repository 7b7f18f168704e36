using System;
using System.Threading;
using System.Threading.Tasks;
using CsVideoRx;
using Xunit;

// The native library is one per process: Initialize, run by every new client, clears its table.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CsVideoRx.Tests
{
    internal class TestHost : CsSignalRVideoRxClient
    {
        public TestHost() : base(16)
        {
        }

        /// <summary>
        /// The last frame is eleven minutes old, and the timeout timer ticks every 50 ms.
        /// </summary>
        public void AgeLastFrame()
        {
            _lastVideoRxTime = DateTime.UtcNow.AddMinutes(-11);
            _timerTimeoutVideoRx.Interval = 50;
        }
    }

    internal static class TestSupport
    {
        /// <summary>
        /// A client as a host creates it; its finalizer would terminate the native library that
        /// the tests after it still use.
        /// </summary>
        public static TestHost NewClient()
        {
            var client = new TestHost();
            GC.SuppressFinalize(client);
            return client;
        }

        public static T Wait<T>(TaskCompletionSource<T> result)
        {
            Assert.True(result.Task.Wait(5000), "timed out");
            return result.Task.Result;
        }

        public static void WaitUntil(Func<bool> condition)
        {
            for (int n = 0; n < 200 && !condition(); n++)
            {
                Thread.Sleep(50);
            }
            Assert.True(condition(), "timed out");
        }
    }
}
