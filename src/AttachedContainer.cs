namespace Quadenix.Bootstrapper;

using System;

/// <summary>
/// The id compare is ordinal, so case must match exactly; a null id never matches.
/// </summary>
public static class AttachedContainerAcquire
{
	/// <summary>
	/// Match by container id, not display name.
	/// </summary>
	public static bool ShouldExtractFromHandle(string packageOrContainerId) =>
		string.Equals(packageOrContainerId, BundleSourcePath.AttachedContainerId, StringComparison.Ordinal);
}

/// <summary>
/// Single attached-container retry: returns true only when nothing was found locally, the retry budget
/// is not used up, and the current source differs from the bound source.
/// </summary>
public static class AttachedContainerRetry
{
	/// <summary>
	/// Number of additional resolve attempts allowed.
	/// </summary>
	public const int MaxResolveRetries = 1;

	public static bool ShouldRetryResolve(
		bool foundLocal,
		int retriesAlready,
		string? currentSource = null,
		string? boundSource = null)
	{
		// MaxResolveRetries is 1, so only a first call with retriesAlready 0 can pass; negative
		// counts also pass.
		if (foundLocal || retriesAlready >= MaxResolveRetries)
		{
			return false;
		}

		// Without source info: do not retry.
		if (string.IsNullOrWhiteSpace(currentSource) || string.IsNullOrWhiteSpace(boundSource))
		{
			return false;
		}

		// Same source as the prior attempt: skip retry, the bound path is unchanged.
		if (string.Equals(currentSource, boundSource, StringComparison.OrdinalIgnoreCase))
		{
			// Paths differing only in letter case count as the same source and get no retry.
			return false;
		}

		return true;
	}
}
