/*
 * Reads the commodities table into Commodities objects keyed both by mnemonic and by guid, using
 * the caller's column reader and a command from the helper, whose connection must already be open.
 */
using eInvoice.Connector.GnuCash.Interfaces;
using eInvoice.Connector.GnuCash.Data.Gnucash;
using System;
using System.Data.Common;
using System.Collections.Generic;
using System.IO;

namespace eInvoice.Connector.GnuCash.DataAccess.Readers
{
    public class CommodityReader
    {
        public (Dictionary<string, Commodities> byCurrencySymbol, Dictionary<string, Commodities> byGuid ) Read(IDatabaseHelper db, Func<DbDataReader, string, object> readValue)
        {
            var byCurrencySymbol = new Dictionary<string, Commodities>();
            var byGuid = new Dictionary<string, Commodities>();
            
            using (DbCommand cmd = db.CreateCommand("SELECT * FROM commodities"))
            using (DbDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    // Guid and mnemonic are required; either one missing aborts the read with
                    // InvalidDataException.
                    string guid = readValue(r, "guid") as string?? throw new InvalidDataException("A commodity entry is missing its guid.");
                    string mnemonic = readValue(r, "mnemonic") as string ?? throw new InvalidDataException($"Commodity '{guid}' is missing its mnemonic.");
                    // A missing fraction, or one not boxed as long, becomes null and defaults to
                    // 100 below.
                    long? fraction = readValue(r, "fraction") as long?;

                    var commodity = new Commodities
                    {
                        Guid = guid,
                        CurrencySymbol = mnemonic,
                        Fraction = fraction ?? 100
                    };
                    // A repeated mnemonic overwrites the earlier entry in byCurrencySymbol, so the
                    // last row read wins there, while byGuid still holds every row with a distinct
                    // guid.
                    byCurrencySymbol[mnemonic] = commodity;
                    byGuid[guid] = commodity;
                }
            }

            return (byCurrencySymbol, byGuid);
        }
    }
}
