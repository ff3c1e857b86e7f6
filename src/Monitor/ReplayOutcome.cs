/*
 * Result of a replay pass; the credential replay loop retries only after TransientFailure.
 */
namespace Monitor;

internal enum ReplayOutcome { Completed, Deferred, TransientFailure }
