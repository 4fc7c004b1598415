/*
 * Tests ResumeRoutePolicy.Decide, which picks a resume route from the pending source first and
 * from the pan kind second.
 */
using AllaVel.Core.Api;
using AllaVel.Core.Support;
using Xunit;

namespace AllaVel.Tests.Core
{
    public class ResumeRoutePolicyTests
    {
        /// <summary>
        /// Share sources route by source alone, whatever the kind. An own source goes to
        /// ProviderOwn for Xunlei and to QuarkOwn for Uc.
        /// </summary>
        [Theory]
        [InlineData(PendingSource.QuarkShare, PanKind.Aliyun, ResumeRoute.QuarkShare)]
        [InlineData(PendingSource.ShareProvider, PanKind.Xunlei, ResumeRoute.ProviderShare)]
        [InlineData(PendingSource.QuarkOwn, PanKind.Xunlei, ResumeRoute.ProviderOwn)]
        [InlineData(PendingSource.QuarkOwn, PanKind.Uc, ResumeRoute.QuarkOwn)]
        public void Decide_RoutesBySourceThenKind(PendingSource source, PanKind kind, ResumeRoute expected)
        {
            Assert.Equal(expected, ResumeRoutePolicy.Decide(source, kind));
        }

        [Fact]
        public void Decide_StoredNumberOutsideEnum_FallsToQuarkOwn()
        {
            // Decide also accepts a raw stored number. 42 matches no kind and falls back to
            // QuarkOwn, while 2 routes like a provider kind.
            Assert.Equal(ResumeRoute.QuarkOwn, ResumeRoutePolicy.Decide(PendingSource.QuarkOwn, 42));
            Assert.Equal(ResumeRoute.ProviderOwn, ResumeRoutePolicy.Decide(PendingSource.QuarkOwn, 2));
        }
    }
}
