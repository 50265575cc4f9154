using System;

namespace eInvoice.Connector.GnuCash.Utilities;

public static class DateTimeHelper
{
	/// <summary>
	/// Converts a DateTime to a GnuCash-compatible date string
	/// </summary>
	/// <returns>string</returns>
	public static string ConvertToGnuCashDate(DateTime dateTime)
	{
		// GnuCash expects UTC date-strings. Convert local times to UTC.
		return dateTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss");
	}

	/// <summary>
	/// Parses yyyy, yyyyMM or yyyyMMdd into a range of local times.
	/// An empty string gives an open range from MinValue to MaxValue.
	/// E.g.: 202504 gives the whole of April 2025.
	/// </summary>
	public static bool ParseDateReturnLocalTime(
		string yearMonthDay,
		out DateTime dtMin,
		out DateTime dtMax,
		out string error)
	{
		dtMin = DateTime.MinValue;
		dtMax = DateTime.MaxValue;
		// error is meaningful only when false is returned.
		error = null!;

		string str = yearMonthDay ?? string.Empty;
		int actualLength = str.Length;
		if (actualLength > 8)
		{
			error = "Date string too long " + yearMonthDay;
			return false;
		}
		// Lengths 5 and 7 would leave half a month or day. Lengths 1 to 3 are rejected further
		// down.
		if (actualLength == 5 || actualLength == 7)
		{
			error = "Incomplete month or day " + yearMonthDay;
			return false;
		}

		// Out-of-range parts such as month 13 or day 32 throw in the DateTime constructor and come
		// back as the error text.
		try
		{
			// Process depending on the number of characters...
			if (actualLength > 3)
			{
				if (!int.TryParse(str.Substring(0, 4), out int year))
				{
					error = "Invalid year " + yearMonthDay;
					return false;
				}

				if (actualLength > 5)
				{
					if (!int.TryParse(str.Substring(4, 2), out int month))
					{
						error = "Invalid month " + yearMonthDay;
						return false;
					}

					if (actualLength > 7)
					{
						if (!int.TryParse(str.Substring(6, 2), out int day))
						{
							error = "Invalid day " + yearMonthDay;
							return false;
						}

						dtMin = new DateTime(year, month, day);
						// The range ends at the last millisecond of the day: 20250430 gives
						// 00:00:00.000 to 23:59:59.999.
						dtMax = new DateTime(year, month, day) + TimeSpan.FromHours(24) - TimeSpan.FromMilliseconds(1);
					}
					else
					{
						dtMin = new DateTime(year, month, 1);
						// December rolls over to January of the next year, so 202512 ends at
						// 2025-12-31 23:59:59.999.
						if (month == 12)
						{
							month = 0;
							year++;
						}

						dtMax = new DateTime(year, month + 1, 1) - TimeSpan.FromMilliseconds(1);
					}
				}
				else
				{
					dtMin = new DateTime(year, 1, 1);
					dtMax = new DateTime(year + 1, 1, 1) - TimeSpan.FromMilliseconds(1);
				}
			}
			else if (actualLength == 0)
			{
				dtMin = DateTime.MinValue;
				dtMax = DateTime.MaxValue;
			}
			else
			{
				error = "Invalid year " + yearMonthDay;
				return false;
			}

			// DateTime is local.
			dtMin = DateTime.SpecifyKind(dtMin, DateTimeKind.Local);
			dtMax = DateTime.SpecifyKind(dtMax, DateTimeKind.Local);
			return true;
		}
		catch (Exception ex)
		{
			error = ex.Message;
			return false;
		}
	}
}
