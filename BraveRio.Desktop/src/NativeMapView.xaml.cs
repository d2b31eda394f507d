/*
 * Hosts a small tile map page inside a WebView2 control and drives it from the host by running
 * script calls such as window.setItems and window.setProvider. Calls made before the page has
 * loaded are queued and replayed once the first navigation succeeds. The host also intercepts the
 * page's image requests for one reserved host name and answers them with tiles it downloads
 * itself. Clicks on pins come back as web messages and are raised as ListingSelected.
 */
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using Braverio.Infrastructure;
using Microsoft.Web.WebView2.Core;

namespace BraveRio.Desktop;

/// <summary>
/// The market map: a small tile map page in WebView2, driven through window.setItems, fitItems,
/// setView and friends. Tiles come from OpenStreetMap, or, when a checked Yandex Tiles key is
/// stored, from the host, which fetches them itself so the key never reaches the page.
/// </summary>
public partial class NativeMapView : UserControl, IDisposable
{
    /// <summary>
    /// Must stay identical to the hosted URL template inside BuildHtml, because only requests under
    /// this prefix are intercepted; the name is never resolved because the host answers every
    /// request for it.
    /// </summary>
    private const string TileHost = "https://tiles.braverio.invalid/";
    /// <summary>
    /// True once the first navigation succeeds; false if it fails or the runtime could not start.
    /// Continuations run asynchronously so that waiters do not run inline inside the
    /// NavigationCompleted handler.
    /// </summary>
    private readonly TaskCompletionSource<bool> ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Scripts from Run that arrive before the page is ready; they are replayed once, in order.
    /// </summary>
    private readonly List<string> pending = [];
    private readonly YandexTilesApiClient tiles = new();
    /// <summary>
    /// Null means OpenStreetMap tiles. Otherwise this key is used only by the host when it fetches
    /// hosted tiles.
    /// </summary>
    private string? tilesKey;
    /// <summary>
    /// Stops a second initialisation if Loaded fires again, for example when the control is
    /// re-attached to the visual tree.
    /// </summary>
    private bool started;

    public NativeMapView()
    {
        InitializeComponent();
        Loaded += async (_, _) => await StartAsync();
    }

    /// <summary>
    /// Carries the listing key that the page posts when a pin is clicked.
    /// </summary>
    internal event EventHandler<string>? ListingSelected;

    public async Task<bool> WaitForReadyAsync(TimeSpan timeout)
    {
        // A timeout leaves ready pending, so a later call can still see the map become ready.
        var finished = await Task.WhenAny(ready.Task, Task.Delay(timeout));
        return finished == ready.Task && ready.Task.Result;
    }

    internal void SetItems(IEnumerable<MarketListingViewModel> items, string? subjectKey, IEnumerable<string>? comparableKeys)
    {
        // Keys are compared without regard to case, and a key equal to subjectKey becomes
        // "subject" even if it is also listed as a comparable. For example, "A1" with subjectKey
        // "a1" gets role "subject", which the page uses as the pin's CSS class.
        var comparables = new HashSet<string>(comparableKeys ?? [], StringComparer.OrdinalIgnoreCase);
        // The lower-case property names must match the fields the page reads (row.lat, row.key and
        // so on). On the page, rows with a zero or missing lat or lon get no pin.
        var rows = (items ?? []).Select(x => new
        {
            key = x.Key, lat = x.Latitude, lon = x.Longitude, address = x.Address, title = x.Title, price = x.PriceText, square = x.SquarePriceText, area = x.AreaText, source = x.Source,
            role = string.Equals(x.Key, subjectKey, StringComparison.OrdinalIgnoreCase) ? "subject" : comparables.Contains(x.Key) ? "comparable" : ""
        });
        // fitItems tries zoom levels from 17 down to 2 and stops at the first one where the box
        // around the pins fits the map with 60 px to spare. With no located rows it only redraws.
        Run("window.setItems(" + JsonSerializer.Serialize(rows) + ");window.fitItems();");
    }

    /// <summary>
    /// Centres on the first listing whose address holds the place or the query; there is no
    /// geocoder behind the map.
    /// </summary>
    public void FocusSearch(string location, string query) => Run("window.focusText(" + JsonSerializer.Serialize(((location ?? "") + " " + (query ?? "")).Trim()) + ");");

    /// <summary>
    /// The page compares keys exactly, not ignoring case as SetItems does. On a match it zooms in
    /// to at least 15 and opens the card; an unknown key does nothing.
    /// </summary>
    public void CenterOnItem(string key) => Run("window.centerOn(" + JsonSerializer.Serialize(key ?? "") + ");");

    public void ShowAll() => Run("window.fitItems();");

    /// <summary>
    /// On the page this only changes the attribution text; the tiles stay the same.
    /// </summary>
    public void SetLayer(string layer) => Run("window.setLayer(" + JsonSerializer.Serialize(layer ?? "standard") + ");");

    /// <summary>
    /// Chooses the tile source again from the stored Yandex Tiles settings.
    /// </summary>
    public void ReloadProvider()
    {
        // Sends the page only the word "hosted" or "osm", never the key itself.
        tilesKey = YandexMapUiState.IsReady(out var credentials) ? credentials!.ApiKey : null;
        // Runs at once after ready, or is queued before it like any other call.
        Run("window.setProvider(" + JsonSerializer.Serialize(tilesKey == null ? "osm" : "hosted") + ");");
    }

    private async Task StartAsync()
    {
        if (started) return;
        started = true;
        try
        {
            // Keeps the WebView2 profile under LocalApplicationData in BraveRio\WebView2.
            var environment = await CoreWebView2Environment.CreateAsync(null, System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BraveRio", "WebView2"));
            await Browser.EnsureCoreWebView2Async(environment);
            Browser.CoreWebView2.WebMessageReceived += (_, e) =>
            {
                var key = e.TryGetWebMessageAsString();
                if (!string.IsNullOrWhiteSpace(key)) ListingSelected?.Invoke(this, key);
            };
            // Only image requests are matched, so other requests to this prefix are not handled by
            // OnTileRequested.
            Browser.CoreWebView2.AddWebResourceRequestedFilter(TileHost + "*", CoreWebView2WebResourceContext.Image);
            Browser.CoreWebView2.WebResourceRequested += OnTileRequested;
            Browser.NavigationCompleted += (_, e) =>
            {
                // Only the first navigation can set ready, so later navigations return here. After
                // a failed first load nothing in pending is ever run.
                if (!ready.TrySetResult(e.IsSuccess) || !e.IsSuccess) return;
                // Runs before the queued scripts, so the provider is already chosen when the
                // queued setItems draws its tiles.
                ReloadProvider();
                // Each script is started in queue order without being awaited.
                foreach (var script in pending) _ = Browser.ExecuteScriptAsync(script);
                pending.Clear();
            };
            Browser.NavigateToString(BuildHtml());
        }
        catch (Exception exception)
        {
            AppLog.Warning("The map runtime (WebView2) is not available", exception);
            // Leaves ready false, so WaitForReadyAsync returns false and Run goes on queuing.
            ready.TrySetResult(false);
        }
    }

    private void Run(string script)
    {
        // Checks both that the task has completed and that it holds true, because a completed
        // result of false still means the page is not usable.
        if (ready.Task.IsCompletedSuccessfully && ready.Task.Result) _ = Browser.ExecuteScriptAsync(script);
        else pending.Add(script);
    }

    /// <summary>
    /// The deferral keeps the request open across the await until a response is set; finally always
    /// completes it, even when the fetch fails.
    /// </summary>
    private async void OnTileRequested(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var deferral = e.GetDeferral();
        try
        {
            // The path is zoom/x/y.png. For example, ".../10/618/320.png" becomes
            // ["10","618","320"].
            var parts = new Uri(e.Request.Uri).AbsolutePath.Trim('/').Replace(".png", "").Split('/');
            // Passes the second and third segments, then the first. A path with too few segments
            // or a segment that is not a number throws and falls through to the 404 response.
            var bytes = await tiles.GetTileAsync(tilesKey ?? "", int.Parse(parts[1]), int.Parse(parts[2]), int.Parse(parts[0]), 1, CancellationToken.None);
            // The response is always labelled image/png, whatever bytes are returned.
            e.Response = Browser.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(bytes), 200, "OK", "Content-Type: image/png");
        }
        catch (Exception exception)
        {
            AppLog.Warning("Map tile was not loaded", exception);
            // Answers with 404 so the page's img element fails on its own and does not wait.
            e.Response = Browser.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
        }
        finally { deferral.Complete(); }
    }

    /// <summary>
    /// Disposes the browser control, which also ends its web messages and tile requests.
    /// </summary>
    public void Dispose() => Browser.Dispose();

    /// <summary>
    /// The map page: OpenStreetMap tiles wrapped around the globe in x, markers set from the
    /// host, addresses written as text only.
    /// </summary>
    public static string BuildHtml() => """
<!DOCTYPE html>
<html lang="ru"><head><meta charset="utf-8">
<style>
html,body{margin:0;height:100%;overflow:hidden;font:13px 'Segoe UI',sans-serif;background:#0b1625}
#map{position:absolute;inset:0;cursor:grab;overflow:hidden}
#tiles img{position:absolute;width:256px;height:256px;user-select:none;-webkit-user-drag:none}
.pin{position:absolute;width:14px;height:14px;margin:-9px 0 0 -9px;border-radius:50%;background:#3f8cff;border:2px solid #fff;cursor:pointer}
.pin.comparable{background:#49c57a}.pin.subject{background:#ff6565;width:18px;height:18px;margin:-11px 0 0 -11px;z-index:2}
#card{position:absolute;left:12px;top:12px;display:none;max-width:300px;background:#142238;color:#fff;padding:10px 12px;border-radius:8px;box-shadow:0 4px 14px #0008}
#card small{color:#afc0d4}
#attribution{position:absolute;right:0;bottom:0;background:#ffffffcc;color:#333;padding:2px 6px;font-size:11px}
</style></head>
<body>
<div id="map"><div id="tiles"></div><div id="pins"></div></div>
<div id="card"></div>
<div id="attribution">© OpenStreetMap contributors</div>
<script>
let center={lat:55.7558,lon:37.6176},zoom=10;
let items=[],provider='osm',layer='standard';
const osm=(zoom,wrapped,y)=>`https://tile.openstreetmap.org/${zoom}/${wrapped}/${y}.png`;
const hosted=(zoom,wrapped,y)=>`https://tiles.braverio.invalid/${zoom}/${wrapped}/${y}.png`;
const map=document.getElementById('map');
function project(lat,lon,z){const s=256*Math.pow(2,z),r=Math.sin(lat*Math.PI/180);return {x:(lon+180)/360*s,y:(0.5-Math.log((1+r)/(1-r))/(4*Math.PI))*s};}
function unproject(x,y,z){const s=256*Math.pow(2,z),n=Math.PI-2*Math.PI*y/s;return {lat:180/Math.PI*Math.atan(0.5*(Math.exp(n)-Math.exp(-n))),lon:x/s*360-180};}
function located(){return items.filter(row=>row.lat&&row.lon);}
function render(){
  const w=map.clientWidth,h=map.clientHeight,c=project(center.lat,center.lon,zoom),left=c.x-w/2,top=c.y-h/2,n=Math.pow(2,zoom);
  const tiles=document.getElementById('tiles'),pins=document.getElementById('pins');
  tiles.textContent='';pins.textContent='';
  for(let x=Math.floor(left/256);x<=Math.floor((left+w)/256);x++)for(let y=Math.floor(top/256);y<=Math.floor((top+h)/256);y++){
    if(y<0||y>=n)continue;
    const wrapped=((x%n)+n)%n,img=document.createElement('img');
    img.src=(provider==='hosted'?hosted:osm)(zoom,wrapped,y);img.style.left=(x*256-left)+'px';img.style.top=(y*256-top)+'px';tiles.appendChild(img);}
  for(const row of located()){
    const p=project(row.lat,row.lon,zoom),pin=document.createElement('div');
    pin.className='pin '+row.role;pin.style.left=(p.x-left)+'px';pin.style.top=(p.y-top)+'px';pin.title=row.title;
    pin.onclick=()=>{show(row);if(window.chrome&&chrome.webview)chrome.webview.postMessage(row.key);};
    pins.appendChild(pin);}
}
function show(row){
  const card=document.getElementById('card');card.textContent='';
  const title=document.createElement('b'),label=document.createElement('div'),info=document.createElement('small');
  title.textContent=row.title;label.textContent=row.address;info.textContent=[row.source,row.price,row.square,row.area].filter(Boolean).join(' · ');
  card.append(title,label,info);card.style.display='block';
}
window.setView=(lat,lon,z)=>{center={lat:lat,lon:lon};if(z)zoom=Math.max(2,Math.min(19,z));render();};
window.setItems=(rows)=>{items=rows||[];document.getElementById('card').style.display='none';render();};
window.fitItems=()=>{
  const rows=located();if(!rows.length){render();return;}
  const lats=rows.map(r=>r.lat),lons=rows.map(r=>r.lon),south=Math.min(...lats),north=Math.max(...lats),west=Math.min(...lons),east=Math.max(...lons);
  let z=17;
  while(z>2){const a=project(north,west,z),b=project(south,east,z);if(b.x-a.x<map.clientWidth-60&&b.y-a.y<map.clientHeight-60)break;z--;}
  window.setView((south+north)/2,(west+east)/2,z);
};
window.centerOn=(key)=>{const row=located().find(r=>r.key===key);if(row){window.setView(row.lat,row.lon,Math.max(zoom,15));show(row);}};
window.focusText=(text)=>{
  const words=(text||'').toLowerCase().split(/\s+/).filter(Boolean);if(!words.length)return;
  const row=located().find(r=>words.every(w=>(r.address||'').toLowerCase().includes(w)));
  if(row)window.centerOn(row.key);
};
window.setProvider=(name)=>{provider=name;document.getElementById('attribution').textContent=name==='hosted'?'© Яндекс':'© OpenStreetMap contributors';render();};
window.setLayer=(name)=>{layer=name;document.getElementById('attribution').textContent=(provider==='hosted'?'© Яндекс':'© OpenStreetMap contributors')+(name==='standard'?'':' · спутниковый слой недоступен, показана схема');};
let drag=null;
map.onmousedown=e=>{drag={x:e.clientX,y:e.clientY,c:project(center.lat,center.lon,zoom)};map.style.cursor='grabbing';};
window.onmouseup=()=>{drag=null;map.style.cursor='grab';};
window.onmousemove=e=>{if(!drag)return;center=unproject(drag.c.x-(e.clientX-drag.x),drag.c.y-(e.clientY-drag.y),zoom);render();};
map.onwheel=e=>{e.preventDefault();window.setView(center.lat,center.lon,zoom+(e.deltaY<0?1:-1));};
window.onresize=render;
render();
</script></body></html>
""";
}
