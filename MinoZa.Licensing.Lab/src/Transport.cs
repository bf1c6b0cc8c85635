/*
 * Sends lease operations as JSON POSTs to a local HTTP endpoint and returns the status with a
 * size-bounded body. The constructor validates the endpoint. Each call serializes through
 * Wire.Write and reads through Wire.ReadBoundedAsync.
 */
using System.Net;
using System.Net.Http.Headers;

namespace MinoZa.Licensing.Lab;

public sealed record TransportReply(int Status,byte[] Body);
public sealed class LoopbackTransport:ILeaseTransport,IDisposable
{
 readonly HttpClient client;
 public LoopbackTransport(Uri endpoint){if(endpoint.Scheme!=Uri.UriSchemeHttp || endpoint.Host!="127.0.0.1" || endpoint.Port<=0 || endpoint.UserInfo!="" || endpoint.AbsolutePath!="/" || endpoint.Query!="" || endpoint.Fragment!="")throw new ArgumentException("Local lab accepts only http://127.0.0.1:port/");client=new(new SocketsHttpHandler{AllowAutoRedirect=false,UseProxy=false,UseCookies=false}){BaseAddress=endpoint,Timeout=TimeSpan.FromSeconds(3)};}
 public async Task<TransportReply> SendAsync(string operation,LeaseRequest request,CancellationToken cancellation=default)
 {
  // Only these three names are sent, each to v1/{operation} under the base address.
  if(operation is not ("activate" or "refresh" or "deactivate"))throw new ArgumentException(nameof(operation));
  using var message=new HttpRequestMessage(HttpMethod.Post,$"v1/{operation}");
  message.Content=new ByteArrayContent(Wire.Write(request));message.Content.Headers.ContentType=new MediaTypeHeaderValue("application/json");
  // Total request budget covers connect, send, headers and body, including peers that omit Content-Length.
  using var deadline=CancellationTokenSource.CreateLinkedTokenSource(cancellation);deadline.CancelAfter(TimeSpan.FromSeconds(3));
  // Returning at headers leaves the body read below under the same deadline.
  using var response=await client.SendAsync(message,HttpCompletionOption.ResponseHeadersRead,deadline.Token);
  // Any status other than 200 yields an empty body without reading it.
  if(response.StatusCode!=HttpStatusCode.OK)return new((int)response.StatusCode,[]);
  // A 200 with a missing or non-JSON media type throws instead of returning.
  if(response.Content.Headers.ContentType?.MediaType!="application/json")throw new InvalidDataException("content_type");
  using var body=await response.Content.ReadAsStreamAsync(deadline.Token);
  return new((int)response.StatusCode,await Wire.ReadBoundedAsync(body,deadline.Token));
 }
 public void Dispose()=>client.Dispose();
}
