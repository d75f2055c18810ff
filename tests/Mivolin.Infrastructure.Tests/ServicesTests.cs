/*
 * Resolves the clock, id and product-flow services from one provider built for each test instance.
 * It checks the clocks against the system clock and checks that ids are distinct. It also checks
 * that publishing returns to the caller even when an event can't be built.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;
using Mivolin.Application.Common.Interfaces;
using Mivolin.Infrastructure;
using Xunit;

namespace Mivolin.Infrastructure.Tests;

/// <summary>
/// The clock, id and product-flow jobs, resolved as a caller registers them.
/// </summary>
public class ServicesTests
{
    private readonly ServiceProvider provider = new ServiceCollection()
        .AddDateTimeServices()
        .AddGuidServices()
        .AddProductFlowService()
        .BuildServiceProvider();

    [Fact]
    public void ClocksTellTheCurrentTime()
    {
        var clock = provider.GetRequiredService<IDateTimeService>();
        var offsetClock = provider.GetRequiredService<IDateTimeOffsetService>();
        // before is read ahead of the service clock, so a correct UtcNow falls between it and the
        // reading taken after.
        var before = DateTime.UtcNow;

        Assert.InRange(clock.UtcNow, before, DateTime.UtcNow);
        Assert.Equal(DateTimeKind.Local, clock.Now.Kind);
        Assert.Equal(DateTime.MaxValue, clock.MaxValue);
        Assert.InRange(offsetClock.UtcNow, before, DateTimeOffset.UtcNow);
        // The offset must equal the local zone's offset at that same instant, so the check holds
        // on either side of a daylight-saving change.
        Assert.Equal(TimeZoneInfo.Local.GetUtcOffset(offsetClock.Now), offsetClock.Now.Offset);
        Assert.Equal(DateTimeOffset.MaxValue, offsetClock.MaxValue);
    }

    [Fact]
    public void NewGuidGivesADifferentIdEachTime()
    {
        var guids = provider.GetRequiredService<IGuidService>();

        var first = guids.NewGuid();

        Assert.NotEqual(Guid.Empty, first);
        // A second call must give a different id than the first.
        Assert.NotEqual(first, guids.NewGuid());
    }

    [Fact]
    public void PublishNeverFailsTheCaller()
    {
        var productFlow = provider.GetRequiredService<IProductFlowService>();

        // The test passes only if neither Publish call throws, whether or not the event is sent.
        productFlow.Publish("order-1", Guid.NewGuid(), "Product", "ProductCreated", true, new Dictionary<string, object> { ["Price"] = 10 });
        // A fixed key in extraData is a duplicate: the event is dropped, the caller goes on.
        productFlow.Publish("order-2", Guid.NewGuid(), "Product", "ProductCreated", false, new Dictionary<string, object> { ["Id"] = "clash" });
    }
}
