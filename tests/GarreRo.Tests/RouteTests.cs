using System;
using System.Collections.Generic;
using Xunit;

namespace GarreRo.Tests
{
    // Ping Boost's and Route Lab's verdicts: the rules that turn measurements into advice.
    public class RouteTests
    {
        static PingStats Stats(double avg, double jitter = 1, double loss = 0)
        {
            return new PingStats { Avg = avg, Min = avg, Jitter = jitter, Loss = loss };
        }
        static BoostResult Boost(PingStats direct, params double[] relayTotals)
        {
            var r = new BoostResult { Direct = direct };
            foreach (var t in relayTotals)
                r.Rows.Add(new BoostRow { Relay = PingBoost.Sites[0], ToRelay = t < 0 ? -1 : t - 2, RelayToServer = t < 0 ? -1 : 0 });
            return r;
        }

        [Fact]
        public void DistanceEstimateFollowsTheFibreModel()
        {
            Assert.Equal(2.0, PingBoost.Estimate(30));
            // 1000 km gives 17 ms and 6000 km gives 97 ms, which is 16 ms more per extra 1000 km.
            Assert.Equal(17.0, PingBoost.Estimate(1000), 6);
            Assert.Equal(97.0, PingBoost.Estimate(6000), 6);
        }

        [Fact]
        public void PingBoostVerdicts()
        {
            // 80 down to 49 saves 31 ms, about 39%.
            Assert.StartsWith("Ping Boost would likely help", PingBoost.Verdict(Boost(Stats(80), 49)));
            // 25 ms off 300 ms is only 8%: not "likely".
            Assert.StartsWith("Ping Boost might help a little", PingBoost.Verdict(Boost(Stats(300), 275)));
            // The same 2 ms gain as the next line. The 12 ms jitter is what changes the advice.
            Assert.StartsWith("Your ping is already close", PingBoost.Verdict(Boost(Stats(40, 12), 38)));
            Assert.StartsWith("Your direct route is already good", PingBoost.Verdict(Boost(Stats(40), 38)));
            Assert.StartsWith("The server didn't answer", PingBoost.Verdict(Boost(Stats(-1), 50)));
            Assert.StartsWith("Neither the server", PingBoost.Verdict(Boost(Stats(-1), -1)));
            Assert.StartsWith("Couldn't reach any data centre", PingBoost.Verdict(Boost(Stats(40), -1)));
        }

        static RouteResult Route(string name, double avg, double jitter = 1, double loss = 0)
        {
            return new RouteResult { Route = name, Stats = Stats(avg, jitter, loss), Time = DateTime.Now };
        }

        [Fact]
        public void RouteLabVerdicts()
        {
            Assert.StartsWith("No route reached", RouteLab.Verdict(new List<RouteResult> { Route("Direct", -1) }));
            Assert.StartsWith("Direct averages", RouteLab.Verdict(new List<RouteResult> { Route("Direct", 40), Route("WARP", -1) }));
            Assert.StartsWith("Direct is the best route: 20 ms faster than WARP",
                RouteLab.Verdict(new List<RouteResult> { Route("WARP", 60), Route("Direct", 40) }));
            Assert.StartsWith("WARP is 20 ms faster than your direct route",
                RouteLab.Verdict(new List<RouteResult> { Route("Direct", 60), Route("WARP", 40) }));
            // A 2 ms gain with no less loss is a tie, and a tie favours direct.
            Assert.StartsWith("Routes are about equal",
                RouteLab.Verdict(new List<RouteResult> { Route("Direct", 42), Route("WARP", 40) }));
            // Without a Direct row, the verdict can only rank the routes that were measured.
            Assert.StartsWith("WARP is the best route measured so far",
                RouteLab.Verdict(new List<RouteResult> { Route("WARP", 40), Route("Proton", 50) }));
        }

        [Fact]
        public void RouteScorePenalisesJitterAndLossAndSortsDeadRoutesLast()
        {
            Assert.True(Route("a", 40, 1, 0).Score < Route("b", 40, 10, 0).Score);
            Assert.True(Route("a", 40, 1, 0).Score < Route("b", 40, 1, 5).Score);
            // A lower score is better, and a dead route scores worse than any live one, however
            // slow.
            Assert.True(Route("a", 500, 50, 50).Score < Route("dead", -1).Score);
        }
    }
}
