/*
 * Turns user text into an AlbumLookupInput, turns the resolver's JSON into an AlbumResult, and
 * picks the newest usable entry from an album cache. TryParse accepts a bare Spotify album ID, a
 * spotify:album URI, a 12-to-14-digit UPC, or a Spotify or Apple Music web album link, and gives
 * each a cache key prefixed by its kind. Spotify forms also record the album ID, and Parse later
 * uses it to demand an exact match among the returned candidates. Parse keeps only album entries,
 * copies valid http(s) platform links, and stamps the UTC time that TryGetMostRecent compares.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace ElvoNo
{
 public sealed class AlbumLookupInput
 {
  /// <summary>
  /// A bare album ID is exactly 22 ASCII letters or digits.
  /// </summary>
  private static readonly Regex SpotifyId=new Regex("^[A-Za-z0-9]{22}$",RegexOptions.Compiled);
  private static readonly Regex SpotifyUri=new Regex("^spotify:album:([A-Za-z0-9]{22})$",RegexOptions.IgnoreCase|RegexOptions.Compiled);
  /// <summary>
  /// TryParse applies this only after it strips spaces and hyphens, so grouped barcodes still
  /// match.
  /// </summary>
  private static readonly Regex Upc=new Regex("^[0-9]{12,14}$",RegexOptions.Compiled);
  public string Query { get;private set; }
  public string CacheKey { get;private set; }
  public string SpotifyAlbumId { get;private set; }

  private AlbumLookupInput(string query,string key,string spotifyId)
  {
   Query=query;
   CacheKey=key;
   SpotifyAlbumId=spotifyId;
  }

  /// <summary>
  /// The forms are tried in a fixed order and the first match wins, so a 22-character all-digit
  /// value is read as a Spotify ID. Null input is treated as empty and fails. On failure input is
  /// null and error holds the message. Example: "0 12345 67890 5" compacts to "012345678905", 12
  /// digits, so the query is "012345678905" and the key is "upc:012345678905".
  /// </summary>
  public static bool TryParse(string raw,out AlbumLookupInput input,out string error)
  {
   input=null;
   error=null;
   string value=(raw ?? string.Empty).Trim();
   if(SpotifyId.IsMatch(value))
   {
    return Spotify(value,out input);
   }
   Match uri=SpotifyUri.Match(value);
   if(uri.Success)
   {
    return Spotify(uri.Groups[1].Value,out input);
   }
   string compact=Regex.Replace(value,@"[\s-]",string.Empty);
   if(Upc.IsMatch(compact))
   {
    input=new AlbumLookupInput(compact,"upc:"+compact,null);
    return true;
   }
   Uri parsed=null;
   if(Uri.TryCreate(value,UriKind.Absolute,out parsed) &&
      (parsed.Scheme==Uri.UriSchemeHttps || parsed.Scheme==Uri.UriSchemeHttp))
   {
    // Trimming the slashes first avoids empty segments at the ends. For example,
    // "/de/album/name/123/" splits into de, album, name, 123.
    string trimmedPath=parsed.AbsolutePath.Trim('/');
    string[] parts=trimmedPath.Split('/');
    if(String.Equals(parsed.Host,"open.spotify.com",StringComparison.OrdinalIgnoreCase))
    {
     // The ID is the segment right after "album", wherever it sits, so locale prefixes are
     // tolerated. If the next segment is not a valid ID, the code falls through to the Apple
     // checks and then fails.
     int index=Array.FindIndex(parts,delegate(string part){return String.Equals(part,"album",StringComparison.OrdinalIgnoreCase);});
     if(index>=0 && index+1<parts.Length && SpotifyId.IsMatch(parts[index+1]))
     {
      return Spotify(parts[index+1],out input);
     }
    }
    if(String.Equals(parsed.Host,"music.apple.com",StringComparison.OrdinalIgnoreCase) ||
       String.Equals(parsed.Host,"geo.music.apple.com",StringComparison.OrdinalIgnoreCase))
    {
     int albumIndex=Array.FindIndex(parts,delegate(string part){return String.Equals(part,"album",StringComparison.OrdinalIgnoreCase);});
     string id=parts.Length==0 ? null : parts[parts.Length-1];
     // An "i=" query parameter marks a single song inside an album page. Such links are rejected
     // as track links.
     bool hasSongId=Regex.IsMatch(parsed.Query,@"(?:^\?|&)i=",RegexOptions.IgnoreCase);
     // The link needs an "album" segment and must end in digits. For example,
     // "us/album/name/123456" gives the key "apple-album:123456", while the query keeps the whole
     // original link.
     if(albumIndex>=0 && !hasSongId && !String.IsNullOrWhiteSpace(id) && Regex.IsMatch(id,"^[0-9]+$"))
     {
      input=new AlbumLookupInput(value,"apple-album:"+id,null);
      return true;
     }
    }
   }
   error=L.T(
    "Bitte einen Spotify- oder Apple-Music-Albumlink, eine Spotify-Album-ID oder eine UPC eingeben. Track-Links sind hier nicht erlaubt.",
    "Enter a Spotify or Apple Music album link, Spotify album ID, or UPC. Track links are not accepted here.");
   return false;
  }

  private static bool Spotify(string id,out AlbumLookupInput input)
  {
   // Every Spotify form is rebuilt as the same canonical web album link. ID, URI and link inputs
   // for one album therefore share a single query and cache key.
   input=new AlbumLookupInput("https://open.spotify.com/album/"+id,"spotify-album:"+id,id);
   return true;
  }
 }

 public sealed class AlbumResult
 {
  public string Title { get;set; }
  public string Artist { get;set; }
  public string Upc { get;set; }
  public string SpotifyAlbumId { get;set; }
  public string MusicLinkId { get;set; }
  public string CoverUrl { get;set; }
  public string CachedUtc { get;set; }
  public string SourceQuery { get;set; }
  public Dictionary<string,string> Links { get;set; }
  public List<CoverImageOption> CoverOptions { get;set; }
  public int CoverSelectionVersion { get;set; }

  public AlbumResult()
  {
   // Platform keys are matched without regard to case. The constructor leaves CoverOptions null.
   Links=new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Copies the links into a new case-insensitive dictionary, so later edits to one object leave
  /// the other unchanged; null Links gives an empty copy. UPC, IDs and cover options are not
  /// carried over.
  /// </summary>
  public TrackResult AsTrackResult()
  {
   return new TrackResult{Title=Title,Artist=Artist,CoverUrl=CoverUrl,
    Links=new Dictionary<string,string>(Links ?? new Dictionary<string,string>(),StringComparer.OrdinalIgnoreCase)};
  }
 }

 public static class AlbumCacheSelection
 {
  /// <summary>
  /// Among entries that have at least one link, returns the one with the latest CachedUtc. An
  /// unparsable timestamp counts as MinValue. Ties keep the entry seen first in enumeration order.
  /// Returns false for a null cache or when no entry qualifies.
  /// </summary>
  public static bool TryGetMostRecent(Dictionary<string,AlbumResult> cache,out string key,out AlbumResult album)
  {
   key=null; album=null; DateTime best=DateTime.MinValue;
   if(cache==null){return false;}
   foreach(KeyValuePair<string,AlbumResult> pair in cache)
   {
    AlbumResult result=pair.Value;
    if(result==null || result.Links==null || result.Links.Count==0){continue;}
    DateTime time;
    if(!DateTime.TryParse(result.CachedUtc,null,System.Globalization.DateTimeStyles.RoundtripKind,out time)){time=DateTime.MinValue;}
    // The album==null test lets the first usable entry be taken even when its time is MinValue.
    if(album==null || time>best){key=pair.Key;album=result;best=time;}
   }
   return album!=null;
  }
 }

 public static class AlbumResponseParser
 {
  /// <summary>
  /// Throws MusicLinkProtocolException for blank or malformed JSON, a root that is not an object,
  /// or a missing or empty data array. The serializer's length limit is raised to 4 MiB.
  /// </summary>
  public static AlbumResult Parse(string json,AlbumLookupInput input)
  {
   if(String.IsNullOrWhiteSpace(json)){throw new MusicLinkProtocolException(L.T("Leere Album-Antwort von MusicLink.","Empty MusicLink album response."));}
   Dictionary<string,object> root;
   try
   {
    root=new JavaScriptSerializer {MaxJsonLength=4*1024*1024}.DeserializeObject(json) as Dictionary<string,object>;
   }
   catch{throw new MusicLinkProtocolException(L.T("Ungültige Album-Antwort von MusicLink.","Invalid MusicLink album response."));}
   object data;
   if(root==null || !root.TryGetValue("data",out data) || !(data is object[]) || ((object[])data).Length==0)
   {
    throw new MusicLinkProtocolException(L.T("Album nicht gefunden oder unerwartete MusicLink-Antwort.","Album not found or unexpected MusicLink response."));
   }
   Dictionary<string,object> result=null;
   int albumCount=0;
   bool exact=false;
   // Counts album-type candidates and keeps the first one. When the input carries a Spotify ID, a
   // candidate whose spotify platform link yields that same ID wins outright and ends the loop.
   foreach(object candidateObject in (object[])data)
   {
    Dictionary<string,object> candidate=candidateObject as Dictionary<string,object>;
    if(candidate==null || !String.Equals(GetString(candidate,"type"),"album",StringComparison.OrdinalIgnoreCase)){continue;}
    albumCount++;
    if(result==null){result=candidate;}
    if(input==null || String.IsNullOrWhiteSpace(input.SpotifyAlbumId)){continue;}
    Dictionary<string,object> sources=GetObject(candidate,"platforms");
    string spotify=GetLink(sources,"spotify");
    if(String.Equals(ExtractSpotifyAlbumId(spotify),input.SpotifyAlbumId,StringComparison.Ordinal))
    {
     result=candidate;albumCount=1;exact=true;break;
    }
   }
   // Without a Spotify ID, exactly one album entry must be present, so two album entries throw
   // even though the first was kept. With a Spotify ID, a list with no matching album throws even
   // if it holds only one album.
   if(result==null || albumCount!=1 || (input!=null && !String.IsNullOrWhiteSpace(input.SpotifyAlbumId) && !exact))
   {
    throw new MusicLinkProtocolException(L.T("Kein eindeutiges Album in der MusicLink-Antwort gefunden.","No unambiguous album found in the MusicLink response."));
   }
   string title=GetString(result,"title");
   string artist=GetString(result,"artist");
   Dictionary<string,object> sourcesRoot=GetObject(result,"platforms");
   if(String.IsNullOrWhiteSpace(title) || String.IsNullOrWhiteSpace(artist) || sourcesRoot==null)
   {
    throw new MusicLinkProtocolException(L.T("In der MusicLink-Antwort fehlen Albumdaten oder Plattformen.","Album metadata or platforms are missing from the MusicLink response."));
   }
   AlbumResult answer=new AlbumResult {
    Title=title,Artist=artist,Upc=GetString(result,"upc"),MusicLinkId=GetString(result,"id"),
    CoverUrl=ValidUrl(GetString(result,"image_url")),CachedUtc=DateTime.UtcNow.ToString("o"),
    SourceQuery=input==null ? null : input.Query
   };
   // A platform value may be a plain string or an object with a "url" field. Values that fail
   // ValidUrl are dropped without an error.
   foreach(KeyValuePair<string,object> pair in sourcesRoot)
   {
    string url=ValidUrl(LinkText(pair.Value));
    if(url!=null){answer.Links[pair.Key]=url;}
   }
   string websiteUrl=ValidUrl(GetString(result,"url"));
   // Stored under "musiclink" after the platform loop, so it replaces any platform entry with that
   // key.
   if(websiteUrl!=null){answer.Links["musiclink"]=MusicLinkUrls.CanonicalizeWebsiteLink(websiteUrl);}
   string resultSpotify;
   // The Spotify ID is read from the response, not the input. UPC and Apple inputs can also gain
   // one when the response has a Spotify album link.
   answer.SpotifyAlbumId=answer.Links.TryGetValue("spotify",out resultSpotify) ? ExtractSpotifyAlbumId(resultSpotify) : null;
   if(answer.Links.Count==0){throw new MusicLinkProtocolException(L.T("MusicLink hat keine gültigen Albumlinks geliefert.","MusicLink returned no valid album links."));}
   return answer;
  }
  /// <summary>
  /// Returns the 22-character segment after "album" in a Spotify web link. Returns null for other
  /// hosts, for relative or unparsable values, and when the ID is missing or malformed.
  /// </summary>
  public static string ExtractSpotifyAlbumId(string value)
  {
   Uri uri;
   if(!Uri.TryCreate(value,UriKind.Absolute,out uri) || !String.Equals(uri.Host,"open.spotify.com",StringComparison.OrdinalIgnoreCase)){return null;}
   string path=uri.AbsolutePath.Trim('/');
   string[] parts=path.Split('/');
   int index=Array.FindIndex(parts,delegate(string part){return String.Equals(part,"album",StringComparison.OrdinalIgnoreCase);});
   if(index<0 || index+1>=parts.Length || !Regex.IsMatch(parts[index+1],"^[A-Za-z0-9]{22}$")){return null;}
   return parts[index+1];
  }
  private static Dictionary<string,object> GetObject(Dictionary<string,object> item,string key)
  {
   if(item==null){return null;} object value; if(!item.TryGetValue(key,out value)){return null;} return value as Dictionary<string,object>;
  }
  private static string GetString(Dictionary<string,object> item,string key)
  {
   if(item==null){return null;} object value; if(!item.TryGetValue(key,out value)){return null;} return value as string;
  }
  private static string LinkText(object value)
  {
   string text=value as string; if(text!=null){return text;} return GetString(value as Dictionary<string,object>,"url");
  }
  private static string GetLink(Dictionary<string,object> source,string key)
  {
   if(source==null){return null;} object value; if(!source.TryGetValue(key,out value)){return null;} return LinkText(value);
  }
  private static string ValidUrl(string value)
  {
   // Accepts only absolute http or https URLs without user info, and returns the original string
   // unchanged rather than a normalised form.
   Uri uri; return String.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value,UriKind.Absolute,out uri) ||
    ((uri.Scheme!=Uri.UriSchemeHttps && uri.Scheme!=Uri.UriSchemeHttp) || !String.IsNullOrEmpty(uri.UserInfo)) ? null : value;
  }
 }
}
