/*
 * Exposes local and UTC system time and DateTimeOffset.MaxValue through an interface, so callers
 * can depend on an injectable time source instead of static properties.
 */
using System;
using Mivolin.Application.Common.Interfaces;

namespace Mivolin.Infrastructure.Services;

internal class DateTimeOffsetService : IDateTimeOffsetService
{
    /// <inheritdoc cref="IDateTimeOffsetService.Now"/>
    public DateTimeOffset Now => DateTimeOffset.Now;

    /// <inheritdoc cref="IDateTimeOffsetService.UtcNow"/>
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;

    /// <inheritdoc cref="IDateTimeOffsetService.MaxValue"/>
    public DateTimeOffset MaxValue => DateTimeOffset.MaxValue;
}
