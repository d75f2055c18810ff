using System;

namespace Mivolin.Application.Common.Interfaces;

/// <summary>
/// The clock, as <see cref="DateTimeOffset"/>.
/// </summary>
public interface IDateTimeOffsetService
{
    /// <summary>
    /// The local date and time with its offset.
    /// </summary>
    DateTimeOffset Now { get; }

    /// <summary>
    /// The date and time in UTC.
    /// </summary>
    DateTimeOffset UtcNow { get; }

    /// <summary>
    /// The largest date and time.
    /// </summary>
    DateTimeOffset MaxValue { get; }
}
