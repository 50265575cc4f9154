using System;
using System.Collections.Generic;
using eInvoice.Abstractions.Interfaces;
using log4net;
using Microsoft.Extensions.Configuration;

namespace eInvoice.Core
{
    /// <summary>
    /// Electronic invoice (XRechnung, ZUGFeRD) of an invoice
    /// </summary>
    public class eInvoice
    {
        private static ILog? _configLog;
        private static IConfiguration? _config;
        private static IReadOnlyDictionary<string, string> _aliasTable = new Dictionary<string, string>();

        private readonly ILog _log;
        private readonly IInvoice _invoice;

        /// <summary>
        /// Stores the settings that all electronic invoices use
        /// </summary>
        public static void SetConfiguration(ILog log, IConfiguration config, IReadOnlyDictionary<string, string> aliasTable)
        {
            _configLog = log;
            _config = config;
            _aliasTable = aliasTable ?? new Dictionary<string, string>();
        }

        public eInvoice(ILog log, IInvoice invoice)
        {
            _log = log;
            _invoice = invoice;
        }

        public Result TryGenerate(out byte[]? xml)
        {
            throw new NotImplementedException("XRechnung generation");
        }

        public Result TryEmbedIntoPDF(string pdfFile, bool keepOrgPDF)
        {
            throw new NotImplementedException("ZUGFeRD embedding");
        }
    }
}
