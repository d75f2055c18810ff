/*
 * Returns local and UTC system time and DateTime.MaxValue through an interface, giving callers an
 * injectable clock in place of static properties.
 */
using System;
using Mivolin.Application.Common.Interfaces;

namespace Mivolin.Infrastructure.Services;

internal class DateTimeService : IDateTimeService
{
    /// <inheritdoc cref="IDateTimeService.Now"/>
    public DateTime Now => DateTime.Now;

    /// <inheritdoc cref="IDateTimeService.UtcNow"/>
    public DateTime UtcNow => DateTime.UtcNow;

    /// <inheritdoc cref="IDateTimeService.MaxValue"/>
    public DateTime MaxValue => DateTime.MaxValue;
}
