using System;
using eInvoice.Abstractions.Dto;

namespace eInvoice.Connector.GnuCash.Data.Gnucash;

/// <summary>
/// Projektdaten
/// </summary>
public class Job
{
	/// <summary>
	/// Owner types as GnuCash stores them
	/// </summary>
	public enum OwnerTypes
	{
		/// <summary>
		/// These numbers are what owner_type holds; ReadIntoInvoice compares against Job (3), so
		/// the values must not change.
		/// </summary>
		None = 0,
		Undefined = 1,
		Customer = 2,
		Job = 3,
		Vendor = 4,
		Employee = 5
	}

	/// <summary>
	/// GUID of the job
	/// </summary>
	public string? Guid { get; set; }

	/// <summary>
	/// Projekt-Id
	/// </summary>
	public string? Id { get; set; }

	/// <summary>
	/// Name manchmal auch Bezeichnung genannt
	/// </summary>
	public string? Name { get; set; }

	/// <summary>
	/// Reference i.e. IBAN or Other reference
	/// </summary>
	public string? Reference { get; set; }

	/// <summary>
	/// Aktiv?
	/// </summary>
	public bool Active { get; set; }

	/// <summary>
	/// Ownertype
	/// </summary>
	public int? OwnerType { get; set; }

	/// <summary>
	/// Resolved from owner_guid, which may be a customer, or a job whose customer is already known.
	/// </summary>
	public CustomerData? Customer { get; set; }
}
