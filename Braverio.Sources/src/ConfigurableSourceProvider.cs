/*
 * Supplies a base for request-driven market sources that never return offers: both search paths
 * finish with an empty list. The status is Limited with a subclass-supplied message when enabled,
 * or Disabled otherwise. The two sealed subclasses only fix the display name, switch IsEnabled on
 * in their constructors and supply the limited-access text.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Braverio.Core;
namespace Braverio.Sources
{
    public abstract class ConfigurableSourceProvider : IDataSourceProvider, IMarketDataProvider
    {
        protected ConfigurableSourceProvider(string name) { Name = name; }
        public string Name { get; private set; }
        public bool IsEnabled { get; set; }
        protected abstract string LimitedMessage { get; }
        /// <summary>
        /// Neither branch reports Ready or sets SupportsMarketSearch, so callers that check that
        /// flag will treat these sources as unable to search.
        /// </summary>
        public Task<ProviderStatus> CheckStatusAsync()
        {
            if (!IsEnabled)
                return Task.FromResult(new ProviderStatus { ProviderName = Name, State = ProviderState.Disabled, Message="Источник выключен", SupportsMarketSearch=false, CheckedAt=DateTime.Now });
            return Task.FromResult(new ProviderStatus { ProviderName = Name, State = ProviderState.Limited, Message = LimitedMessage, SupportsMarketSearch = false, CheckedAt = DateTime.Now });
        }
        /// <summary>
        /// Wraps the status in a result with no offers. Because the token goes to ContinueWith, a
        /// cancellation before the continuation starts yields a cancelled task instead of a result.
        /// </summary>
        public Task<SearchResult> SearchAsync(PropertySearchRequest request, IProgress<SourceProgress> progress, CancellationToken cancellationToken)
        { return CheckStatusAsync().ContinueWith(task => new SearchResult { ProviderName=Name, Status=task.Result, Offers=new List<MarketProperty>() }, cancellationToken); }
        /// <summary>
        /// Checks cancellation once, reports a single message saying permitted access is needed,
        /// and returns an empty list.
        /// </summary>
        public Task<IList<MarketProperty>> SearchAsync(Assessment subject, IProgress<SourceProgress> progress, CancellationToken cancellationToken)
        { return Task.Factory.StartNew<IList<MarketProperty>>(() => { cancellationToken.ThrowIfCancellationRequested(); if (progress!=null) progress.Report(new SourceProgress { Source=Name, Status="Требуется разрешённый доступ" }); return new List<MarketProperty>(); }, cancellationToken); }
    }
    public sealed class AvitoProvider : ConfigurableSourceProvider
    {
        public AvitoProvider() : base("Авито") { IsEnabled=true; }
        protected override string LimitedMessage { get { return "Business API подключается отдельно; поиск всего рынка текущим доступом не подтверждён"; } }
    }
    public sealed class CianProvider : ConfigurableSourceProvider
    {
        public CianProvider() : base("ЦИАН") { IsEnabled=true; }
        protected override string LimitedMessage { get { return "API можно подключить по Access Key, но доступ к рыночному поиску не подтверждён"; } }
    }
}
