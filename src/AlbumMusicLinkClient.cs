/*
 * Resolves an album lookup input by sending one authenticated GET to the resolver API and passing
 * the UTF-8 body to AlbumResponseParser.Parse. Every failure surfaces as MusicLinkApiException: a
 * missing key before any request is made, HTTP errors with their status code and Retry-After
 * value, and transport errors with no status.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

namespace ElvoNo
{
 public sealed class AlbumMusicLinkClient
 {
  public const string BaseUrl="https://api.musiclink.one/v2";
  public static string Endpoint(AlbumLookupInput input)
  {
   if(input==null){throw new ArgumentNullException("input");}
   // An environment variable, when set, replaces the base address. The query is escaped so that
   // spaces or ampersands in a pasted link cannot break the query string.
   return (Environment.GetEnvironmentVariable("MUSICLINK_API_URL")??BaseUrl)+"/resolve?q="+Uri.EscapeDataString(input.Query)+"&type=album";
  }
  public AlbumResult Lookup(AlbumLookupInput input,string apiKey)
  {
   if(String.IsNullOrWhiteSpace(apiKey)){throw new MusicLinkApiException(L.T("MusicLink API-Key fehlt.","MusicLink API key is missing."),null,null,null);}
   HttpWebRequest request=(HttpWebRequest)WebRequest.Create(Endpoint(input));
   request.Method="GET";request.Accept="application/json";request.UserAgent="PririNia/3.0.0";
   request.Headers[HttpRequestHeader.Authorization]="Bearer "+apiKey.Trim();
   request.Timeout=30000;request.ReadWriteTimeout=30000;request.AutomaticDecompression=DecompressionMethods.GZip|DecompressionMethods.Deflate;
   try
   {
    using(HttpWebResponse response=(HttpWebResponse)request.GetResponse())
    using(Stream stream=response.GetResponseStream())
    using(StreamReader reader=new StreamReader(stream,Encoding.UTF8))
    {
     return AlbumResponseParser.Parse(reader.ReadToEnd(),input);
    }
   }
   catch(WebException exception)
   {
    HttpWebResponse response=exception.Response as HttpWebResponse;
    if(response!=null)
    {
     // Retry-After is kept only when it is an integer count; an absent header or a non-numeric
     // value gives null.
     int retry;int? retryAfter=Int32.TryParse(response.Headers["Retry-After"],out retry) ? (int?)retry : null;
     string message=response.StatusCode==HttpStatusCode.NotFound ? L.T("Album nicht gefunden.","Album not found.") : MusicLinkClient.MapStatus((int)response.StatusCode,retryAfter);
     // The error response is disposed as the exception leaves the using block, which frees its
     // connection.
     using(response){throw new MusicLinkApiException(message,(int)response.StatusCode,retryAfter,exception);}
    }
    throw new MusicLinkApiException(L.T("Album-Abfrage bei MusicLink fehlgeschlagen.","MusicLink album lookup failed."),null,null,exception);
   }
  }
 }
}
