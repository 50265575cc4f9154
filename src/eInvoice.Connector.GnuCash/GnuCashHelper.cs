/*
 * Loads a GnuCash database's accounts, commodities, bill terms, customers, jobs, tax tables and
 * company settings into in-memory dictionaries. Queries, invoice building and transaction writing
 * all work on top of those caches. Initialize creates the database helper and calls Refresh, which
 * reads the tables in dependency order. Every guid lookup later resolves against these caches, so
 * the other methods depend on a successful Refresh. An invoice is built from its header row, its
 * slots, the splits of its lot and its entries, and its net, discount, tax and payment totals are
 * recalculated with two-place rounding. The invoice readers lock the shared helper and close the
 * connection only if they opened it.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using eInvoice.Abstractions.Dto;
using eInvoice.Abstractions.Interfaces;
using eInvoice.Abstractions.Utilities;
using eInvoice.Connector.GnuCash.Data.Gnucash;
using eInvoice.Connector.GnuCash.DatabaseHelper;
using eInvoice.Connector.GnuCash.DataAccess.Readers;
using eInvoice.Connector.GnuCash.Interfaces;
using eInvoice.Connector.GnuCash.Utilities;
using eInvoice.Core;
using log4net;
using Microsoft.Extensions.Configuration;

namespace eInvoice.Connector.GnuCash
{
    /// <summary>
    /// An instance is usable only after Initialize has assigned _dbHelper. Members that dereference
    /// it without a null check, such as IsOpen, IsLocked and Refresh, throw before that.
    /// </summary>
    public class GnuCashHelper : IDisposable
    {
        /// <summary>
        /// Account and commodity loading is delegated to these readers. Each Read returns a pair of
        /// dictionaries that replaces both caches of its kind at once.
        /// </summary>
        private AccountReader _accountReader = new AccountReader();
        private CommodityReader _commodityReader = new CommodityReader();
        /// <summary>
        /// Accounts keyed by the name that FindAccount, NodeBalance, GetTransactions and
        /// AddTransaction look up. _accountsGuidDict holds the same accounts keyed by guid, for
        /// resolving tax table entries and lot splits.
        /// </summary>
        private Dictionary<string, AccountDef> _accountsDict = [];
        private Dictionary<string, AccountDef> _accountsGuidDict = [];
        /// <summary>
        /// Commodities keyed by the code a transaction carries in Currency; AddTransaction defaults
        /// it to EUR. The guid dictionary turns the currency_guid columns of transactions and
        /// invoices back into currency symbols.
        /// </summary>
        private Dictionary<string, Commodities> _commodities = [];
        private Dictionary<string, Commodities> _commoditiesGuidDict = [];
        /// <summary>
        /// Bill terms, customers, jobs and tax tables are keyed by their database guid, the value
        /// other tables store as references. Refresh writes rows into these caches by key and does
        /// not clear them first, so a re-read replaces any entry with the same guid.
        /// </summary>
        private Dictionary<string, BillTerms> _billTerms = [];
        private Dictionary<string, CustomerData> _customers = [];
        private Dictionary<string, Job> _jobs = [];
        private Dictionary<string, TaxTable> _taxTables = [];
        /// <summary>
        /// Built by ReadCompanyData, which creates a new object on every refresh. LocalGetInvoice
        /// assigns this same instance to every invoice it builds.
        /// </summary>
        private SellerData _seller = new SellerData();
        private static ILog log = LogManager.GetLogger("GnuCash");
        /// <summary>
        /// Null until Initialize. The zero-tax category lookup in LocalGetInvoice dereferences it,
        /// so invoices can only be read after Initialize.
        /// </summary>
        private TaxDataHelper? _taxDataContainer;

        private string _connectString = string.Empty;
        /// <summary>
        /// Guards _dbHelper for the members that lock on it. AddTransaction, NodeBalance,
        /// GetTransactions and GetTransactionsByLot use the helper without taking this lock.
        /// </summary>
        protected object _dbHelperLock = new object();

        public string ConnectString { get { return _connectString; } }
        /// <summary>
        /// Both return null until Initialize has assigned _dbHelper.
        /// </summary>
        public string? Title { get { return _dbHelper?.Title; } }
        public string? DatabaseOrConnectString { get { return _dbHelper?.DatabaseOrFileName; } }
        /// <summary>
        /// A fresh list of the commodity keys, which are the strings AddTransaction accepts as
        /// Currency.
        /// </summary>
        public List<string> Currencies { get { return _commodities.Keys.ToList(); } }
        public bool IsOpen
        {
            get
            {
                lock (_dbHelperLock)
                {
                    return _dbHelper.IsOpen;
                }
            }
        }
        /// <summary>
        /// Reports whether the gnclock table has any rows. Every failure is reported as locked: a
        /// failed open, a missing table and a query error all return true. The finally block closes
        /// the connection in every case, even when it was open before the call.
        /// </summary>
        public bool IsLocked
        {
            get
            {
                lock (_dbHelperLock)
                {
                    try
                    {
                        // OpenConnection reports failure through its result and its out exception.
                        // Throwing here routes that case into the catch, so it also yields true.
                        if (!_dbHelper.OpenConnection(out var ex))
                        {
                            throw ex ?? new InvalidOperationException("Could not open the database connection.");
                        }
                        using (var cmd = _dbHelper.CreateCommand("SELECT count(*) FROM gnclock"))
                        {
                            // Convert.ToInt64 accepts whichever integer type the provider boxes
                            // the count in.
                            return Convert.ToInt64(cmd.ExecuteScalar()) > 0;
                        }
                    }
                    catch
                    {
                        return true;
                    }
                    finally
                    {
                        _dbHelper.CloseConnection();
                    }
                }
            }
        }

        /// <summary>
        /// Maps alias keys used in notes and tax table names; FindUsingAlias and Filter consult it.
        /// The constructor replaces a null argument with an empty table, so this is never null.
        /// </summary>
        private IReadOnlyDictionary<string, string> _aliasTable = new Dictionary<string, string>();
        private readonly IConfiguration? _config;
        /// <summary>
        /// Bound from the configuration section named after this assembly. The constructor replaces
        /// a missing section with defaults, so this is never null afterwards.
        /// </summary>
        private AppSettingsData _appSettingsData;
        /// <summary>
        /// Notes key that DetermineCulture looks for in the invoice notes and the buyer notes.
        /// </summary>
        private const string CultureInfoName = "Culture";
        /// <summary>
        /// Slot names read by ReadCompanyData. The Business keys come from the options/Business%
        /// query and the tax number from the options/Tax% query.
        /// </summary>
        private const string CompanyNameKey = "options/Business/Company Name";
        private const string CompanyAddressKey = "options/Business/Company Address";
        private const string CompanyContactPersonKey = "options/Business/Company Contact Person";
        private const string CompanyEmailKey = "options/Business/Company Email Address";
        private const string CompanyFaxKey = "options/Business/Company Fax Number";
        private const string CompanyIDKey = "options/Business/Company ID";
        private const string CompanyPhoneKey = "options/Business/Company Phone Number";
        private const string CompanyUrlKey = "options/Business/Company Website URL";
        private const string CompanyTaxNumberKey = "options/Tax/Tax Number";
        /// <summary>
        /// Created by Initialize through DatabaseFactory and null before that.
        /// </summary>
        protected IDatabaseHelper _dbHelper;
        /// <summary>
        /// Static, so only the first Refresh in the process logs the connection information, across
        /// all instances.
        /// </summary>
        private static bool _connectionInfoPrinted = false;

        /// <summary>
        /// Returns true if the connection is already open or could be opened. Returns false before
        /// Initialize or when opening fails; after a failed open the helper is closed so its state
        /// is reset.
        /// </summary>
        public bool OpenConnection()
        {
            lock (_dbHelperLock)
            {
                if (_dbHelper == null)
                {
                    return false;
                }
                if (_dbHelper.IsOpen)
                {
                    return true;
                }
                if (!_dbHelper.OpenConnection(out _))
                {
                    _dbHelper.CloseConnection();
                    return false;
                }
                return true;
            }
        }

        /// <summary>
        /// Does nothing before Initialize, because of the null-conditional call.
        /// </summary>
        public void CloseConnection()
        {
            lock (_dbHelperLock)
            {
                _dbHelper?.CloseConnection();
            }
        }

        /// <summary>
        /// Binds AppSettingsData from the configuration section whose name is the executing
        /// assembly's name, then fills in defaults. A missing alias table becomes an empty one.
        /// </summary>
        public GnuCashHelper(IConfiguration? config, IReadOnlyDictionary<string, string>? aliasTable = null)
        {
            _config = config;
            _aliasTable = aliasTable ?? new Dictionary<string, string>();

            var configSection = config.GetSection(Assembly.GetExecutingAssembly().GetName().Name ?? string.Empty);

            // Get returns null when the section has no values; the branch below replaces that with
            // default settings.
            _appSettingsData = configSection.Get<AppSettingsData>()!;

            if (_appSettingsData == null)
            {
                // Eine leere Section wird immer durch eine default-Section ersetzt
                _appSettingsData = new();

                log.Warn("AppSettingsData section is not configured. Using default settings.");
            }
            else
            {
                log.Info("AppSettingsData section is configured. Using provided settings.");
            }

            // Only a null delimiter is replaced here; an empty string passes through. SetAction
            // falls back to the default for empty or whitespace values on its own.
            if (_appSettingsData.NotesDelimiter == null)
            {
                _appSettingsData.NotesDelimiter = NotesParser.DefaultDelimiter;

                log.Warn("NotesDelimiter is not configured. Using default delimiter: ':='");
            }
            else
            {
                log.Info("NotesDelimiter is configured. Using: '" + _appSettingsData.NotesDelimiter + "'");
            }
        }

        /// <summary>
        /// Creates the database helper for the given type and connection string, sets up the static
        /// helpers and the tax data container, then loads every cache through Refresh. Returns
        /// Refresh's result. Exceptions from helper creation are returned through ex instead of
        /// being thrown. The connection is closed afterwards, because Refresh is called without
        /// keepOpen.
        /// </summary>
        public bool Initialize(DatabaseHelper.DatabaseTypes databaseType, string connectString, out Exception? ex)
        {
            ex = null;
            try
            {
                _connectString = connectString;
                lock (_dbHelperLock)
                {
                    _dbHelper = DatabaseFactory.CreateHelper(databaseType, _connectString);
                }

                // LocalGetInvoice uses InvoiceTypeHelper and the tax data container, so both are
                // set up before the first Refresh.
                CountryHelper.Initialize(log);
                InvoiceTypeHelper.Initialize(log);

                _taxDataContainer = new(log);


                return Refresh(out ex);
            }
            catch (Exception e)
            {
                ex = e;
                return false;
            }
        }

        // Reading data is performed here, step by step
        private bool ReadBillTerms(IDatabaseHelper iDB, out Exception except)
        {
            // Reads every billterms row into _billTerms by guid, with duedays converted to int by
            // ReadValue. Any reader or conversion error is wrapped with the table name and
            // reported through except with a false result.
            except = null!;
            using (var cmd = iDB.CreateCommand("SELECT * FROM billterms"))
            {

                try
                {
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            var guid = ReadValue<string>(rd, "guid");
                            var terms = new BillTerms()
                            {
                                Guid = guid,
                                DueDays = ReadValue<int>(rd, "duedays"),
                                Name = ReadValue<string>(rd, "name"),
                                Description = ReadValue<string>(rd, "description")
                            };
                            _billTerms[guid] = terms;
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    except = CreateTableReadException("billterms", ex);
                    return false;
                }
            }
        }
        /// <summary>
        /// Reads tax table headers only; ReadTaxTablesEntries attaches the entries later and needs
        /// these objects in _taxTables. Each refresh creates new TaxTable objects with empty entry
        /// lists, so re-reading does not add entries twice.
        /// </summary>
        private bool ReadTaxTables(IDatabaseHelper iDB, out Exception except)
        {
            except = null!;
            using (var cmd = iDB.CreateCommand("SELECT * FROM taxtables"))
            {
                try
                {
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            var guid = ReadValue<string>(rd, "guid");
                            var n = ReadValue<string>(rd, "name");
                            long refc = ReadValue<long>(rd, "refcount");
                            // The invisible flag is stored as an integer, and any non-zero value
                            // counts as true.
                            var invi = ReadValue<long>(rd, "invisible") != 0;
                            var taxtable = new TaxTable()
                            {
                                Guid = guid,
                                Name = n,
                                RefCount = refc,
                                Invisible = invi,
                                TableEntries = []
                            };
                            _taxTables[guid] = taxtable;

                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    except = CreateTableReadException("taxtables", ex);
                    return false;
                }
            }
        }
        /// <summary>
        /// Attaches each tax table entry to its table. ReadTaxTables and the account read must have
        /// run first. An unknown table or account guid throws KeyNotFoundException, which ends the
        /// read with a wrapped exception.
        /// </summary>
        private bool ReadTaxTablesEntries(IDatabaseHelper iDB, out Exception except)
        {
            except = null!;
            using (var cmd = iDB.CreateCommand("SELECT * FROM taxtable_entries"))
            {
                try
                {
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            var taxtableId = ReadValue<string>(rd, "taxtable");
                            var accountId = ReadValue<string>(rd, "account");
                            // Amounts are stored as a rational number: amount_num 1900 over
                            // amount_denom 100 gives 19. A row whose denominator is not positive
                            // is skipped, which also avoids a division by zero. The type number is
                            // cast to TaxTypes without a range check.
                            long a = ReadValue<long>(rd, "amount_num");
                            long aa = ReadValue<long>(rd, "amount_denom");
                            long typ = ReadValue<long>(rd, "type");
                            if (aa > 0)
                            {
                                var tt = _taxTables[taxtableId];
                                var te = new TaxTableEntry
                                {
                                    TaxTableRef = tt,
                                    AccountRef = _accountsGuidDict[accountId],
                                    Amount = (decimal)a / aa,
                                    TaxType = (TaxTypes)typ
                                };
                                tt.TableEntries.Add(te);
                            }
                        }
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    except = CreateTableReadException("taxtable_entries", ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Reads key-value slots filtered by owner guid, by name, or both. The name is matched with
        /// LIKE, so callers pass % wildcards for prefixes. At least one filter is required;
        /// otherwise the result is an empty dictionary plus an ArgumentException. On a failure, the
        /// dictionary holds whatever rows were read before the error.
        /// </summary>
        private Dictionary<string, object> ReadSlotData(IDatabaseHelper iDB, string? obj_guid, string? name, out Exception except)
        {
            var dict = new Dictionary<string, object>();
            except = null!;
            bool hasObjGuid = !string.IsNullOrEmpty(obj_guid);
            bool hasName = !string.IsNullOrEmpty(name);
            if (!hasObjGuid && !hasName)
            {
                except = new ArgumentException("obj_guid or name must be provided");
                return dict;
            }

            try
            {
                // The WHERE clause is assembled from fixed text only; the guid and the name go in
                // as parameters.
                string sql = "SELECT name,slot_type,int64_val,double_val,string_val,timespec_val,guid_val from slots WHERE ";
                if (hasObjGuid)
                {
                    sql += "obj_guid = @obj_guid ";
                }
                if (hasName)
                {
                    if (hasObjGuid)
                    {
                        sql += "AND ";
                    }
                    sql += "name like @name";
                }

                using (var cmd = iDB.CreateCommand(sql))
                {
                    if (hasObjGuid)
                    {
                        iDB.AddWithValue(cmd, "@obj_guid", obj_guid!);
                    }
                    if (hasName)
                    {
                        iDB.AddWithValue(cmd, "@name", name!);
                    }

                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            var sn = ReadValue<string>(rd, "name");
                            var slotType = ReadValue<int>(rd, "slot_type");
                            // Each slot type keeps its value in a different column, and the switch
                            // picks the matching one. Types not listed are skipped, and a name
                            // that occurs twice keeps the value of its last row.
                            switch (slotType)
                            {
                                case 1:
                                    dict[sn] = ReadValue<Int64>(rd, "int64_val");
                                    break;
                                case 2:
                                    dict[sn] = ReadValue<double>(rd, "double_val");
                                    break;
                                case 4:
                                    dict[sn] = ReadValue<string>(rd, "string_val");
                                    break;
                                case 5:
                                    dict[sn] = ReadValue<string>(rd, "guid_val");
                                    break;
                                case 6:
                                    // Dates pass through ReadValue, which parses text columns as
                                    // UTC and converts them to local time. A NULL timespec stores
                                    // a null entry.
                                    var date = ReadValue<DateTime?>(rd, "timespec_val");
                                    dict[sn] = date!;
                                    break;
                            }
                        }
                    }
                }
                return dict;
            }
            catch (Exception ex)
            {
                except = CreateTableReadException("slots", ex);
                return dict;
            }
        }

        /// <summary>
        /// Builds _seller from the business and tax option slots, plus the bank, trading-name and
        /// legal data from the settings. The first slot-read error wins and returns before _seller
        /// is touched.
        /// </summary>
        private bool ReadCompanyData(IDatabaseHelper iDB, out Exception except)
        {
            except = null!;
            var dictBusiness = ReadSlotData(iDB, null, "options/Business%", out except);
            var dictTax = ReadSlotData(iDB, null, "options/Tax%", out var exceptTax);
            // exceptTax is used only when the business read succeeded.
            except ??= exceptTax;
            if (except != null)
            {
                return false;
            }

            try
            {
                object tmp;

                // A missing key or a non-string value gives an empty string, so every company
                // field is non-null.
                var cName = dictBusiness.TryGetValue(CompanyNameKey, out tmp) ? (tmp as string ?? string.Empty) : string.Empty;
                var cCont = dictBusiness.TryGetValue(CompanyContactPersonKey, out tmp) ? (tmp as string ?? string.Empty) : string.Empty;
                var cMail = dictBusiness.TryGetValue(CompanyEmailKey, out tmp) ? (tmp as string ?? string.Empty) : string.Empty;
                var cFax = dictBusiness.TryGetValue(CompanyFaxKey, out tmp) ? (tmp as string ?? string.Empty) : string.Empty;
                var cPhone = dictBusiness.TryGetValue(CompanyPhoneKey, out tmp) ? (tmp as string ?? string.Empty) : string.Empty;
                var cUrl = dictBusiness.TryGetValue(CompanyUrlKey, out tmp) ? (tmp as string ?? string.Empty) : string.Empty;
                var cTin = dictBusiness.TryGetValue(CompanyIDKey, out tmp) ? (tmp as string ?? string.Empty) : string.Empty;
                var cTxReg = dictTax.TryGetValue(CompanyTaxNumberKey, out tmp) ? (tmp as string ?? string.Empty) : string.Empty;

                var lines = new string[] { };
                var cAddress = dictBusiness.TryGetValue(CompanyAddressKey, out tmp) ? (tmp as string ?? string.Empty) : string.Empty;
                if (!string.IsNullOrEmpty(cAddress))
                {
                    // The address slot holds one multi-line string. Listing CRLF before CR and LF
                    // keeps a Windows line break from producing an extra empty line; empty lines
                    // inside the text are kept.
                    lines = cAddress.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                }

                var tradingName = _appSettingsData.SellerTradingName;
                var legalInformation = _appSettingsData.SellerLegalInformation;

                _seller = new SellerData();
                _seller.Company = new CompanyData
                {
                    Name = cName,
                    Vat = cTin,
                    TaxRegistration = cTxReg,
                    Url = cUrl,
                };
                _seller.Address = new AddressData(cCont, lines, cPhone, cMail, cFax);

                // Seller and customer addresses go through the same parser, with the same
                // configured default country.
                AddressParser.Parse(_seller.Address, _appSettingsData.DefaultCountry);

                // Ergänzungen aus den appsettings
                if (!string.IsNullOrEmpty(tradingName))
                {
                    _seller.Company.TradingName = tradingName;
                }
                if (!string.IsNullOrEmpty(legalInformation))
                {
                    _seller.Company.LegalInformation = legalInformation;
                }

                // Bank details come from the settings alone, not from the database.
                _seller.Account = new AccountData()
                {
                    Bank = _appSettingsData.AccountBank,
                    BIC = _appSettingsData.AccountBIC,
                    IBAN = _appSettingsData.AccountIBAN,
                    Owner = _appSettingsData.AccountOwner,
                    Type = _appSettingsData.AccountType,
                };

                return true;
            }
            catch (Exception ex)
            {
                except = CreateTableReadException("company", ex);
                return false;
            }
        }

        /// <summary>
        /// Reloads all caches under the lock, in an order the reads need. Bill terms come before
        /// customers, whose terms resolve against them, and customers come before jobs. Tax tables
        /// and accounts come before tax table entries. The first failing step returns false with
        /// its exception, and the later caches keep their previous contents. The connection is
        /// closed in the finally block unless keepOpen is true, even if it was already open on
        /// entry.
        /// </summary>
        public bool Refresh(out Exception? except, bool keepOpen = false)
        {
            except = null;
            lock (_dbHelperLock)
            {
                try
                {
                    // The short-circuit reuses an already open connection and leaves except null.
                    bool opened = _dbHelper.IsOpen || _dbHelper.OpenConnection(out except);
                    if (!_connectionInfoPrinted)
                    {
                        if (opened)
                        {
                            log?.Info(_dbHelper.ConnectionInformation);
                        }
                        else
                        {
                            log?.Error("Failed to open connection: " + except?.Message);
                        }
                        _connectionInfoPrinted = true;
                    }
                    if (!opened)
                    {
                        log?.Error("Failed to open connection: " + except?.Message);
                        return false;
                    }

                    (_accountsDict, _accountsGuidDict) = _accountReader.Read(_dbHelper, ReadValueWrapper);
                    (_commodities, _commoditiesGuidDict) = _commodityReader.Read(_dbHelper, ReadValueWrapper);

                    // Exceptions thrown by the account and commodity readers above are not
                    // returned through out values; they reach the catch below.
                    if (!ReadBillTerms(_dbHelper, out except)) return false;
                    if (!RefreshCustomerAndJobs(_dbHelper, out except)) return false;
                    if (!ReadTaxTables(_dbHelper, out except)) return false;
                    if (!ReadTaxTablesEntries(_dbHelper, out except)) return false;

                    if (!ReadCompanyData(_dbHelper, out except)) return false;


                    return true;
                }
                catch (Exception ex)
                {
                    except = ex;
                    return false;
                }
                finally
                {
                    if (!keepOpen)
                    {
                        _dbHelper.CloseConnection();
                    }
                }
            }
        }

        /// <summary>
        /// Passed to the account and commodity readers. Turns DBNull into null and otherwise
        /// returns the raw column value without conversion.
        /// </summary>
        private object? ReadValueWrapper(DbDataReader reader, string column)
        {
            return reader[column] is DBNull ? null : reader[column];
        }

        /// <summary>
        /// Only closes the connection; the helper object itself is not disposed here.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing) CloseConnection();
        }

        /// <summary>
        /// Looks up the exact cache key, or with regexSearch matches a case-insensitive regex
        /// against every key and returns the first match in dictionary order. An invalid pattern
        /// throws ArgumentException from the Regex constructor. A null or empty name returns null.
        /// </summary>
        public AccountDef? FindAccount(string name, bool regexSearch = false)
        {
            if (string.IsNullOrEmpty(name)) return null;

            if (!regexSearch)
            {
                if (_accountsDict.TryGetValue(name, out var a))
                {
                    return a;
                }
            }
            else
            {
                // The regex is built on every call, so RegexOptions.Compiled adds its compile cost
                // to each search.
                Regex Rex = new Regex(name, RegexOptions.Compiled | RegexOptions.IgnoreCase);
                foreach (var kv in _accountsDict)
                {
                    if (Rex.IsMatch(kv.Key)) return kv.Value;
                }
            }

            return null;
        }

        /// <summary>
        /// Compares each account code as text with the number's decimal string, so a code stored as
        /// 0420 does not match 420. The scan is linear and the first match wins.
        /// </summary>
        public AccountDef? FindAccount(int ktoNr)
        {
            var sNr = ktoNr.ToString();
            foreach (var kv in _accountsDict)
            {
                if (kv.Value.Code == sNr) return kv.Value;
            }
            return null;
        }

        /// <summary>
        /// Returns a copy of the cached accounts. Changing the list does not touch the cache,
        /// though the AccountDef objects are shared.
        /// </summary>
        public List<AccountDef> AllAcounts()
        {
            return new List<AccountDef>(_accountsDict.Values);
        }

        // Version of NodeBalance that accepts strings for the dates, in the form YYYY-MM-DD
        public decimal? NodeBalance(string accountName, string startDay, string endDay, out string? error, bool includePositivValues = true, bool includeNegativValues = true)
        {
            // Sums the split quantities of one account over a date range, using the first date
            // parsed from startDay and the second from endDay. The sign flags select which splits
            // count. For splits of 5000/100 and -2000/100, both flags give 30, positives only
            // gives 50 and negatives only gives -20. An unknown account or a bad date returns null
            // with error set; a failed open returns null with error left null.
            error = null;
            if (!_accountsDict.TryGetValue(accountName, out var account))
            {
                error = $"Unknown account with name '{accountName}'";
                return null;
            }

            if (!DateTimeHelper.ParseDateReturnLocalTime(startDay, out var stDay, out _, out error)) return null;
            if (!DateTimeHelper.ParseDateReturnLocalTime(endDay, out _, out var enDay, out error)) return null;

            // GnuCash uses a timezone of UTC when storing dates. But the user may enter dates in the local timezone. So we add an offset
            // to the date range to take this into account.
            var sDay = stDay.ToUniversalTime();
            var eDay = enDay.ToUniversalTime();

            string query = $"SELECT quantity_num, quantity_denom FROM splits inner join transactions as trans on splits.tx_guid=trans.guid WHERE trans.post_date >= @datemin and trans.post_date <= @datemax and account_guid = @guid";
            // Opens the connection without the lock, and the connection stays open after the call.
            if (!_dbHelper.OpenConnection(out var ex)) return null;
            using (var cmd = _dbHelper.CreateCommand(query))
            {
                _dbHelper.AddWithValue(cmd, "guid", account.Guid);
                _dbHelper.AddWithValue(cmd, "datemin", sDay);
                _dbHelper.AddWithValue(cmd, "datemax", eDay);

                using (var rd = cmd.ExecuteReader())
                {
                    decimal sum = 0.0m;
                    while (rd.Read())
                    {
                        // The direct casts expect non-null Int64 columns. A zero quantity fails
                        // both sign tests and is never added.
                        Int64 a = (Int64)rd["quantity_num"];
                        Int64 aa = (Int64)rd["quantity_denom"];
                        if ((includePositivValues && a > 0) || (includeNegativValues && a < 0))
                            sum += ((decimal)a / aa);
                    }
                    return sum;
                }
            }
        }

        /// <summary>
        /// Returns one TransactionSplit per split of the account in the date range. Each split gets
        /// its own Transaction built from the joined row, so splits of the same transaction do not
        /// share an instance. Unknown accounts, bad dates and failed opens return null as in
        /// NodeBalance.
        /// </summary>
        public List<TransactionSplit>? GetTransactions(string accountName, string startDay, string endDay, out string? error)
        {
            List<TransactionSplit> rv = new();
            error = null;
            if (!_accountsDict.TryGetValue(accountName, out var account))
            {
                error = $"Unknown account with name '{accountName}'";
                return null;
            }

            if (!DateTimeHelper.ParseDateReturnLocalTime(startDay, out var stDay, out _, out error)) return null;
            if (!DateTimeHelper.ParseDateReturnLocalTime(endDay, out _, out var enDay, out error)) return null;
            var sDay = stDay.ToUniversalTime();
            var eDay = enDay.ToUniversalTime();

            // The aliases sguid and tguid tell apart the two guid columns that splits.* and trx.*
            // both supply.
            string query = $"SELECT splits.*,trx.*,splits.guid as sguid,trx.guid as tguid FROM splits inner join transactions as trx on splits.tx_guid=trx.guid WHERE trx.post_date >= @datemin and trx.post_date <= @datemax and splits.account_guid = @guid";

            if (!_dbHelper.OpenConnection(out var ex)) return null;
            using (var cmd = _dbHelper.CreateCommand(query))
            {
                _dbHelper.AddWithValue(cmd, "guid", account.Guid);
                _dbHelper.AddWithValue(cmd, "datemin", sDay);
                _dbHelper.AddWithValue(cmd, "datemax", eDay);

                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {

                        var tr = new Transaction();
                        var sp = new TransactionSplit();
                        var curGuid = (string)rd["currency_guid"];
                        // A currency guid missing from the commodity cache throws
                        // KeyNotFoundException out of this method.
                        tr.Currency = _commoditiesGuidDict[curGuid].CurrencySymbol;
                        tr.Date = ReadValue<DateTime>(rd, "post_date");
                        tr.Description = (string)rd["description"];
                        tr.Guid = (string)rd["tguid"];
                        tr.Reference = (string)rd["num"];
                        sp.AccountName = account.Name;
                        sp.Memo = (string)rd["memo"];
                        sp.Action = (string)rd["action"];
                        sp.Guid = (string)rd["sguid"];
                        Int64 a = (Int64)rd["quantity_num"];
                        Int64 aa = (Int64)rd["quantity_denom"];
                        sp.Value = (decimal)a / aa;
                        sp.AccountRef = account;
                        sp.TransactionRef = tr;

                        rv.Add(sp);
                    }
                    return rv;
                }
            }
        }

        /// <summary>
        /// Reads every split of a lot and sums the values by sign. posSum collects the positive
        /// values, negSum the negative ones as a negative number, and zero adds to neither. Splits
        /// of 119, -50 and -19 give posSum 119 and negSum -69. An empty lot guid returns an empty
        /// list with zero sums. An unknown account guid returns null with error set, leaving the
        /// sums partly accumulated.
        /// </summary>
        internal List<TransactionSplit>? GetTransactionsByLot(string lotGuid, out decimal posSum, out decimal negSum, out string? error)
        {
            List<TransactionSplit> rv = new();
            error = null;
            posSum = negSum = 0.0m;
            if (string.IsNullOrEmpty(lotGuid)) return rv;

            string query = $"SELECT * FROM splits WHERE lot_guid = @lotguid";

            if (!_dbHelper.OpenConnection(out var ex)) return null;
            using (var cmd = _dbHelper.CreateCommand(query))
            {
                _dbHelper.AddWithValue(cmd, "lotguid", lotGuid);

                using (var rd = cmd.ExecuteReader())
                {
                    while (rd.Read())
                    {

                        // This Transaction only links the split to a parent; none of its fields
                        // are read from the database.
                        var tr = new Transaction();
                        var sp = new TransactionSplit();

                        sp.Memo = (string)rd["memo"];
                        sp.Action = (string)rd["action"];
                        sp.Guid = (string)rd["guid"];
                        Int64 a = (Int64)rd["quantity_num"];
                        Int64 aa = (Int64)rd["quantity_denom"];
                        sp.Value = (decimal)a / aa;

                        var accountGuid = (string)rd["account_guid"];
                        if (!_accountsGuidDict.TryGetValue(accountGuid, out var account))
                        {
                            error = $"Unknown account with guid '{accountGuid}'";
                            return null;
                        }

                        sp.AccountRef = account;
                        sp.TransactionRef = tr;
                        rv.Add(sp);

                        var v = (decimal)a / aa;
                        if (v > 0)
                        {
                            posSum += v;
                        }
                        else
                        {
                            negSum += v;
                        }

                    }
                    return rv;
                }
            }
        }

        /// <summary>
        /// Shortcut for a two-split EUR transaction. The two values must cancel, for example 100
        /// and -100, or the main overload rejects it.
        /// </summary>
        public bool AddTransaction(DateTime date, string description, string account1, decimal value1, string account2, decimal value2, out string? error)
        {
            Transaction tr = new Transaction() { Currency = "EUR", Date = date, Description = description };
            TransactionSplit[] sp = new TransactionSplit[2];
            sp[0] = new TransactionSplit() { AccountName = account1, Value = value1 };
            sp[1] = new TransactionSplit() { AccountName = account2, Value = value2 };
            return AddTransaction(tr, sp, out error);
        }

        /// <summary>
        /// Validates and then writes a transaction, its date-posted slot and its splits inside one
        /// database transaction. Validation (currency, account names, zero sum) runs before the
        /// connection is opened, so a rejected call writes nothing. Split guids, AccountRef and
        /// TransactionRef are set on the caller's objects during validation, even when the call
        /// fails later.
        /// </summary>
        public bool AddTransaction(Transaction trx, IEnumerable<TransactionSplit> splits, out string? error)
        {
            try
            {
                decimal soll = 0.0m;
                error = null;
                // Zero ticks is default(DateTime), which is taken as no date given and replaced by
                // the current time.
                if (trx.Date.Ticks == 0)
                {
                    trx.Date = DateTime.Now;
                }
                var date_posted = DateTimeHelper.ConvertToGnuCashDate(trx.Date);
                // Holds the posting day as yyyyMMdd text for the date-posted slot.
                var gdate = trx.Date.ToString("yyyyMMdd");
                var date_entered = DateTimeHelper.ConvertToGnuCashDate(DateTime.Now);

                if (string.IsNullOrEmpty(trx.Currency))
                {
                    trx.Currency = "EUR";
                }
                // The lookup is by currency code, the keys that Currencies lists.
                if (!_commodities.TryGetValue(trx.Currency, out var cur))
                {
                    error = "Unknown currency in transaction: " + trx.Currency;
                    return false;
                }

                foreach (TransactionSplit s in splits)
                {
                    var acc = FindAccount(s.AccountName);
                    if (acc == null)
                    {
                        error = "Unknown account with name: " + s.AccountName;
                        return false;
                    }
                    s.AccountRef = acc;
                    s.Guid = GuidGenerator.CreateGuid();
                    s.TransactionRef = trx;
                    // Values are summed exactly in decimal: 100.00 and -100.00 pass, while 100.00
                    // and -99.99 fail with 0.01 in the message.
                    soll += s.Value;
                }
                if (soll != 0.0m)
                {
                    error = $"Sum of splits must be 0.0! Here: {soll}";
                    return false;
                }
                // write transaction into database
                trx.Guid = GuidGenerator.CreateGuid();

                var sql = "INSERT INTO transactions (guid,currency_guid,num,post_date,enter_date,description) " +
                  "VALUES (@guid, @currency_guid, @num, @post_date, @enter_date, @description);";

                // No lock is taken, and the connection stays open after the call.
                if (!_dbHelper.OpenConnection(out var ex))
                {
                    error = ex?.Message ?? "Could not open the database connection.";
                    return false;
                }
                // all rows or none: the transaction is rolled back when it is disposed uncommitted
                using var dbTransaction = _dbHelper.Connection.BeginTransaction();
                using (var cmd = _dbHelper.CreateCommand(sql))
                {
                    // Each command is attached to dbTransaction so that both the commit and the
                    // rollback on dispose cover it.
                    cmd.Transaction = dbTransaction;

                    // Using field values may seem more convoluted, but it prevents SQL Injection attacks
                    _dbHelper.AddWithValue(cmd, "guid", trx.Guid!);
                    _dbHelper.AddWithValue(cmd, "currency_guid", cur!.Guid!);
                    _dbHelper.AddWithValue(cmd, "num", trx.Reference ?? string.Empty);
                    _dbHelper.AddWithValue(cmd, "post_date", date_posted);
                    _dbHelper.AddWithValue(cmd, "enter_date", date_entered);
                    _dbHelper.AddWithValue(cmd, "description", trx.Description ?? string.Empty);

                    cmd.ExecuteNonQuery();

                }

                // NOTE: Unsure if timespec_val should be 'now' with ticks set to 0 or if 1970 is correct by GC to get to the ticks=0
                sql = "INSERT INTO slots (obj_guid,name,slot_type,int64_val,timespec_val,numeric_val_num,numeric_val_denom, gdate_val) " +
                                "VALUES (@obj_guid, 'date-posted',10,0,'1970-01-01 00:00:00',0,1,@date);";

                using (var cmd = _dbHelper.CreateCommand(sql))
                {
                    cmd.Transaction = dbTransaction;
                    // Using field values may seem more convoluted, but it prevents SQL Injection attacks
                    _dbHelper.AddWithValue(cmd, "obj_guid", trx.Guid!);
                    _dbHelper.AddWithValue(cmd, "date", gdate);
                    cmd.ExecuteNonQuery();
                }


                // insert splits into database
                foreach (TransactionSplit s in splits)
                {
                    // Value and quantity receive the same numbers, so each split's amount equals
                    // its value in the transaction currency. Amounts are scaled by the currency
                    // fraction: with a fraction of 100, 12.34 is written as 1234 over 100.
                    sql =
                        "INSERT INTO splits ( guid, tx_guid, account_guid, memo, action,reconcile_state,reconcile_date,        value_num, value_denom,quantity_num,quantity_denom)" +
                        "               VALUES (@guid,@tx_guid,@account_guid,@memo,@action,'n'            ,'1970-01-01 00:00:00',@value_num,@value_denom,@value_num,@value_denom);";

                    using (var cmd = _dbHelper.CreateCommand(sql))
                    {
                        cmd.Transaction = dbTransaction;
                        // Using field values may seem more convoluted, but it prevents SQL Injection attacks
                        _dbHelper.AddWithValue(cmd, "guid", s.Guid!);
                        _dbHelper.AddWithValue(cmd, "tx_guid", trx.Guid!);
                        _dbHelper.AddWithValue(cmd, "account_guid", s.AccountRef?.Guid!);
                        _dbHelper.AddWithValue(cmd, "memo", s.Memo ?? string.Empty);
                        _dbHelper.AddWithValue(cmd, "action", s.Action ?? string.Empty);
                        _dbHelper.AddWithValue(cmd, "value_num", s.Value * cur.Fraction);
                        _dbHelper.AddWithValue(cmd, "value_denom", cur.Fraction);

                        cmd.ExecuteNonQuery();

                    }
                }
                // Reached only when every insert succeeded. An exception skips the commit, and
                // disposing the using declaration rolls the inserts back.
                dbTransaction.Commit();

            }
            catch (Exception ex)
            {
                // Database and other errors reach the caller as message text only.
                error = ex.Message;
                return false;
            }
            return true;
        }

        /// <summary>
        /// A live view of the customer cache, not a copy.
        /// </summary>
        public IEnumerable<CustomerData> Customers
        {
            get { return _customers.Values; }
        }

        /// <summary>
        /// Owner guids on invoices and jobs can point to either a customer or a job. A customer
        /// match wins; otherwise the job's customer is returned. An empty guid gives null.
        /// </summary>
        private CustomerData? GetCustomerByGuidOrJob(string guid)
        {
            if (string.IsNullOrEmpty(guid)) return null;
            if (_customers.TryGetValue(guid, out var ret)) return ret;
            return GetCustomerFromJob(guid);
        }

        private CustomerData? GetCustomerFromJob(string jobGuid)
        {
            if (_jobs.TryGetValue(jobGuid, out var j))
            {
                if (j.Customer != null) return j.Customer;
            }
            return null;
        }

        /// <summary>
        /// Reads customers, then jobs. Customer terms resolve against _billTerms, so bill terms
        /// must already be loaded. A job owned by another job only gets a customer if that job is
        /// already in _jobs, from an earlier row or an earlier refresh.
        /// </summary>
        private bool RefreshCustomerAndJobs(IDatabaseHelper dbHelper, out Exception except)
        {
            except = null!;
            using (var cmd = dbHelper.CreateCommand("SELECT * FROM customers"))
            {

                try
                {
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            var guid = ReadValue<string>(rd, "guid");
                            var contName = ReadValue<string>(rd, "name");
                            var terms = ReadValue<string>(rd, "terms");
                            var cI = ReadValue<string>(rd, "id");
                            var notes = ReadValue<string>(rd, "notes");
                            var addr_name = ReadValue<string>(rd, "addr_name");
                            var addr_addr1 = ReadValue<string>(rd, "addr_addr1");
                            var addr_addr2 = ReadValue<string>(rd, "addr_addr2");
                            var addr_addr3 = ReadValue<string>(rd, "addr_addr3");
                            var addr_addr4 = ReadValue<string>(rd, "addr_addr4");
                            var addr_phone = ReadValue<string>(rd, "addr_phone");
                            var addr_email = ReadValue<string>(rd, "addr_email");
                            var addr_fax = ReadValue<string>(rd, "addr_fax");
                            var shipaddr_name = ReadValue<string>(rd, "shipaddr_name");
                            var shipaddr_addr1 = ReadValue<string>(rd, "shipaddr_addr1");
                            var shipaddr_addr2 = ReadValue<string>(rd, "shipaddr_addr2");
                            var shipaddr_addr3 = ReadValue<string>(rd, "shipaddr_addr3");
                            var shipaddr_addr4 = ReadValue<string>(rd, "shipaddr_addr4");
                            var shipaddr_phone = ReadValue<string>(rd, "shipaddr_phone");
                            var shipaddr_email = ReadValue<string>(rd, "shipaddr_email");
                            var shipaddr_fax = ReadValue<string>(rd, "shipaddr_fax");

                            var buyer = new CustomerData()
                            {
                                Guid = guid,
                                Id = cI,
                            };
                            buyer.Company = new CompanyData() { Name = contName };
                            // Both addresses receive all four lines, including nulls from NULL
                            // columns; AddressParser decides what to make of them.
                            buyer.Address = new AddressData(addr_name, new List<string>() { addr_addr1, addr_addr2, addr_addr3, addr_addr4 }, addr_phone, addr_email, addr_fax);
                            AddressParser.Parse(buyer.Address, _appSettingsData.DefaultCountry);
                            buyer.ShipAddress = new AddressData(shipaddr_name, new List<string>() { shipaddr_addr1, shipaddr_addr2, shipaddr_addr3, shipaddr_addr4 }, shipaddr_phone, shipaddr_email, shipaddr_fax);
                            AddressParser.Parse(buyer.ShipAddress, _appSettingsData.DefaultCountry);
                            // Notes are parsed with the configured delimiter. VAT, TIN and trading
                            // name are then read from them through the alias table, so any note
                            // key that is an alias of these keys also fills them.
                            buyer.Notes = new NotesParser(notes, _appSettingsData.NotesDelimiter);

                            // An empty or unknown terms guid leaves Terms null.
                            buyer.Terms = !string.IsNullOrEmpty(terms) && _billTerms.TryGetValue(terms, out var t) ? t : null;

                            buyer.Company.Vat = buyer.Notes.Dict.FindUsingAlias(_aliasTable, ConstantsEnums.VatIdKey);
                            buyer.Company.Tin = buyer.Notes.Dict.FindUsingAlias(_aliasTable, ConstantsEnums.TinIdKey);
                            buyer.Company.TradingName = buyer.Notes.Dict.FindUsingAlias(_aliasTable, ConstantsEnums.TradingNameKey);

                            _customers[guid] = buyer;
                        }
                    }
                }
                catch (Exception ex)
                {
                    except = CreateTableReadException("customers", ex);
                    return false;
                }
            }

            using (var cmd = dbHelper.CreateCommand("SELECT * FROM jobs"))
            {

                try
                {
                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            var guid = ReadValue<string>(rd, "guid");
                            var cI = ReadValue<string>(rd, "id");
                            var name = ReadValue<string>(rd, "name");
                            var reference = ReadValue<string>(rd, "reference");
                            // Read as nullable, so a NULL owner_type stays null on the job.
                            var ownerType = ReadValue<int?>(rd, "owner_type");
                            var ownerGuid = ReadValue<string>(rd, "owner_guid");
                            var job = new Job()
                            {
                                Guid = guid,
                                Id = cI,
                                Name = name,
                                Reference = reference,
                                OwnerType = ownerType,
                                Customer = GetCustomerByGuidOrJob(ownerGuid)
                            };
                            _jobs[guid] = job;
                        }
                    }
                }
                catch (Exception ex)
                {
                    except = CreateTableReadException("jobs", ex);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Lists all invoices ordered by id descending. Invoices with a lot also get lot totals and
        /// a due date. Returns null when the connection cannot be opened. The connection is closed
        /// afterwards only if this call opened it.
        /// </summary>
        public List<InvoiceOverview> GetInvoiceOverviews()
        {
            List<InvoiceOverview> list = new();

            lock (_dbHelperLock)
            {
                // Record whether the database was already open
                bool wasOpen = _dbHelper.IsOpen;

                try
                {
                    if (!wasOpen && !_dbHelper.OpenConnection(out var ex)) return null!;
                    using (var cmd = _dbHelper.CreateCommand("SELECT * from invoices order by id desc"))
                    {
                        using (var rd = cmd.ExecuteReader())
                        {
                            while (rd.Read())
                            {
                                var i = new InvoiceOverview();
                                ReadIntoInvoice(i, rd);
                                if (i.Buyer != null)
                                {
                                    // Any date in the year 1970 is treated as unset and becomes
                                    // null.
                                    if (i.InvoiceDate?.Year == 1970) i.InvoiceDate = null;
                                    if (i.DateOpened?.Year == 1970) i.DateOpened = null;
                                    list.Add(i);
                                }
                            }
                        }
                    }
                    // Lot and slot lookups run after the invoice reader has been disposed, so only
                    // one reader is open on the connection at a time.
                    foreach (var i in list)
                    {
                        if (!string.IsNullOrEmpty(i.PostLotGuid))
                        {
                            var trans = GetTransactionsByLot(i.PostLotGuid, out var posSum, out var negSum, out var msg);
                            if (trans != null && trans.Count > 0)
                            {
                                // Total, Payed and AmountToPay come from the lot: posSum 119 and
                                // negSum -50 show 50 paid and 69 still to pay. An error in
                                // GetTransactionsByLot leaves these fields unset.
                                i.Total = posSum;
                                i.Payed = -negSum;
                                i.Booked = true;
                                i.AmountToPay = posSum + negSum;
                            }

                            // The due date comes from the trans-date-due slot of the posting
                            // transaction. Read errors are ignored here.
                            var dict = ReadSlotData(_dbHelper, i.PostTxnGuid!, "trans-date-due", out var exz);
                            if (dict.TryGetValue("trans-date-due", out var dueDate))
                            {
                                if (dueDate is DateTime dt)
                                {
                                    i.DueDate = dt;
                                }
                            }
                        }
                    }

                    return list;
                }
                finally
                {
                    if (!wasOpen)
                    {
                        _dbHelper.CloseConnection();
                    }
                }
            }
        }

        /// <summary>
        /// Reads several invoices over one connection. Ids without a matching row are skipped, so
        /// the list can be shorter than the input. Returns null if the connection cannot be opened.
        /// </summary>
        public List<Invoice> GetInvoices(IEnumerable<string> invoiceIds)
        {
            List<Invoice> list = new();
            lock (_dbHelperLock)
            {
                // Record whether the database was already open
                bool wasOpen = _dbHelper.IsOpen;

                try
                {
                    if (!wasOpen && !_dbHelper.OpenConnection(out var ex)) return null!;
                    foreach (var invoiceId in invoiceIds)
                    {
                        var inv = LocalGetInvoice(invoiceId);
                        if (inv != null) list.Add(inv);
                    }
                    return list;
                }
                finally
                {
                    if (!wasOpen)
                    {
                        _dbHelper.CloseConnection();
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the connection cannot be opened or no invoice has this id. Calculation
        /// errors come back on the invoice itself, through Valid and ErrorMsg.
        /// </summary>
        public Invoice? GetInvoice(string invoiceId)
        {
            lock (_dbHelperLock)
            {
                // Record whether the database was already open
                bool wasOpen = _dbHelper.IsOpen;

                try
                {
                    if (!wasOpen && !_dbHelper.OpenConnection(out var ex)) return null;

                    return LocalGetInvoice(invoiceId);
                }
                finally
                {
                    if (!wasOpen)
                    {
                        _dbHelper.CloseConnection();
                    }
                }
            }
        }

        /// <summary>
        /// Copies the header columns that overviews and full invoices share. Buyer is never null,
        /// because an unresolved owner gives an empty CustomerData. JobData is set only when
        /// owner_type is the job owner type and the guid is a known job.
        /// </summary>
        private void ReadIntoInvoice(InvoiceBase invoice, DbDataReader rd)
        {
            var notes = ReadValue<string>(rd, "notes");
            var probablyCusGuidOrJob = ReadValue<string>(rd, "owner_guid");

            invoice.Guid = ReadValue<string>(rd, "guid");
            invoice.PostLotGuid = ReadValue<string>(rd, "post_lot");
            invoice.PostTxnGuid = ReadValue<string>(rd, "post_txn");
            invoice.TermsGuid = ReadValue<string>(rd, "terms");
            invoice.InvoiceId = ReadValue<string>(rd, "id");
            invoice.InvoiceDate = ReadValue<DateTime?>(rd, "date_posted");
            invoice.DateOpened = ReadValue<DateTime?>(rd, "date_opened");
            invoice.Active = (ReadValue<long?>(rd, "active") ?? 0) != 0;

            var curGuid = ReadValue<string>(rd, "currency");
            // An unknown currency guid gives an empty currency string.
            invoice.Currency = _commoditiesGuidDict.TryGetValue(curGuid, out var comm) ? comm.CurrencySymbol ?? string.Empty : string.Empty;
            invoice.Symbol = CurrencyHelper.GetCurrencySymbol(invoice.Currency);

            invoice.Notes = new NotesParser(notes, _appSettingsData.NotesDelimiter);

            invoice.Buyer = GetCustomerByGuidOrJob(probablyCusGuidOrJob) ?? new CustomerData();
            // A NULL owner_type reads as 0.
            var ownerType = ReadValue<int>(rd, "owner_type");
            if (ownerType == (int)Job.OwnerTypes.Job)
            {
                if (_jobs.TryGetValue(probablyCusGuidOrJob, out var j))
                {
                    invoice.JobData = j;
                }
            }

            if (invoice.InvoiceDate?.Year == 1970) invoice.InvoiceDate = null;
        }

        /// <summary>
        /// Sets IsCreditNote from the invoice's credit-note slot: an integer 1 marks a credit note
        /// and clears its due date. Any other integer clears the flag, and a missing or non-integer
        /// slot leaves it untouched. A slot read error returns false with its message.
        /// </summary>
        private bool TryFillCreditNote(Invoice invoice, out string? msg)
        {
            msg = null;
            var slots = ReadSlotData(_dbHelper, invoice.Guid!, "credit-note", out var exz);
            if (exz != null)
            {
                msg = exz.Message;
                return false;
            }
            if (slots.TryGetValue("credit-note", out var cnote))
            {
                if (cnote is long l)
                {
                    invoice.IsCreditNote = l == 1;
                    if (invoice.IsCreditNote)
                    {
                        invoice.DueDate = null;
                    }
                }
            }
            return true;
        }
        /// <summary>
        /// Credit notes never get a due date. Drafts keep whatever they already had. Posted
        /// invoices take the trans-date-due slot of their posting transaction when it holds a date.
        /// </summary>
        private bool TryFillDueDate(Invoice invoice, out string? msg)
        {
            msg = null;

            if (invoice.IsCreditNote)
            {
                invoice.DueDate = null;
            }
            else if (!string.IsNullOrEmpty(invoice.PostTxnGuid)) // a draft has no posting transaction, nor a due date
            {
                var slots = ReadSlotData(_dbHelper, invoice.PostTxnGuid!, "trans-date-due", out var exz);
                if (exz != null)
                {
                    msg = exz.Message;
                    return false;
                }
                if (slots.TryGetValue("trans-date-due", out var dueDate))
                {
                    if (dueDate is DateTime dt)
                    {
                        invoice.DueDate = dt;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Reads the delivery date from the invoice note key named in the settings, parsed exactly
        /// with the configured format and the invariant culture. A missing or blank note is
        /// accepted. A value that does not match returns false, with a message naming the expected
        /// format.
        /// </summary>
        private bool TryFillDeliveryDate(Invoice invoice, out string? msg)
        {
            msg = null;
            var a = invoice.Notes.Dict.FindUsingAlias(_aliasTable, _appSettingsData.DeliveryDateNotes ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(a))
            {
                if (DateTime.TryParseExact(a, _appSettingsData.DeliveryDateFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
                {
                    invoice.DeliveryDate = parsedDate;
                }
                else
                {
                    msg = $"Invalid delivery date format: {a}! Expecting format: {_appSettingsData.DeliveryDateFormat}. Check 'appsettings.json'";
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Chooses the payment terms text: the bill terms description, or the configured default.
        /// When the amount to pay is within the ignore threshold (0.00 against a threshold of 0.01,
        /// say) and a nothing-to-pay text is configured, that text replaces the terms and the due
        /// date is cleared. AmountToPay must already be computed. Placeholders are expanded last,
        /// and the method always returns true.
        /// </summary>
        private bool TryFillPaymentTerms(Invoice invoice, out string? msg)
        {
            msg = null;
            invoice.TermsDescription = string.IsNullOrEmpty(invoice.Terms?.Description) ? _appSettingsData.PaymentTerms ?? string.Empty : invoice.Terms!.Description;
            // for credit notes or if the prices are all zero replace the default with different text, taken from the appsettings.
            if (invoice.AmountToPay != null)
            {
                if (Math.Abs(invoice.AmountToPay.Value) <= _appSettingsData.PaymentTermsIgnoreAmount)
                {
                    if (!string.IsNullOrEmpty(_appSettingsData.PaymentTermsNothingToPay))
                    {
                        invoice.TermsDescription = _appSettingsData.PaymentTermsNothingToPay;
                        invoice.DueDate = null;
                    }
                }
            }
            UpdateLanguageTerms(invoice);
            return true;
        }

        /// <summary>
        /// Fills project id, project name, contract, purchase order, sales order and buyer
        /// reference from note keys named in the settings, each looked up through the alias table.
        /// Only non-blank values are taken, except for the purchase order.
        /// </summary>
        private bool TryFillReferences(Invoice invoice, out string? msg)
        {
            msg = null;
            var a = invoice.Notes.Dict.FindUsingAlias(_aliasTable, _appSettingsData.ProjectRefNotes ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(a))
            {
                invoice.ProjectId = a;
            }

            a = invoice.Notes.Dict.FindUsingAlias(_aliasTable, _appSettingsData.ProjectNameNotes ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(a))
            {
                invoice.ProjectName = a;
            }

            a = invoice.Notes.Dict.FindUsingAlias(_aliasTable, _appSettingsData.ContractRefNotes ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(a))
            {
                invoice.Contract = a;
            }

            a = invoice.Notes.Dict.FindUsingAlias(_aliasTable, _appSettingsData.PurchaseOrderRefNotes ?? string.Empty);
            // Any value, even an empty one, counts as an explicit purchase order. Only a missing
            // key falls back to the job id.
            if (a != null)
            {
                invoice.PurchaseOrder = a;
            }
            else // JobRef as default for PurchaseOrderRef
            {
                if (invoice.JobData != null)
                {
                    invoice.PurchaseOrder = invoice.JobData.Id ?? string.Empty;
                }
            }

            a = invoice.Notes.Dict.FindUsingAlias(_aliasTable, _appSettingsData.SalesOrderRefNotes ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(a))
            {
                invoice.SalesOrder = a;
            }

            // Buyer is the instance held in the customer cache, so this reference also stays on
            // that customer afterwards.
            a = invoice.Buyer.Notes?.Dict.FindUsingAlias(_aliasTable, _appSettingsData.BuyerRefNotes ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(a))
            {
                invoice.Buyer.BuyerReference = a;
            }
            return true;
        }

        /// <summary>
        /// Parses an entry's action column as notes and marks each key in invoice.Actions. Text
        /// without the delimiter is treated as a value of the default action. With the default
        /// delimiter ':=' and a default action of Work, the action Travel becomes Work:=Travel.
        /// </summary>
        private void SetAction(Invoice invoice, InvoiceEntry entry, string? notes, string defaultAction = "")
        {
            // Empty or whitespace settings fall back to the default delimiter for the containment
            // test, but the parser below still receives the configured value.
            var np = string.IsNullOrWhiteSpace(_appSettingsData.NotesDelimiter) ? NotesParser.DefaultDelimiter : _appSettingsData.NotesDelimiter;
            // prepend default action notes if notes does not contain :=
            if (!string.IsNullOrEmpty(notes) && !notes.Contains(np))
            {
                notes = defaultAction + np + notes;
            }

            entry.Notes = new NotesParser(notes, _appSettingsData.NotesDelimiter, _appSettingsData.ActionNotesLineDelimiter);
            if (entry.Notes.Dict != null)
            {
                foreach (var kvp in entry.Notes.Dict)
                {
                    invoice.Actions[kvp.Key] = true;
                }
            }
        }

        /// <summary>
        /// Builds a full invoice in stages: the header and terms; the slot flags, dates and note
        /// references; the lot splits and the culture; then every entry with discount, tax and
        /// two-place rounding; and finally the totals, payment terms and text expansion. Failures
        /// of the fill steps and any exception collect in retVal, so the last message wins, and the
        /// invoice is still returned with Valid false and ErrorMsg set. Returns null only when no
        /// row has this id. The connection must already be open.
        /// </summary>
        private Invoice? LocalGetInvoice(string invoiceId)
        {
            Invoice? invoice = null;
            string? retVal = null;
            string? msg = null;
            try
            {
                using (var cmd = _dbHelper.CreateCommand("SELECT * from invoices WHERE id=@id"))
                {
                    _dbHelper.AddWithValue(cmd, "id", invoiceId);

                    using (var rd = cmd.ExecuteReader())
                    {
                        if (rd.Read())
                        {
                            invoice = new Invoice();
                            ReadIntoInvoice(invoice, rd);
                            // Unknown terms give an empty BillTerms rather than null, unlike
                            // customers, whose Terms can be null.
                            invoice.Terms = !string.IsNullOrEmpty(invoice.TermsGuid) && _billTerms.TryGetValue(invoice.TermsGuid, out var t) ? t : new BillTerms();
                        }
                    }
                }
                if (invoice == null) return null;
                // Processing continues after a failed step; each later failure overwrites retVal.
                if (!TryFillCreditNote(invoice, out msg)) { retVal = msg; };
                if (!TryFillDueDate(invoice, out msg)) { retVal = msg; };
                if (!TryFillReferences(invoice, out msg)) { retVal = msg; };
                if (!TryFillDeliveryDate(invoice, out msg)) { retVal = msg; };
                // Provisional only; Valid is recomputed from retVal at the end.
                invoice.Valid = true;

                decimal posSum, negSum;
                // A failed lot read gives an empty list, so the invoice counts as unbooked and
                // negSum keeps whatever was summed before the failure.
                invoice.Transactions = GetTransactionsByLot(invoice.PostLotGuid, out posSum, out negSum, out _) ?? new List<TransactionSplit>();
                invoice.Booked = invoice.Transactions.Count > 0;
                invoice.localItems = new List<InvoiceEntry>();
                invoice.localSumItems = new List<InvoiceEntry>();

                invoice.Symbol = CurrencyHelper.GetCurrencySymbol(invoice.Currency);

                // The culture must be set before the entry loop, because tax category data is
                // looked up for invoice.CI.
                DetermineCulture(invoice);

                // Collect unique invoice tax codes. Start with positions. Continue with buyer notes.
                HashSet<string> uniqueCodesSet = new HashSet<string>();

                invoice.TaxCodes = new List<TaxData>();

                // Each invoice can have several 'position' records
                using (var cmd = _dbHelper.CreateCommand("SELECT * from entries WHERE invoice=@id order by date ASC, date_entered ASC"))
                {
                    // Positions are numbered from 1, in query order: by date, then by entry time.
                    int localPosition = 0;
                    _dbHelper.AddWithValue(cmd, "id", invoice.Guid!);

                    using (var rd = cmd.ExecuteReader())
                    {
                        while (rd.Read())
                        {
                            // Unfortunately, Price seems to be broken in version 2.6 of GnuCash and always stores the same as Value. In version 3.x it is fine. We'll keep them both here for now and see what we can do about it.
                            var quantity = ReadValue<Int64?>(rd, "quantity_num") ?? 0;
                            // Quantity and price are rationals; a NULL numerator counts as 0 and a
                            // NULL denominator as 1. For example, quantity_num 250 over 100 gives
                            // 2.5 units.
                            var unitQuantity = ReadValue<Int64?>(rd, "quantity_denom") ?? 1;
                            var unitPrice = ReadValue<Int64?>(rd, "i_price_num") ?? 0;
                            var unitPriceDenom = ReadValue<Int64?>(rd, "i_price_denom") ?? 1;

                            var entryUnitPrice = (decimal)unitPrice / unitPriceDenom;
                            var entryQuantity = (decimal)quantity / unitQuantity;

                            // One should expect these to be negative for credit notes. But they are always positive
                            if (invoice.IsCreditNote)
                            {
                                entryQuantity = -entryQuantity;
                            }

                            var discount = ReadValue<Int64?>(rd, "i_discount_num") ?? 0;
                            var discountDenom = ReadValue<Int64?>(rd, "i_discount_denom") ?? 1;

                            // The discount is a percentage or an amount depending on DiscountType;
                            // at this point both are kept as the raw number.
                            var entryDiscount = (decimal)discount / discountDenom;

                            var entryTaxIncluded = ReadValue<Int64?>(rd, "i_taxincluded") != 0;
                            var entryTaxable = ReadValue<Int64?>(rd, "i_taxable") != 0;
                            var entryTaxTableGuid = ReadValue<string>(rd, "i_taxtable");
                            // A tax table is used only for taxable entries whose table guid is
                            // known; any other entry is handled as untaxed.
                            var entryTaxTable = entryTaxable && (entryTaxTableGuid != null) && _taxTables.ContainsKey(entryTaxTableGuid) ? _taxTables[entryTaxTableGuid] : null;

                            // Enum.Parse needs the stored text to match a DiscountTypes or
                            // DiscountHows member name. Anything else throws, and the invoice ends
                            // with an error message.
                            var entryDiscountType = (DiscountTypes)Enum.Parse(typeof(DiscountTypes), ReadValue<string>(rd, "i_disc_type"));
                            var entryDiscountHow = (DiscountHows)Enum.Parse(typeof(DiscountHows), ReadValue<string>(rd, "i_disc_how"));

                            decimal entryTotalTaxAmount = 0, entryTotalTaxRate = 0;

                            var entry = new InvoiceEntry() { Guid = ReadValue<string>(rd, "guid") };

                            entry.Position = (localPosition + 1).ToString();
                            entry.Date = ReadValue<DateTime?>(rd, "date");
                            entry.DateEntered = ReadValue<DateTime?>(rd, "date_entered");
                            entry.Description = ReadValue<string>(rd, "description");
                            entry.Quantity = entryQuantity;
                            entry.Price = entryUnitPrice;
                            entry.Taxable = entryTaxable;
                            entry.TaxIncluded = entryTaxIncluded;
                            entry.TaxTableRef = entryTaxTable;
                            entry.Discount = entryDiscount;
                            entry.DiscountType = entryDiscountType;
                            entry.DiscountHow = entryDiscountHow;

                            SetAction(invoice, entry: entry, notes: ReadValue<string>(rd, "action"), defaultAction: _appSettingsData.DefaultAction);

                            // All Percent entries of the table are added and divided by 100, so
                            // entries of 19 and 7 give 0.26. Value entries are added as a fixed
                            // amount.
                            bool hasEntryTaxes = entryTaxable && entryTaxTable != null && entryTaxTable.TableEntries.Count > 0;
                            // NOTE: For this to work for taxes composed of several tax tables, we probably have to use a loop here to analyze each tax table separately.
                            // NOTE: Maybe we also have to analyze the flag that says whether a tax is additive to another tax or not.
                            if (hasEntryTaxes)
                            {
                                foreach (var te in entryTaxTable!.TableEntries)
                                {
                                    switch (te.TaxType)
                                    {
                                        case TaxTypes.Value:
                                            entryTotalTaxAmount += te.Amount;
                                            break;
                                        case TaxTypes.Percent:
                                            entryTotalTaxRate += te.Amount;
                                            break;
                                    }
                                }
                                entryTotalTaxRate /= 100;
                            }

                            //From here the calculation tries to imitate the SAP accounting system rules of 'Plusberechnung'
                            //For each position the netAmount, discountValue, taxValue, and grossAmount is calculated. Discounting has several settings.
                            //The summation is then used to calculate the taxTypeSums. The netto-sum and the tax are then rounded.

                            // Set Default values
                            entry.TaxCategory = "S";

                            // zero for bank account invoices
                            if (entryTotalTaxRate == 0 && entryTotalTaxAmount == 0)
                            {
                                // Only entries without any tax reach this branch. The category is
                                // searched in order: the tax table name after alias filtering,
                                // then the invoice notes, then the buyer notes. A category with
                                // data for the culture fills td. A category that is named in notes
                                // but has no tax data ends the search with an error. No category
                                // at all also sets an error. In both error cases the entry keeps
                                // the default S category.
                                TaxData? td = null;
                                string? taxCategory = entryTaxTable?.Name ?? string.Empty;
                                taxCategory = _aliasTable.Filter(taxCategory);

                                if (string.IsNullOrEmpty(taxCategory) || !_taxDataContainer.GetDataForCulture(invoice.CI, taxCategory, ref td))
                                {
                                    taxCategory = invoice.Notes.Dict.GetOrDefault(ConstantsEnums.TaxCategoryKey, string.Empty);
                                    if (!string.IsNullOrEmpty(taxCategory) && !_taxDataContainer.GetDataForCulture(invoice.CI, taxCategory, ref td))
                                    {
                                        retVal = $"The 'taxData.json' file does not contain a description for the '{taxCategory}' category defined in the invoice notes.";
                                    }
                                    if (string.IsNullOrEmpty(taxCategory))
                                    {
                                        taxCategory = invoice.Buyer.Notes?.Dict.GetOrDefault(ConstantsEnums.TaxCategoryKey, string.Empty) ?? string.Empty;
                                        if (!string.IsNullOrEmpty(taxCategory) && !_taxDataContainer.GetDataForCulture(invoice.CI, taxCategory, ref td))
                                        {
                                            retVal = $"'taxData.json' does not contain a description for the '{taxCategory}' category defined in the buyer's notes. The buyer is '{invoice.Buyer.Company?.Name}'.";
                                        }
                                        if (string.IsNullOrEmpty(taxCategory))
                                        {
                                            retVal = "If an invoice contains no taxes, a tax category must be defined in the invoice notes (e.g. 'taxCategory:AE') or in the buyer's notes in the same way.";
                                        }
                                    }
                                }

                                // If there is a tax category for the actual invoice entry, set this category as tax header if it is
                                // the first and tax category not already exist in hash
                                // First address must be the main invoice address. The header tax category is added at the end of the xml in the VATSummary.
                                if (td != null && !string.IsNullOrEmpty(td.TaxCategory))
                                {
                                    entry.TaxData = td;
                                    entry.TaxCategory = td.TaxCategory;
                                    // invoice.TaxCodes gets each category only once, in the order
                                    // of first appearance.
                                    if (!uniqueCodesSet.Contains(td.TaxCategory))
                                    {
                                        invoice.TaxCodes.Add(td);
                                        uniqueCodesSet.Add(td.TaxCategory);
                                    }
                                }
                            }

                            // No recognized tax category, set default tax category
                            if (entry.TaxData == null)
                            {
                                // Standard rates
                                entry.TaxData = new()
                                {
                                    TaxCategory = "S",
                                    TaxReasons = null,
                                    VatexCode = "",
                                };
                            }

                            // Line value before tax and discount handling: 2.5 units at 40 give
                            // 100. When prices include tax, the fixed tax amount is removed and
                            // the rest divided by 1 plus the rate, so 119 at 19% becomes 100. The
                            // unit price is then recomputed from that net value, or divided
                            // directly by 1 plus the rate when the quantity is zero.
                            var entryPrice = entry.Price * entry.Quantity;

                            // If prices include tax
                            if (hasEntryTaxes && entry.TaxIncluded)
                            {
                                // Erase TaxAmount
                                entryPrice -= entryTotalTaxAmount;

                                // Divide with tax
                                entryPrice /= (1 + entryTotalTaxRate);

                                // Set Price
                                entry.Price = entryQuantity != 0.0m ? entryPrice / entryQuantity : entry.Price / (1 + entryTotalTaxRate);
                            }

                            // entryPrice is the base for tax and entryNetPrice the net line
                            // amount. They differ only after a post-tax or same-time discount.
                            var entryNetPrice = entryPrice;

                            // Worked example with 100 at 19% and a 10% discount. Post-tax takes
                            // 10% of the gross 119, giving a discount of 11.9, net 88.1 and tax 19
                            // on 100. Pre-tax takes 10% of 100, giving net 90 and tax 17.1 on 90.
                            // Same-time gives net 90 with tax 19 on 100. A discount given as an
                            // amount is subtracted as it stands.
                            if (entryDiscount != 0)
                            {
                                if (entryDiscountHow == DiscountHows.POSTTAX)
                                {
                                    // Percent of the price including taxes
                                    if (entryDiscountType == DiscountTypes.PERCENT)
                                    {
                                        var entryRateTaxAmount = entryPrice * entryTotalTaxRate;

                                        var entryGrossPrice = entryPrice + entryRateTaxAmount + entryTotalTaxAmount;

                                        entryDiscount /= 100;

                                        entryDiscount = entryGrossPrice * entryDiscount;
                                    }

                                    entryNetPrice = entryPrice - entryDiscount;
                                }
                                else if (entryDiscountHow == DiscountHows.PRETAX || entryDiscountHow == DiscountHows.SAMETIME)
                                {
                                    // Percent of the price
                                    if (entryDiscountType == DiscountTypes.PERCENT)
                                    {
                                        entryDiscount /= 100;

                                        entryDiscount = entryPrice * entryDiscount;
                                    }

                                    entryNetPrice = entryPrice - entryDiscount;

                                    // Taxes are calculated from the discounted price
                                    if (entryDiscountHow == DiscountHows.PRETAX)
                                    {
                                        entryPrice = entryNetPrice;
                                    }
                                }
                            }

                            // Calculate British rounding
                            var entryTotalBritishTaxAmount = 0.0m;
                            // For a table with one 19% entry and a base of 90, the tax is 17.1 and
                            // the rate key is 19, the percentage rather than the fraction.
                            var entryTotalBritishTaxRate = 0.0m;

                            if (hasEntryTaxes)
                            {
                                // Evaluate all taxes
                                foreach (var taxTableEntry in entryTaxTable!.TableEntries)
                                {
                                    switch (taxTableEntry.TaxType)
                                    {
                                        case TaxTypes.Value:
                                            entryTotalBritishTaxAmount += taxTableEntry.Amount;

                                            // Absolute tax
                                            entryTotalBritishTaxRate = 0.0m;

                                            // A Value entry in the table aborts the whole invoice
                                            // through the outer catch, which turns this message
                                            // into ErrorMsg.
                                            throw new Exception("Tax values are not supported");
                                        case TaxTypes.Percent:
                                            var taxRate = taxTableEntry.Amount / 100;
                                            // Calculate tax amount as Price * TaxRate for each tax
                                            var taxValue = entryPrice * taxRate;

                                            entryTotalBritishTaxAmount += taxValue;

                                            entryTotalBritishTaxRate = taxTableEntry.Amount;

                                            break;
                                    }
                                }
                            }

                            // Taxes are grouped by rate key. Each group accumulates the unrounded
                            // net and tax, so rounding happens once per group after the loop.
                            // Entries without tax are not grouped.
                            if (entryTotalBritishTaxAmount != 0)
                            {
                                if (!invoice._taxEntries.TryGetValue(entryTotalBritishTaxRate, out var invoiceTaxEntry))
                                {
                                    invoiceTaxEntry = new InvoiceTaxEntry() { TaxRate = entryTotalBritishTaxRate, TaxSum = 0.0m };
                                    invoice._taxEntries[entryTotalBritishTaxRate] = invoiceTaxEntry;
                                }
                                invoiceTaxEntry.Netto += entryNetPrice;
                                invoiceTaxEntry.TaxSum += entryTotalBritishTaxAmount;
                            }

                            // Line values are rounded to two places away from zero: 17.125 becomes
                            // 17.13 and -2.345 becomes -2.35. PriceElement is the rounded net
                            // divided by the quantity, or the unit price when the quantity is
                            // zero.
                            entry.NetAmount = Math.Round(entryNetPrice, 2, MidpointRounding.AwayFromZero);
                            entry.DiscountValue = entryDiscount;
                            entry.TaxValue = Math.Round(entryTotalBritishTaxAmount, 2, MidpointRounding.AwayFromZero);
                            entry.GrossAmount = entry.NetAmount + entry.TaxValue;
                            entry.PriceElement = entryQuantity != 0.0m ? entry.NetAmount / entryQuantity : entry.Price;

                            // NOTE: To imitate the "Plusrechnung" there should actually be 3 virtual versions of these values.
                            // NOTE: One at the "position level" that is equal to the values displayed here. 
                            // NOTE: One at the "group level" that should be a summation of the rounded individual position values above.
                            // NOTE: One at the "summarization level" that is the sum of the individual group fields
                            // NOTE: Actually we get the sums at the summarization level from GnuCash since they are already calculated.

                            // Debug infos for comparing eInvoce calculations to the values taken from exported Gnucash pdfs
                            Trace.WriteLine($"Netto:{entry.NetAmount}, Discount:{entry.DiscountValue}, Tax:{entry.TaxValue}, Result:{entry.GrossAmount}");

                            // localSumItems holds running totals. The first element is the entry
                            // itself; each later one adds the entry to the previous total, so nets
                            // of 10.00 and 5.50 give 10.00 and 15.50.
                            if (localPosition == 0)
                            {
                                invoice.localSumItems.Add(entry);
                            }
                            else
                            {
                                var entrySum = new InvoiceEntry()
                                {
                                    Quantity = entryQuantity + invoice.localSumItems[localPosition - 1].Quantity,
                                    NetAmount = entry.NetAmount + invoice.localSumItems[localPosition - 1].NetAmount,
                                    GrossAmount = entry.GrossAmount + invoice.localSumItems[localPosition - 1].GrossAmount,
                                    TaxValue = entry.TaxValue + invoice.localSumItems[localPosition - 1].TaxValue,
                                };

                                invoice.localSumItems.Add(entrySum);
                            }


                            // The GrossAmountSum added up here is replaced after the loop by a
                            // value built from the net sum and the grouped tax.
                            invoice.NetAmountSum += entry.NetAmount;
                            invoice.GrossAmountSum += entry.GrossAmount;
                            invoice.localItems.Add(entry);
                            localPosition++;
                        }
                        // Set after the loop, so an invoice without entries still gets a type.
                        invoice.InvoiceTypeName = invoice.IsCreditNote ? InvoiceTypes.CREDITNOTE : InvoiceTypes.INVOICE;
                    }


                    // Keeps the unrounded tax total, to measure how much the per-group rounding
                    // changes it.
                    var tempTaxSum = 0.0m;
                    // NOTE: A summarizer that exceeds 2 decimal places can lead to unwanted rounding differences. Here only the already rounded invoice values at the position level are added on a group level.
                    // NOTE: Several more summarizer levels can be added, if sums can also contain allready summarized levels
                    foreach (var invoiceTaxEntry in invoice._taxEntries)
                    {
                        tempTaxSum += invoiceTaxEntry.Value.TaxSum;

                        // Each rate group is rounded once: an unrounded 17.125 becomes 17.13, and
                        // RoundingDiff below records the 0.005.
                        invoiceTaxEntry.Value.TaxSum = Math.Round(invoiceTaxEntry.Value.TaxSum, 2, MidpointRounding.AwayFromZero);

                        invoice.TaxSum += invoiceTaxEntry.Value.TaxSum;
                    }

                    // NOTE: Should the key value used for the Hash (tax rate) also be rounded here ???


                    // Grund Calculation from sums
                    invoice.GrossAmountSum = Math.Round(invoice.NetAmountSum + invoice.TaxSum, 2, MidpointRounding.AwayFromZero);

                    // The gross total above is the rounded net sum plus the rounded group taxes,
                    // not the sum of the line gross amounts, so the two can differ by a cent.
                    invoice.TaxSum = Math.Round(invoice.TaxSum, 2, MidpointRounding.AwayFromZero);

                    // Payments in the lot are ignored for credit notes. For invoices negSum is
                    // negative, so a gross of 119 with payments of -119 leaves 0 to pay, which
                    // makes a booked invoice AllPayed.
                    if (invoice.InvoiceTypeName == InvoiceTypes.CREDITNOTE)
                    {
                        invoice.Payed = 0.0m;
                        negSum = 0.0m;
                    }
                    else
                    {
                        invoice.Payed = -negSum;
                    }
                    invoice.AmountToPay = invoice.GrossAmountSum + negSum;
                    invoice.Booked = invoice.Transactions.Count > 0;
                    invoice.AllPayed = invoice.Booked && invoice.AmountToPay == 0;
                    invoice.RoundingDiff = invoice.TaxSum - tempTaxSum;

                    invoice.Seller = _seller;

                    // Runs after AmountToPay is known, because the nothing-to-pay text depends on
                    // it.
                    if (!TryFillPaymentTerms(invoice, out msg)) { retVal = msg; };

                    // Template expansion runs after all totals are set, so placeholders see the
                    // final values. Separate settings control it for notes and for item
                    // descriptions.
                    if (_appSettingsData.TranslateNotes)
                    {
                        if (invoice.Buyer.Notes != null)
                            UpdateLanguageNotes(invoice, invoice.Buyer.Notes);

                        UpdateLanguageNotes(invoice, invoice.Notes);
                    }

                    if (_appSettingsData.TranslateItems)
                    {
                        UpdateLanguageItems(invoice);
                    }

                    // The invoice type text is translated for the culture chosen earlier.
                    invoice.InvoiceType = InvoiceTypeHelper.GetTranslation(invoice.InvoiceTypeName, invoice.CI);
                }
            }
            catch (Exception ex)
            {
                // Any exception ends the calculation, including KeyNotFoundException from a cache
                // and the tax value exception. Fields set so far remain on the returned invoice.
                retVal = ex.Message;
            }
            if (invoice == null) { return null; }
            invoice.Valid = retVal == null;
            invoice.ErrorMsg = retVal ?? string.Empty;
            return invoice;
        }

        /// <summary>
        /// Expands placeholders only when the terms text contains an opening brace. A failed
        /// expansion leaves the text unchanged.
        /// </summary>
        private void UpdateLanguageTerms(Invoice invoice)
        {
            if (invoice.TermsDescription.Contains("{"))
            {
                var result = FluidSupport.TryExpand(invoice.TermsDescription, invoice, invoice.CI);
                if (result.IsSuccess && result.Value != null)
                {
                    invoice.TermsDescription = result.Value;
                }
            }
        }

        /// <summary>
        /// Applies the same rule to every line item description, rendered with the invoice and its
        /// culture.
        /// </summary>
        private void UpdateLanguageItems(Invoice invoice)
        {
            foreach (var d in invoice.localItems)
            {
                if (d.Description.Contains("{"))
                {
                    var result = FluidSupport.TryExpand(d.Description, invoice, invoice.CI);
                    if (result.IsSuccess && result.Value != null)
                    {
                        d.Description = result.Value;
                    }
                }
            }
        }

        /// <summary>
        /// Expands each note line that contains a brace and writes the result into the array
        /// obtained from List. UpdateLine is called only if at least one line changed.
        /// </summary>
        private void UpdateLanguageNotes(Invoice invoice, NotesParser notesParser)
        {
            var notesLines = notesParser.List;
            var changed = false;
            for (var lin = 0; lin < notesLines.Length; ++lin)
            {
                var noteLine = notesLines[lin];
                // NOTE: Expensive code to find substitutions every time
                if (noteLine.Contains("{"))
                {
                    var result = FluidSupport.TryExpand(noteLine, invoice, invoice.CI);
                    if (result.IsSuccess && result.Value != null)
                    {
                        notesLines[lin] = result.Value;
                        changed = true;
                    }
                }
            }
            if (changed) notesParser.UpdateLine();
        }

        /// <summary>
        /// Tries culture first, then defaultCulture (or the current culture's name when that is
        /// null), then the current culture itself, logging each fallback. A null culture becomes an
        /// empty name, which .NET accepts as the invariant culture, so no fallback happens in that
        /// case.
        /// </summary>
        private void SetInvoiceCulture(Invoice invoice, string? culture, string? defaultCulture, string msg)
        {
            try
            {
                invoice.CI = new CultureInfo(culture ?? string.Empty);
            }
            catch (Exception exce)
            {
                log.Warn($"Invalid culture in {msg}:{culture}:{exce.Message}. Set default culture");
                try
                {
                    invoice.CI = new CultureInfo(defaultCulture ?? CultureInfo.CurrentCulture.Name);
                }
                catch (Exception exx)
                {
                    log.Warn($"Invalid default culture:{defaultCulture}:{exx.Message}. Set Current culture");
                    invoice.CI = CultureInfo.CurrentCulture;
                }
            }
        }

        /// <summary>
        /// Force mode always uses the configured culture. Otherwise the first source present wins:
        /// a Culture key in the invoice notes, then one in the buyer notes, then the culture set on
        /// the buyer address, then the current culture. The configured culture only serves as the
        /// fallback for an invalid value.
        /// </summary>
        private void DetermineCulture(Invoice invoice)
        {
            if (_appSettingsData.CultureMode == AppSettingsData.CultureModes.Force)
            {
                SetInvoiceCulture(invoice, _appSettingsData.Culture, CultureInfo.CurrentCulture.ToString(), "Force Culture");
            }
            else
            {
                if (invoice.Notes != null && invoice.Notes.Dict.TryGetValue(CultureInfoName, out var ver))
                {
                    SetInvoiceCulture(invoice, culture: ver, defaultCulture: _appSettingsData.Culture, "Invoice Culture");
                    return;
                }
                if (invoice.Buyer.Notes != null && invoice.Buyer.Notes.Dict.TryGetValue(CultureInfoName, out var bver))
                {
                    SetInvoiceCulture(invoice, culture: bver, defaultCulture: _appSettingsData.Culture, "Buyer Culture");
                    return;
                }

                // Use the culture that has been determined for the buyers address
                if (invoice.Buyer.Address != null && !string.IsNullOrEmpty(invoice.Buyer.Address.Culture))
                {
                    SetInvoiceCulture(invoice, culture: invoice.Buyer.Address.Culture, defaultCulture: _appSettingsData.Culture, "Buyer Culture");
                    return;
                }

                invoice.CI = CultureInfo.CurrentCulture;
            }
        }

        /// <summary>
        /// Splits notes into lines, then each line at its first colon. The key is lowercased but
        /// not trimmed and the value is trimmed, so 'Ref: A1' gives ref and A1. A line without a
        /// colon, or one starting with a colon, becomes a key with an empty value. Empty lines are
        /// dropped, and a repeated key keeps its last value. This uses a single colon, not the
        /// configured NotesDelimiter.
        /// </summary>
        public static Dictionary<string, string> ParseNotes(string notes)
        {
            var dict = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(notes))
            {
                var lines = notes.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
                foreach (var line in lines)
                {
                    if (!string.IsNullOrEmpty(line))
                    {
                        var ix = line.IndexOfAny(new[] { ':' });
                        if (ix > 0)
                        {
                            var key = line.Substring(0, ix).ToLowerInvariant(); // obere/untere groß-kleinschreibung
                            var value = line.Substring(ix + 1).Trim();
                            dict[key] = value;
                        }
                        else
                        {
                            dict[line] = string.Empty;
                        }
                    }
                }
            }
            return dict;
        }

        /// <summary>
        /// Reverses ParseNotes: writes key:value per line, or the bare key when the value is empty,
        /// joined with LF and without a trailing newline. Null or empty input gives an empty
        /// string.
        /// </summary>
        public static string CreateNotes(Dictionary<string, string> notesDict)
        {
            if (notesDict == null || notesDict.Count == 0) return string.Empty;
            var sb = new StringBuilder();
            foreach (var kv in notesDict)
            {
                if (!string.IsNullOrEmpty(kv.Value))
                {
                    sb.Append($"{kv.Key}:{kv.Value}\n");
                }
                else
                {
                    sb.Append($"{kv.Key}\n");
                }
            }
            if (sb.Length > 0) { sb.Length -= 1; }
            return sb.ToString();
        }

        /// <summary>
        /// The message names the table, and the original exception stays as InnerException.
        /// </summary>
        private Exception CreateTableReadException(string tableName, Exception innerException)
        {
            return new Exception($"There was an error reading data from table '{tableName}'", innerException);
        }

        /// <summary>
        /// Converts a column to T. DBNull gives default(T): null for reference and nullable types,
        /// 0 for plain numbers. Integer columns are converted between int and long as requested,
        /// and DateTime columns stored as text are parsed with the yyyy-MM-dd HH:mm:ss pattern. Any
        /// failure, a missing column or an impossible conversion, is rethrown with the column name
        /// and the original as inner exception.
        /// </summary>
        private T? ReadValue<T>(System.Data.Common.DbDataReader reader, string column)
        {
            try
            {
                object raw = reader[column];
                if (raw is System.DBNull) return default(T);

                Type t = typeof(T);

                // Whichever of int or long the reader returns, a long or int target, nullable or
                // not, gets a value of its own type.
                if (raw is int || raw is long)
                {
                    if (t == typeof(long?) || t == typeof(long))
                    {
                        return (T)Convert.ChangeType(Convert.ToInt64(raw), typeof(long));
                    }
                    if (t == typeof(int?) || t == typeof(int))
                    {
                        return (T)Convert.ChangeType(Convert.ToInt32(raw), typeof(int));
                    }
                }

                // Text dates have no kind, so ToLocalTime treats them as UTC: a stored 12:00:00
                // becomes 13:00 in a UTC+1 zone.
                if (t == typeof(DateTime) || t == typeof(DateTime?))
                {
                    if (raw is DateTime)
                        return (T)raw;
                    else
                        return (T)Convert.ChangeType(DateTime.ParseExact((string)raw, "yyyy-MM-dd HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture).ToLocalTime(), typeof(DateTime));
                }

                // Other types go straight to Convert.ChangeType. A nullable T not handled above
                // throws here, since ChangeType does not accept Nullable target types.
                return (T)Convert.ChangeType(raw, typeof(T));
            }
            catch (Exception e)
            {
                throw new Exception($"Column {column} not contained in datareader", e);
            }
        }
    }
}
