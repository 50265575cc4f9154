using System;

namespace eInvoice.Connector.GnuCash.Utilities;

/// <summary>
/// Produces 32 lowercase hex characters: the default dashed GUID text with its four dashes removed.
/// </summary>
public static class GuidGenerator
{
	/// <summary>
	/// Generates a GUID without dashes, compatible with GnuCash's SQLite format.
	/// </summary>
	public static string CreateGuid() => Guid.NewGuid().ToString().Replace("-", "");
}
