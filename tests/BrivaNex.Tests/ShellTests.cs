using System.Collections.Generic;
using BrivaNex.Events;
using BrivaNex.Services;
using Xunit;

namespace BrivaNex.Tests;

public class ShellTests
{
    [Fact]
    public void EventAggregatorDeliversToSubscribersOfTheTypeUntilTheyUnsubscribe()
    {
        var aggregator = new EventAggregator();
        var charts = new List<string>();
        var opened = new List<string>();
        void OnChart(RequestChartEvent e) => charts.Add(e.Symbol);
        aggregator.Subscribe<RequestChartEvent>(OnChart);
        aggregator.Subscribe<ChartOpenedEvent>(e => opened.Add(e.Symbol));

        aggregator.Publish(new RequestChartEvent { Symbol = "INFY", Timeframe = "EOD" });
        aggregator.Unsubscribe<RequestChartEvent>(OnChart);
        aggregator.Publish(new RequestChartEvent { Symbol = "TCS", Timeframe = "EOD" });

        Assert.Equal(new[] { "INFY" }, charts);
        Assert.Empty(opened);
    }
}
