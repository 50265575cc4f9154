/*
 * Loads every row of the accounts table through a caller-supplied column reader and returns the
 * same AccountDef objects indexed two ways, by name and by guid. The caller must open the helper's
 * connection first, because this class only builds the query through IDatabaseHelper.CreateCommand
 * and executes it.
 */
using eInvoice.Connector.GnuCash.Data.Gnucash;
using eInvoice.Connector.GnuCash.Interfaces;
using System;
using System.Data.Common;
using System.Collections.Generic;
using System.IO;

namespace eInvoice.Connector.GnuCash.DataAccess.Readers
{
    public class AccountReader
    {
        public (Dictionary<string, AccountDef> ByName, Dictionary<string, AccountDef> ByGuid) Read(IDatabaseHelper db, Func<DbDataReader, string, object> readValue)
        {
            var byName = new Dictionary<string, AccountDef>();
            var byGuid = new Dictionary<string, AccountDef>();

            using (DbCommand cmd = db.CreateCommand("SELECT * FROM accounts"))
            using (DbDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    // Guid and name are required; a row lacking either stops the whole read with
                    // InvalidDataException, and rows already gathered are discarded with the local
                    // dictionaries.
                    string guid = readValue(r, "guid") as string?? throw new InvalidDataException("An account entry is missing its guid.");
                    string name = readValue(r, "name") as string?? throw new InvalidDataException($"Account '{guid}' is missing its name.");
                    // A missing type becomes an empty string, which fails to parse below and so
                    // yields NONE.
                    string typeString = readValue(r, "account_type") as string ?? string.Empty;
                    string commodityGuid = readValue(r, "commodity_guid") as string;
                    string code = readValue(r, "code") as string;
                    string description = readValue(r, "description") as string;
                    // Values that are null or not boxed as long become null here; Hidden and
                    // Placeholder are then true only when the value is exactly 1, so null, 0 or 2
                    // all count as false.
                    long? hidden = readValue(r, "hidden") as long?;
                    long? placeholder = readValue(r, "placeholder") as long?;

                    // Parsing ignores case, so 'bank' and 'BANK' both give BANK.
                    if (!Enum.TryParse(typeString, true, out AccountTypes accountType))
                    {
                        accountType = AccountTypes.NONE;
                    }

                    var acct = new AccountDef
                    {
                        Guid = guid,
                        Name = name,
                        Description = description,
                        AccountType = accountType,
                        Code = code,
                        Commodity = commodityGuid,
                        Hidden = hidden.HasValue && hidden.Value == 1L,
                        Placeholder = placeholder.HasValue && placeholder.Value == 1L
                    };
                    // Duplicate names are not rejected: a later row replaces the earlier one in
                    // byName, while both stay in byGuid when their guids differ, so the two maps
                    // can hold different counts.
                    byName[name] = acct;
                    byGuid[guid] = acct;
                };
            }

            return (byName, byGuid);
        }
    }
}
