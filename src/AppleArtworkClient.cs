/*
 * Finds a larger cover image for a track from its Apple Music link. ExtractTrackId reads the song
 * ID from the link's "i" parameter, TryGetLargestCoverUrl looks that ID up with the iTunes lookup
 * service, and ParseLargestCoverUrl takes the artworkUrl100 value of the matching result and
 * rewrites its size segment. Missing links, network and I/O failures and unreadable JSON give null
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ElvoNo
{
 public sealed class AppleArtworkClient
 {
  public string TryGetLargestCoverUrl(TrackResult track)
  {
   if(track==null || track.Links==null)return null;string appleUrl;
   if(!track.Links.TryGetValue("apple_music",out appleUrl) || String.IsNullOrWhiteSpace(appleUrl))return null;
   string trackId=ExtractTrackId(appleUrl);if(String.IsNullOrWhiteSpace(trackId))return null;
   try
   {
    // An environment variable can replace the lookup address. The trackId escaping and limit=1
    // keep the request to a single song.
    HttpWebRequest request=(HttpWebRequest)WebRequest.Create((Environment.GetEnvironmentVariable("ITUNES_LOOKUP_URL")??"https://itunes.apple.com/lookup")+"?id="+Uri.EscapeDataString(trackId)+"&entity=song&limit=1");
    request.Method="GET";request.Accept="application/json";request.UserAgent="PririNia/3.0.0";
    request.Timeout=15000;request.ReadWriteTimeout=15000;request.AutomaticDecompression=DecompressionMethods.GZip|DecompressionMethods.Deflate;
    using(HttpWebResponse response=(HttpWebResponse)request.GetResponse())
    using(Stream stream=response.GetResponseStream())
    using(StreamReader reader=new StreamReader(stream,Encoding.UTF8))
    {
     return ParseLargestCoverUrl(reader.ReadToEnd(),trackId);
    }
   }
   catch(Exception exception)
   {
    (exception as WebException)?.Response?.Close();
    // These exception types are treated as "no cover" and return null. Any other exception is
    // rethrown.
    if(exception is WebException || exception is IOException || exception is InvalidOperationException || exception is ArgumentException)return null;
    throw;
   }
  }
  /// <summary>
  /// Scans the query pairs for the key "i", compared case-insensitively after unescaping; pairs
  /// without "=" or with an empty key are skipped. The value must parse as a positive long, so
  /// "?i=0042" yields "42" and "i=-5" is ignored.
  /// </summary>
  public static string ExtractTrackId(string appleUrl)
  {
   Uri uri;if(String.IsNullOrWhiteSpace(appleUrl) || !Uri.TryCreate(appleUrl,UriKind.Absolute,out uri) || (uri.Scheme!=Uri.UriSchemeHttps && uri.Scheme!=Uri.UriSchemeHttp))return null;
   string query=uri.Query.TrimStart('?');
   foreach(string item in query.Split('&'))
   {
    int index=item.IndexOf('=');if(index<=0)continue;
    string key=Uri.UnescapeDataString(item.Substring(0,index));
    string value=Uri.UnescapeDataString(item.Substring(index+1));
    long id;
    if(String.Equals(key,"i",StringComparison.OrdinalIgnoreCase) && Int64.TryParse(value,out id) && id>0)return id.ToString(CultureInfo.InvariantCulture);
   }
   return null;
  }
  public static string ParseLargestCoverUrl(string json,string expectedTrackId)
  {
   if(String.IsNullOrWhiteSpace(json))return null;
   Dictionary<string,object> root;
   try{root=new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string,object>;}catch{return null;}
   object resultsObject;object[] results;
   if(root==null || !root.TryGetValue("results",out resultsObject) || (results=resultsObject as object[])==null)return null;
   foreach(object value in results)
   {
    Dictionary<string,object> item=value as Dictionary<string,object>;if(item==null)continue;
    object idObject;string actualTrackId=item.TryGetValue("trackId",out idObject) && idObject!=null ? Convert.ToString(idObject,CultureInfo.InvariantCulture) : null;
    // When an expected ID is given, only a result whose trackId, as an invariant string, matches
    // it is used. A blank expected ID accepts the first valid result.
    if(!String.IsNullOrWhiteSpace(expectedTrackId) && !String.Equals(actualTrackId,expectedTrackId,StringComparison.Ordinal))continue;
    object artworkObject;string artwork=item.TryGetValue("artworkUrl100",out artworkObject) ? artworkObject as string : null;Uri uri;
    if(String.IsNullOrWhiteSpace(artwork) || !Uri.TryCreate(artwork,UriKind.Absolute,out uri) || (uri.Scheme!=Uri.UriSchemeHttps && uri.Scheme!=Uri.UriSchemeHttp))continue;
    // Every "NxNbb." segment is rewritten, so ".../100x100bb.jpg" becomes ".../3000x3000bb.jpg". A
    // URL without that pattern is returned unchanged.
    return Regex.Replace(artwork,@"/\d+x\d+bb\.","/3000x3000bb.",RegexOptions.IgnoreCase);
   }
   return null;
  }
  public static string BuildSizeUrl(string artworkUrl,int size)
  {
   // Uses the same pattern with a chosen size, so 600 gives "/600x600bb.". Returns null for a
   // blank URL or a size of zero or less.
   if(String.IsNullOrWhiteSpace(artworkUrl) || size<=0)return null;
   return Regex.Replace(artworkUrl,@"/\d+x\d+bb\.","/"+size+"x"+size+"bb.",RegexOptions.IgnoreCase);
  }
 }
}
