using System;
using System.Threading;
using AllaVel.Core.Support;
using AllaVel.Stubs;

namespace AllaVel.Tests
{
    /// <summary>The one stand-in server of the test run; starting it points the clients at it.</summary>
    public static class StandIn
    {
        private static readonly Lazy<StandInServer> Instance = new Lazy<StandInServer>(() =>
        {
            var s = StandInServer.StartAsync().GetAwaiter().GetResult();
            Environment.SetEnvironmentVariable(ServiceHost.StubBaseVariable, s.BaseUrl);
            return s;
        }, LazyThreadSafetyMode.ExecutionAndPublication);

        public static StandInServer Server => Instance.Value;

        /// <summary>Random bytes, the same for the same seed.</summary>
        public static byte[] Generate(int length, int seed = 1)
        {
            var data = new byte[length];
            new Random(seed).NextBytes(data);
            return data;
        }
    }
}
