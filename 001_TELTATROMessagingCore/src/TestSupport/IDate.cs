using System;

namespace TELTATRO.Messaging.Core.TestSupport;

/// <summary>
///    Provides the current date/time as a seam for deterministic code. Production code depends on this
///    abstraction instead of calling DateTime.UtcNow / DateTime.Now directly, so callers using it react to real
///    time with no behavioral change, while tests can supply a controllable clock. A seam that does not exist
///    where the code has always read the system clock, so the consumers of this interface are harness and
///    test-support code, not API surface.
/// </summary>
public interface IDate
{
   /// <summary>
   /// Tests can return a fixed value here, so time-dependent results repeat exactly.
   /// </summary>
   DateTime UtcNow { get; }
}
