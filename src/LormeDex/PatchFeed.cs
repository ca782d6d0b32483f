/*
 * Loads patch notes for the launcher, checks them, and reports which source they came from.
 * LoadAsync parses a bundled file first, then sends a conditional request (If-None-Match with a
 * saved ETag) to the remote feed, and falls back to the cached copy if that fails. Every source
 * goes through Parse, which fills in missing fields, enforces size and field limits, and sorts
 * entries newest first. The cache and its ".etag" sidecar are written only after a downloaded body
 * parses.
 */
using System.IO; using System.Net.Http; using System.Text.Json;
namespace LormeDex;
internal static class PatchFeed{internal const string Page="https://lormedex.com/patches/";internal const string Endpoint=Page+"patches.json";private const int MaxBytes=256*1024;private static readonly JsonSerializerOptions Json=new(){PropertyNameCaseInsensitive=true,PropertyNamingPolicy=JsonNamingPolicy.CamelCase};
 // Reads only known fields so malformed or future sections cannot affect the local launcher.
 internal static PatchDocument Parse(string text){if(System.Text.Encoding.UTF8.GetByteCount(text)>MaxBytes)throw new InvalidDataException("Patch feed is too large.");
  using var raw=JsonDocument.Parse(text);var doc=JsonSerializer.Deserialize<PatchDocument>(text,Json)??throw new InvalidDataException("Patch feed is empty.");
  // An absent schemaVersion counts as 1, and any other value is rejected below.
  if(!raw.RootElement.TryGetProperty("schemaVersion",out _))doc=doc with{SchemaVersion=1};
  if(doc.Patches!=null)doc=doc with {Patches=doc.Patches.Select(patch=>{if(patch==null)throw new InvalidDataException("Invalid patch entry.");
   // A missing Id is derived from Version: "1.2 Beta" becomes "1-2-beta", giving "patch-1-2-beta".
   // A null Version yields "patch-", which the id pattern then rejects.
   return patch with{Id=patch.Id??("patch-"+System.Text.RegularExpressions.Regex.Replace(patch.Version?.ToLowerInvariant()??"", "[^a-z0-9]+","-").Trim('-')),Changes=patch.Changes??[]};}).ToArray()};
  if(doc.SchemaVersion!=1||doc.Patches is null||doc.Patches.Length>30)throw new InvalidDataException("Unsupported patch feed.");
  // A single bad entry or a duplicate id rejects the whole feed.
  var ids=new HashSet<string>(StringComparer.OrdinalIgnoreCase);foreach(var p in doc.Patches){if(p is null||!ValidText(p.Id!,80)||!System.Text.RegularExpressions.Regex.IsMatch(p.Id!,"^[a-z0-9]+(?:-[a-z0-9]+)*$",System.Text.RegularExpressions.RegexOptions.CultureInvariant)||!ids.Add(p.Id!)||!ValidText(p.Version!,32)||!ValidText(p.Title!,80)||!ValidText(p.Summary!,400)||!DateOnly.TryParseExact(p.Date!,"yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture,System.Globalization.DateTimeStyles.None,out _)||p.Changes is null||p.Changes.Length>30||p.Changes.Any(line=>!ValidText(line,500)))throw new InvalidDataException("Invalid patch entry.");}
  // An ordinal sort matches date order only because every date was checked against the fixed-width
  // yyyy-MM-dd format.
  return doc with{Patches=doc.Patches.OrderByDescending(p=>p.Date,StringComparer.Ordinal).ToArray()};}
 /// <summary>
 /// Control characters include line breaks, so every checked field stays on one line.
 /// </summary>
 private static bool ValidText(string text,int maximum)=>!string.IsNullOrWhiteSpace(text)&&text.Length<=maximum&&!text.Any(char.IsControl);
 internal static string Url(PatchEntry patch)=>Page+"#"+patch.Id;
 internal static async Task<PatchResult> LoadAsync(HttpClient http,string cache,string fallback,CancellationToken token)
 {var doc=Parse(await File.ReadAllTextAsync(fallback,token));var source="Bundled patch information";
  try{using var request=new HttpRequestMessage(HttpMethod.Get,Endpoint);if(File.Exists(cache+".etag"))request.Headers.TryAddWithoutValidation("If-None-Match",await File.ReadAllTextAsync(cache+".etag",token));
   // A 304 response depends on the cache file existing. If it is missing, the read throws and is
   // handled by the catch.
   using var response=await http.SendAsync(request,token);if(response.StatusCode==System.Net.HttpStatusCode.NotModified)doc=Parse(await File.ReadAllTextAsync(cache,token));
   else{response.EnsureSuccessStatusCode();if(response.Content.Headers.ContentLength>MaxBytes)throw new InvalidDataException("Patch feed is too large.");
    // ContentLength can be absent, so the buffered length is checked again.
    using var stream=await response.Content.ReadAsStreamAsync(token);using var memory=new MemoryStream();await stream.CopyToAsync(memory,token);if(memory.Length>MaxBytes)throw new InvalidDataException("Patch feed is too large.");
    doc=Parse(System.Text.Encoding.UTF8.GetString(memory.ToArray()));await File.WriteAllTextAsync(cache,System.Text.Encoding.UTF8.GetString(memory.ToArray()),token);
    if(response.Headers.ETag!=null)await File.WriteAllTextAsync(cache+".etag",response.Headers.ETag.ToString(),token);}
   // Any failure falls back to the cache. If the cache also fails, the bundled document and its
   // source label remain.
   source="Patch information loaded";}catch{if(File.Exists(cache))try{doc=Parse(await File.ReadAllTextAsync(cache,token));source="Cached patch information";}catch{}}
  return new(doc,source);}}
