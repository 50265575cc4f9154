using eInvoice.Connector.GnuCash.Data.Gnucash;
using eInvoice.Core;
using eInvoice.Core.Common;
using System;
using System.Collections.Generic;

namespace eInvoiceShuttle.Core
{
	/// <summary>
	/// Defines the types of filters that can be applied to a set of invoices.
	/// </summary>
	/// <remarks>
	/// Use these values to specify how invoice filtering should be performed. Each value corresponds
	/// to a distinct filtering behavior:
	/// - InvoiceId: filter by a specific invoice's unique identifier.
	/// - CustomerName: filter by the name of the customer associated with the invoice.
	/// - Date: filter by the invoice's date.
	/// </remarks>
	public enum FilterType
	{
		/// <summary>
		/// InvoiceId is the first member and has no explicit value, so it is 0 and also
		/// default(FilterType). An unset field or parameter of this type therefore means filtering
		/// by invoice ID.
		/// </summary>
		InvoiceId,
		/// <summary>
		/// CustomerName is implicitly 1. Since no member has an explicit value, inserting or
		/// reordering members shifts these numbers. Anything that stores or casts a FilterType as
		/// an integer would then read a different filter.
		/// </summary>
		CustomerName,
		/// <summary>
		/// Date is implicitly 2, the highest defined value. C# still allows casting any other
		/// integer to FilterType, which yields an unnamed value. ApplyFilter takes its pattern as a
		/// string for every filter type, so a date filter also receives its date as text.
		/// </summary>
		Date
	}

	/// <summary>
	/// Interface for classes that can retrieve invoices.
	/// </summary>
	public interface IInvoiceRepository : IDisposable
	{
		/// <summary>
		/// Specifies the database connection to use for invoice retrieval by setting up the connection settings.
		/// </summary>
		/// <param name="connectionKey">The database KEY specifying the connection settings to use.</param>
		/// <param name="ex">The exception that occurred if this method returns <c>false</c>, or <c>null</c> otherwise.</param> 
		/// <returns><c>true</c> if the database connection was successfully set up with the settings specified by <paramref name="connectionKey"/>, <c>false</c> otherwise.</returns> 
		bool SetDatabaseConnection(string connectionKey, out Exception ex);
		/// <summary>
		/// Specifies the database connection to use for invoice retrieval by setting up the connection settings.
		/// </summary>
		/// <param name="dbConfig">The database configuration to use.</param>
		/// <param name="ex">The exception that occurred if this method returns false, or null otherwise.</param> 
		/// <returns>true if the database connection was successfully set up with the settings specified by <paramref name="dbConfig"/>, false otherwise.</returns> 
		bool SetDatabaseConnection(DatabaseConfiguration dbConfig, out Exception ex);
		/// <summary>
		/// Gets the collection of invoice overviews managed by the repository. This provides a 
		/// list of summary information about each invoice.
		/// </summary>
		IList<InvoiceOverview> InvoiceOverviews { get; }
		/// <summary>
		/// Gets the list of all available invoice overviews.
		/// </summary>
		IList<InvoiceOverview> InvoiceOverviewsOriginal { get; }
		/// <summary>
		/// Applies a filter on invoice overviews according to the given filter type and pattern.
		/// </summary>
		/// <param name="filterType">The type of filter to apply, such as filtering by customer name, invoice ID, or date.</param>
		/// <param name="pattern">The pattern that the filter should match against the filtered column.</param>
		void ApplyFilter(FilterType filterType, string pattern);
		/// <summary>
		/// Gets the title of the view.
		/// </summary>
		string Title { get; }

		/// <summary>
		/// Retrieves the complete invoice details for a given invoice with the specified invoice ID.
		/// </summary>
		/// <param name="invoiceId">The invoice ID used to identify the invoice to retrieve.</param>
		/// <returns>
		/// The complete invoice details for the specified invoice ID,
		/// or <c>null</c> if no invoice exists with the given invoice ID
		/// or an error occurs.
		/// </returns>
		/// <remarks>
		/// After completing preprocessing steps, make sure to call <see cref="Refresh(out Exception, bool)"/> to update the invoice list.
		/// </remarks>
		Invoice GetInvoice(string invoiceId);

		/// <summary>
		/// Refreshes the loaded list of invoice overviews, by reloading all data from the
		/// database.
		/// </summary>
		/// <param name="ex">Set to <c>null</c> if the function returns successfully, or
		/// set to the appropriate exception if the function fails.</param>
		/// <param name="keepOpen">Set to <c>true</c> if the connection that was in use
		/// before the invocation of this function should be used instead of opening a new
		/// connection. In this case it is the callers responsibility to later close the
		/// connection.</param>
		/// <returns><c>true</c> if the function returned successfully, <c>false</c> if the
		/// function failed. In the latter case <paramref name="ex"/> contains the relevant
		/// failure information.</returns>
		bool Refresh(out Exception ex, bool keepOpen = false);
	}
}
