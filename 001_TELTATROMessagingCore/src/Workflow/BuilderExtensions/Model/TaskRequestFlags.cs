using System;

namespace TELTATRO.Messaging.Core.Workflow.BuilderExtensions.Model;

/// <summary>
/// Legacy. Convert to metadata.
/// </summary>
[Flags]
public enum TaskRequestFlags
{
   /// <summary>
   /// With [Flags] and None as zero, test a flag with HasFlag or bitwise AND, and give new flags
   /// powers of two.
   /// </summary>
   None = 0,
   /// <summary>
   /// Check the 'payload' for 'arguments' and for 'overrides' sub-objects.  If they exists, then parse them
   /// for database connection components + credentials + options and inject into the 'parameters' section.
   /// This is so that sensitive credential info can live outside of the 'parameters' and easily be redacted from
   /// any outputs.
   /// </summary>
   AddDatabaseConnectionComponentsToParameters = 1,
}
