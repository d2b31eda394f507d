/*
 * Declares two provider contracts and implements three request-driven sources. The first asks an
 * assessment-based source for a bare offer list. The second adds an enable switch, a status check
 * and a request-based search that returns offers with their status. ManualProvider hands the
 * request to a supplied loader function. ImportProvider turns the request into a minimal
 * assessment and delegates to FeedFileProvider. FeedFileProvider reads a UTF-8,
 * semicolon-separated file, skips its header row and maps 15 columns per row into offers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braverio.Core;
namespace Braverio.Sources
{
    public interface IDataSourceProvider { string Name { get; } Task<IList<MarketProperty>> SearchAsync(Assessment subject, IProgress<SourceProgress> progress, CancellationToken cancellationToken); }
    public interface IMarketDataProvider { string Name { get; } bool IsEnabled { get; set; } Task<ProviderStatus> CheckStatusAsync(); Task<SearchResult> SearchAsync(PropertySearchRequest request, IProgress<SourceProgress> progress, CancellationToken cancellationToken); }
    public enum ProviderState { Ready, Limited, Disabled, Unavailable, Error }
    public sealed class ManualProvider : IMarketDataProvider
    {
        /// <summary>
        /// May be null, in which case SearchAsync returns an empty list.
        /// </summary>
        private readonly Func<PropertySearchRequest, IList<MarketProperty>> loader;
        public ManualProvider(Func<PropertySearchRequest, IList<MarketProperty>> loader){ this.loader=loader; IsEnabled=true; }
        public string Name{get{return "Ручной ввод";}} public bool IsEnabled{get;set;}
        public Task<ProviderStatus> CheckStatusAsync(){ return Task.FromResult(new ProviderStatus{ProviderName=Name,State=IsEnabled?ProviderState.Ready:ProviderState.Disabled,Message=IsEnabled?"Локальные аналоги доступны":"Источник выключен",SupportsMarketSearch=IsEnabled,CheckedAt=DateTime.Now}); }
        /// <summary>
        /// Runs the loader on a background task and reports progress once, with Processed and Total
        /// both set to the offer count. The status comes from CheckStatusAsync().Result, which is
        /// already complete because that method uses Task.FromResult.
        /// </summary>
        public Task<SearchResult> SearchAsync(PropertySearchRequest request, IProgress<SourceProgress> progress, CancellationToken cancellationToken){ return Task.Factory.StartNew(() => { cancellationToken.ThrowIfCancellationRequested(); IList<MarketProperty> offers = loader != null ? loader(request) : new List<MarketProperty>(); if(progress!=null)progress.Report(new SourceProgress{Source=Name,Processed=offers.Count,Total=offers.Count,Status="Локальные аналоги загружены"}); return new SearchResult{ProviderName=Name,Status=CheckStatusAsync().Result,Offers=offers}; },cancellationToken); }
    }
    public sealed class ImportProvider : IMarketDataProvider
    {
        private readonly string filePath;
        public ImportProvider(string path){filePath=path;IsEnabled=true;} public string Name{get{return "Импорт CSV";}} public bool IsEnabled{get;set;}
        /// <summary>
        /// State depends only on whether the file exists, not on IsEnabled. SupportsMarketSearch
        /// needs both.
        /// </summary>
        public Task<ProviderStatus> CheckStatusAsync(){return Task.FromResult(new ProviderStatus{ProviderName=Name,State=File.Exists(filePath)?ProviderState.Ready:ProviderState.Unavailable,Message=File.Exists(filePath)?"Файл готов к импорту":"Файл не найден",SupportsMarketSearch=IsEnabled&&File.Exists(filePath),CheckedAt=DateTime.Now});}
        /// <summary>
        /// Only the location, coordinates and property type are copied into the assessment. The
        /// status is checked after the import, so it reflects the file at that moment.
        /// </summary>
        public async Task<SearchResult> SearchAsync(PropertySearchRequest request, IProgress<SourceProgress> progress, CancellationToken cancellationToken){Assessment subject=new Assessment{Address=request.Location,Latitude=request.Latitude,Longitude=request.Longitude,PropertyType=request.PropertyType};IList<MarketProperty> offers=await new FeedFileProvider(filePath).SearchAsync(subject,progress,cancellationToken).ConfigureAwait(false);return new SearchResult{ProviderName=Name,Status=await CheckStatusAsync().ConfigureAwait(false),Offers=offers};}
    }
    public sealed class FeedFileProvider : IDataSourceProvider
    {
        private readonly string filePath;
        public FeedFileProvider(string path){filePath=path;}
        public string Name { get { return "Разрешённый CSV-фид"; } }
        public Task<IList<MarketProperty>> SearchAsync(Assessment subject, IProgress<SourceProgress> progress, CancellationToken cancellationToken)
        { return Task.Factory.StartNew<IList<MarketProperty>>(() => {
            // The whole file is read at once. Index 0 is treated as a header and skipped by
            // starting the loop at 1.
            var lines=File.ReadAllLines(filePath,Encoding.UTF8); var result=new List<MarketProperty>();
            // Blank lines are skipped but still advance i, so progress counts lines, not offers.
            for(int i=1;i<lines.Length;i++){cancellationToken.ThrowIfCancellationRequested();if(string.IsNullOrWhiteSpace(lines[i]))continue;
                var parts=ParseLine(lines[i]); if(parts.Count<15)throw new InvalidDataException("Строка "+(i+1)+": ожидается 15 колонок.");
                // RawPayload keeps the untouched line. Electricity, Water and Sewerage are not set
                // from the file.
                result.Add(new MarketProperty{Source=parts[0],SourceId=parts[1],Url=parts[2],Title=parts[3],PropertyType=parts[4],Address=parts[5],Latitude=ParseDouble(parts[6]),Longitude=ParseDouble(parts[7]),Area=ParseDouble(parts[8]),LandAreaSotka=ParseDouble(parts[9]),OfferPrice=ParseLong(parts[10]),PublishedAt=ParseDate(parts[11]),Gas=ParseTriState(parts[12]),Condition=parts[13],SellerType=parts[14],CollectedAt=DateTime.Now,RawPayload=lines[i]});
                // Reports on every 50th line, with Total counting all data lines, blanks included.
                if(progress!=null&&i%50==0)progress.Report(new SourceProgress{Source=Name,Processed=i,Total=lines.Length-1,Status="Импорт"});}
            if(progress!=null)progress.Report(new SourceProgress{Source=Name,Processed=result.Count,Total=result.Count,Status="Импорт завершён"});return result;},cancellationToken);}
        /// <summary>
        /// Splits on semicolons outside double quotes. A doubled quote inside quotes becomes one
        /// literal quote. Trace: a;"b;c";"d""e" gives a, b;c and d"e. A trailing field is always
        /// added, so an empty line yields one empty field.
        /// </summary>
        private static List<string> ParseLine(string line){var result=new List<string>();var current=new StringBuilder();bool quoted=false;for(int i=0;i<line.Length;i++){char c=line[i];if(c=='"'){if(quoted&&i+1<line.Length&&line[i+1]=='"'){current.Append('"');i++;}else quoted=!quoted;}else if(c==';'&&!quoted){result.Add(current.ToString());current.Length=0;}else current.Append(c);}result.Add(current.ToString());return result;}
        /// <summary>
        /// Commas become dots, so 12,5 parses as 12.5. Unparsable text gives 0.
        /// </summary>
        private static double ParseDouble(string value){double r;return double.TryParse(value.Replace(',','.'),NumberStyles.Any,CultureInfo.InvariantCulture,out r)?r:0;}
        /// <summary>
        /// The invariant culture accepts comma group separators, so 1,500,000 gives 1500000.
        /// Failure gives 0.
        /// </summary>
        private static long ParseLong(string value){long r;return long.TryParse(value,NumberStyles.Any,CultureInfo.InvariantCulture,out r)?r:0;}
        /// <summary>
        /// Unparsable dates fall back to today.
        /// </summary>
        private static DateTime ParseDate(string value){DateTime r;return DateTime.TryParse(value,CultureInfo.InvariantCulture,DateTimeStyles.None,out r)?r:DateTime.Today;}
        /// <summary>
        /// The words match case-insensitively, while 2 and 1 must match exactly. Anything else,
        /// including empty text, is Unknown.
        /// </summary>
        private static TriState ParseTriState(string value){return value.Equals("Да",StringComparison.OrdinalIgnoreCase)||value=="2"?TriState.Yes:(value.Equals("Нет",StringComparison.OrdinalIgnoreCase)||value=="1"?TriState.No:TriState.Unknown);}
    }
}
