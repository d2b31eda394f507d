/*
 * Generates 160 synthetic offers around a subject from a fixed-seed random sequence, reporting
 * progress as it goes. MockProvider adapts a search request into an assessment, delegates to one
 * DemoMarketProvider and attaches its own enabled-based status. Areas, prices, positions and
 * amenities repeat between calls. Publication dates and collection times shift with the current
 * clock.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Braverio.Core;
namespace Braverio.Sources
{
    public sealed class DemoMarketProvider : IDataSourceProvider
    {
        public string Name { get { return "Тестовый рынок"; } }
        public Task<IList<MarketProperty>> SearchAsync(Assessment subject, IProgress<SourceProgress> progress, CancellationToken cancellationToken)
        { return Task.Factory.StartNew<IList<MarketProperty>>(() => {
            // The fixed seed makes each call draw the same random sequence. The capacity matches
            // the loop count.
            var result = new List<MarketProperty>(160); var random = new Random(7421);
            // A missing area becomes 70. A missing Land or land value becomes 0, which later turns
            // off land generation.
            double area=subject.TotalArea.GetValueOrDefault(70), land=subject.Land==null?0:subject.Land.AreaSotka.GetValueOrDefault();
            double lat=subject.Latitude.GetValueOrDefault(55.751244), lon=subject.Longitude.GetValueOrDefault(37.618423);
            // Rate per unit of area: 165000 when the type contains one of the listed substrings
            // (ordinal, case-sensitive), otherwise 310000.
            long baseRub=subject.PropertyType!=null&&(subject.PropertyType.Contains("дом")||subject.PropertyType.Contains("Дом")||subject.PropertyType.Contains("Коттедж"))?165000:310000;
            // Area scales by [0.65, 1.45) with a floor of 12. Land scales by [0.55, 1.55) with a
            // floor of 2. Spread is [0.78, 1.26). For example, area 70 with a draw of 0.5 gives
            // 73.5.
            for (int i=0;i<160;i++) { cancellationToken.ThrowIfCancellationRequested(); double offerArea=Math.Max(12,area*(0.65+random.NextDouble()*0.8)), offerLand=land<=0?0:Math.Max(2,land*(0.55+random.NextDouble()*1.0)); double spread=0.78+random.NextDouble()*0.48;
              // Price rounds to the nearest 10000 using Math.Round's default to-even rule. For
              // example, 73.5 × 310000 × 1.0 = 22785000 gives 2278.5, which rounds to 2278, so the
              // price is 22780000. The second gas draw happens only when the first is at most
              // 0.25, so draws per item vary but stay reproducible.
              result.Add(new MarketProperty{Source=i%2==0?"Тест · Авито":"Тест · ЦИАН",SourceId="DEMO-"+(100000+i),Url="",Title=(subject.PropertyType??"Объект")+" · тестовый аналог "+(i+1),PropertyType=subject.PropertyType,Address="Москва и область, направление "+((i%12)+1)+", объект "+(i+1),Latitude=lat+(random.NextDouble()-0.5)*0.34,Longitude=lon+(random.NextDouble()-0.5)*0.48,Area=Math.Round(offerArea,1),LandAreaSotka=Math.Round(offerLand,1),OfferPrice=(long)(Math.Round((offerArea*baseRub*spread)/10000)*10000),PublishedAt=DateTime.Today.AddDays(-random.Next(0,75)),Gas=random.NextDouble()>0.25?TriState.Yes:(random.NextDouble()>0.5?TriState.No:TriState.Unknown),Electricity=TriState.Yes,Water=random.NextDouble()>0.18?TriState.Yes:TriState.Unknown,Sewerage=random.NextDouble()>0.3?TriState.Yes:TriState.Unknown,Condition=i%4==0?"Отличное":i%4==1?"Хорошее":i%4==2?"Среднее":"Требует ремонта",SellerType=i%3==0?"Собственник":"Агентство",CollectedAt=DateTime.Now,RawPayload="{\"demo\":true}"});
              // Fires at i = 0, 8, …, 152, which is 20 reports, with Processed set to i + 1.
              if (i%8==0 && progress!=null) progress.Report(new SourceProgress{Source=Name,Processed=i+1,Total=160,Status="Получение тестовых предложений"}); }
            if (progress!=null) progress.Report(new SourceProgress{Source=Name,Processed=160,Total=160,Status="Готово"});
            return result; }, cancellationToken); }
    }
    public sealed class MockProvider : IMarketDataProvider
    {
        private readonly DemoMarketProvider provider = new DemoMarketProvider();
        public MockProvider(){ IsEnabled=true; }
        public string Name{ get{return "MockProvider";} } public bool IsEnabled{ get; set; }
        public Task<ProviderStatus> CheckStatusAsync(){ return Task.FromResult(new ProviderStatus{ProviderName=Name,State=IsEnabled?ProviderState.Ready:ProviderState.Disabled,Message=IsEnabled?"Офлайн-источник готов":"Источник выключен",SupportsMarketSearch=IsEnabled,CheckedAt=DateTime.Now}); }
        /// <summary>
        /// Area is the midpoint when both bounds are given, so 60 and 80 give 70. Otherwise it is
        /// 70. Land uses the same midpoint rule only when both land bounds are present.
        /// </summary>
        public async Task<SearchResult> SearchAsync(PropertySearchRequest request, IProgress<SourceProgress> progress, CancellationToken cancellationToken){ Assessment subject=new Assessment{Id=request.AssessmentId,Address=request.Location,Latitude=request.Latitude,Longitude=request.Longitude,PropertyType=request.PropertyType,TotalArea=request.MinimumArea.HasValue&&request.MaximumArea.HasValue?(request.MinimumArea.Value+request.MaximumArea.Value)/2:70}; if(request.MinimumLandArea.HasValue&&request.MaximumLandArea.HasValue) subject.Land.AreaSotka=(request.MinimumLandArea.Value+request.MaximumLandArea.Value)/2; IList<MarketProperty> offers=await provider.SearchAsync(subject,progress,cancellationToken).ConfigureAwait(false); return new SearchResult{ProviderName=Name,Status=await CheckStatusAsync().ConfigureAwait(false),Offers=offers}; }
    }
}
