/*
 * Fetches signed update metadata and release packages from an HTTPS feed directory. Check lets one
 * caller in at a time and reads the channel index. It stops when that version is not newer than
 * the installed one; otherwise it fetches the runtime's manifest by its pinned hash and returns
 * the manifest with its raw bytes. Download streams the package named by the manifest's SHA-256
 * into a file and enforces the manifest's exact size. Every request passes through Get, which
 * attaches a bearer token and turns away responses that are not plain 200.
 */
using System.Net;
using System.Net.Http.Headers;

namespace TelviRel.Updater;

public sealed class UpdateClient : IDisposable {
  readonly HttpClient client;
  readonly Uri origin;
  readonly Func<Task<string>> credential;
  readonly IReadOnlyDictionary<string,string> keys;
  readonly SemaphoreSlim gate=new(1);
  public UpdateClient(Uri origin,HttpMessageHandler handler,Func<Task<string>> credential,
      IReadOnlyDictionary<string,string> keys) {
    if(!origin.IsAbsoluteUri||origin.Scheme!="https"||origin.UserInfo.Length!=0||
        origin.Query.Length!=0||origin.Fragment.Length!=0||!origin.AbsolutePath.EndsWith('/'))
      throw new ArgumentException("Use an HTTPS feed directory.");
    this.origin=origin; this.credential=credential; this.keys=keys;
    client=new(handler){Timeout=TimeSpan.FromMinutes(30)};
  }
  async Task<HttpResponseMessage> Get(string path,CancellationToken token) {
    using var request=new HttpRequestMessage(HttpMethod.Get,new Uri(origin,path));
    // The credential delegate is awaited for every request, so each request carries whatever token
    // it returns at that moment.
    request.Headers.Authorization=new("Bearer",await credential());
    // ResponseHeadersRead returns once headers arrive, so bodies are streamed and size-capped by
    // the callers; on success the caller owns and disposes the response.
    var response=await client.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,token);
    // Any Content-Encoding is refused, so the size checks below apply to the bytes exactly as
    // sent.
    if(response.StatusCode!=HttpStatusCode.OK||response.Content.Headers.ContentEncoding.Count!=0) {
      var status=response.StatusCode; response.Dispose();
      throw new HttpRequestException("IDE download rejected: HTTP "+(int)status,null,status);
    }
    return response;
  }
  /// <summary>
  /// Checks the declared length first, then the running total, because the header may be absent or
  /// understate the body.
  /// </summary>
  static async Task<byte[]> Limited(HttpResponseMessage response,int maximum,CancellationToken token) {
    if(response.Content.Headers.ContentLength>maximum)
      throw new InvalidDataException("IDE metadata too large.");
    await using var input=await response.Content.ReadAsStreamAsync(token);
    using var output=new MemoryStream(); var buffer=new byte[64*1024]; int read;
    while((read=await input.ReadAsync(buffer,token))>0) {
      if(output.Length+read>maximum) throw new InvalidDataException("IDE metadata too large.");
      output.Write(buffer,0,read);
    }
    return output.ToArray();
  }
  async Task<(ReleaseManifest Manifest,byte[] Raw)?> ReadChannel(string channel,
      string installedVersion,string rid,CancellationToken token=default) {
    if(channel is not ("stable"or"preview"))
      throw new ArgumentException("Invalid update channel.");
    // The 30-second deadline covers both metadata requests together and still honours the caller's
    // token.
    using var timeout=CancellationTokenSource.CreateLinkedTokenSource(token);
    timeout.CancelAfter(TimeSpan.FromSeconds(30));
    using var index=await Get("ide/channels/"+channel+".json",timeout.Token);
    var catalog=ReleaseFormat.VerifyChannel(await Limited(index,1<<20,timeout.Token),keys,channel);
    // Null means no update: the channel version is equal to or older than the installed one.
    if(SemVersion.Parse(catalog.Version).CompareTo(SemVersion.Parse(installedVersion))<=0)
      return null;
    var hash=catalog.Releases[rid];
    using var response=await Get("ide/releases/"+hash+".json",timeout.Token);
    var raw=await Limited(response,1<<20,timeout.Token);
    // The manifest's bytes must hash to the pin from the verified channel before the manifest's
    // own signature is checked.
    if(ReleaseFormat.Hash(raw)!=hash) throw new InvalidDataException("IDE manifest differs from channel pin.");
    var manifest=ReleaseFormat.VerifyRelease(raw,keys,rid);
    if(manifest.Version!=catalog.Version) throw new InvalidDataException("IDE channel version mismatch.");
    return (manifest,raw);
  }
  public async Task<(ReleaseManifest Manifest,byte[] Raw)?> Check(string channel,
      string installedVersion,string rid,CancellationToken token=default) {
    await gate.WaitAsync(token);
    try { return await ReadChannel(channel,installedVersion,rid,token); }
    finally { gate.Release(); }
  }
  public async Task Download(ReleaseManifest manifest,string destination,IProgress<long>? progress=null,
      CancellationToken token=default) {
    using var response=await Get("ide/packages/"+manifest.PackageSha256+".zip",token);
    long? total=response.Content.Headers.ContentLength;
    if(total!=manifest.PackageSize) throw new InvalidDataException("Release size mismatch.");
    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(destination))!);
    await using var input=await response.Content.ReadAsStreamAsync(token);
    await using var output=new FileStream(destination,FileMode.Create,FileAccess.Write,FileShare.None);
    var buffer=new byte[256*1024]; long count=0; int read;
    while((read=await input.ReadAsync(buffer,token))>0) {
      // Overflow is detected before writing, so the file never grows past PackageSize; the check
      // after the loop catches short bodies.
      count+=read; if(count>manifest.PackageSize) throw new InvalidDataException("Release too large.");
      await output.WriteAsync(buffer.AsMemory(0,read),token);
      progress?.Report(count);
    }
    if(count!=manifest.PackageSize) throw new InvalidDataException("Release size mismatch.");
    await output.FlushAsync(token);
  }
  public void Dispose() { client.Dispose(); gate.Dispose(); }
}
