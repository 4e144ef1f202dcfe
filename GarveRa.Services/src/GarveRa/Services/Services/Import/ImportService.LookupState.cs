/*
 * Adds the IImportService declaration and two per-instance helpers that every partial part of
 * ImportService shares.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Graph;
using Microsoft.Graph.Drives.Item.Items.Item.CreateUploadSession;
using Microsoft.Graph.Groups.Item.Sites.Item.Lists.Item.Columns;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using Microsoft.Graph.Sites.Item.Lists.Item.Columns;
using Microsoft.Graph.Sites.Item.Lists.Item.Items;
using Telrenor.SharePointImport.Models;
using CsvHelper;
using CsvHelper.Configuration;

namespace GarveRa.Services.Services.Import
{
    /// <summary>
    /// Сервис для импорта данных в SharePoint List
    /// </summary>
    public partial class ImportService : IImportService
    {
        private readonly LookupValueResolver _resolver = new();
        /// <summary>
        /// Created once per service instance, so every import call on that instance records its
        /// phases and credits into the same tracker.
        /// </summary>
        private readonly ListImportCostTracker _costTracker = new();
    }
}
