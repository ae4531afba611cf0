/*
 * Measures candidate cover images by downloading and decoding them, then lists or picks the ones
 * that could be measured. FindAvailable drops null entries, non-http URLs and duplicates, fetches
 * each remaining URL on its own task with a per-request timeout and a 16 MiB cap, and returns
 * width, height and source for each decoded image. TryChooseLargest ranks these options by pixel
 * count. ChooseByDimensions applies a similar rule to two sizes that are already known.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace ElvoNo
{
 public sealed class CoverImageCandidate
 {
  public string Source { get;set; }
  public string Url { get;set; }
  public CoverImageCandidate()
  {
  }
  public CoverImageCandidate(string source,string url)
  {
   Source=source;
   Url=url;
  }
 }

 public sealed class CoverImageOption
 {
  public string Source { get;set; }
  public string Url { get;set; }
  public int Width { get;set; }
  public int Height { get;set; }

  /// <summary>
  /// Left out of JavaScriptSerializer output. The long product keeps large dimensions from
  /// overflowing int.
  /// </summary>
  [ScriptIgnore]
  public long PixelCount
  {
   get { return (long)Width*Height; }
  }

  public override string ToString()
  {
   // Gives, for example, "640 × 640 px  –  Spotify"; the source part appears only when Source is
   // not blank.
   return Width+" × "+Height+" px"+(String.IsNullOrWhiteSpace(Source) ? String.Empty : "  –  "+Source);
  }
 }

 public struct CoverImageSize
 {
  public int Width { get;private set; }
  public int Height { get;private set; }
  /// <summary>
  /// The default 0×0 value is the "unknown" size that TryGetDimensions returns on every failure.
  /// </summary>
  public bool IsValid { get { return Width>0 && Height>0; } }

  public CoverImageSize(int width,int height)
  {
   Width=width;
   Height=height;
  }
 }

 public sealed class CoverImageSelector
 {
  /// <summary>
  /// Checked twice: against Content-Length before reading, and by ReadLimited while reading, which
  /// catches responses that send no length.
  /// </summary>
  private const int MaximumImageBytes=16*1024*1024;

  private readonly int _timeoutMilliseconds;
  public CoverImageSelector(int timeoutMilliseconds)
  {
   _timeoutMilliseconds=timeoutMilliseconds;
  }

  public string TryChooseLarger(string musicLinkUrl,string spotifyUrl)
  {
   return TryChooseLargest(new string[]{musicLinkUrl,spotifyUrl});
  }

  public string TryChooseLargest(params string[] urls)
  {
   // Candidates get an empty source. OrderByDescending is stable, so when pixel counts are equal
   // the earlier URL wins. If nothing could be measured, the first http(s) URL is returned
   // unmeasured; if there is none, null.
   string[] checkedUrls=urls ?? new string[0];
   CoverImageCandidate[] candidates=checkedUrls.Select(url => new CoverImageCandidate(String.Empty,url)).ToArray();
   List<CoverImageOption> options=FindAvailable(candidates);
   CoverImageOption best=options.OrderByDescending(option => option.PixelCount).FirstOrDefault();
   if(best!=null)
   {
    return best.Url;
   }
   return checkedUrls.FirstOrDefault(IsHttpUrl);
  }

  public List<CoverImageOption> FindAvailable(params CoverImageCandidate[] sourceCandidates)
  {
   // Duplicate URLs are compared case-insensitively, and only the first occurrence of each, with
   // its Source, is kept.
   List<CoverImageCandidate> candidates=(sourceCandidates ?? new CoverImageCandidate[0])
    .Where(candidate => candidate!=null && IsHttpUrl(candidate.Url))
    .GroupBy(candidate => candidate.Url,StringComparer.OrdinalIgnoreCase)
    .Select(group => group.First())
    .ToList();
   if(candidates.Count==0)
   {
    return new List<CoverImageOption>();
   }
   Task<CoverImageSize>[] checks=candidates.Select(delegate(CoverImageCandidate candidate)
   {
    return Task.Factory.StartNew(delegate()
    {
     return TryGetDimensions(candidate.Url);
    });
   }).ToArray();
   try
   {
    // WaitAll returns only after every task has finished, even when some fault, so the loop sees a
    // final status for each task. Faulted tasks are skipped, and options keep the candidates'
    // order.
    Task.WaitAll(checks);
   }
   catch(AggregateException)
   {
    // Failed checks are skipped below.
   }
   List<CoverImageOption> options=new List<CoverImageOption>();
   for(int index=0;index<candidates.Count;index++)
   {
    if(checks[index].Status!=TaskStatus.RanToCompletion)
    {
     continue;
    }
    CoverImageSize size=checks[index].Result;
    if(!size.IsValid)
    {
     continue;
    }
    options.Add(new CoverImageOption
    {
     Source=candidates[index].Source,
     Url=candidates[index].Url,
     Width=checks[index].Result.Width,
     Height=checks[index].Result.Height
    });
   }
   return options;
  }

  /// <summary>
  /// Compares pixel counts when both sizes are valid, and equal counts favour the first URL. For
  /// example, 640×640 (409,600) against 300×300 (90,000) picks the first. Otherwise the one valid
  /// candidate wins; if neither size is valid, the first http URL is returned, or null.
  /// </summary>
  public static string ChooseByDimensions(string musicLinkUrl,CoverImageSize musicLinkSize,string spotifyUrl,CoverImageSize spotifySize)
  {
   bool musicLinkCandidate=IsHttpUrl(musicLinkUrl) && musicLinkSize.IsValid;
   bool spotifyCandidate=IsHttpUrl(spotifyUrl) && spotifySize.IsValid;
   if(musicLinkCandidate && spotifyCandidate)
   {
    long musicLinkPixels=(long)musicLinkSize.Width*musicLinkSize.Height;
    long spotifyPixels=(long)spotifySize.Width*spotifySize.Height;
    if(musicLinkPixels<spotifyPixels)
    {
     return spotifyUrl;
    }
    return musicLinkUrl;
   }
   if(musicLinkCandidate)
   {
    return musicLinkUrl;
   }
   if(spotifyCandidate)
   {
    return spotifyUrl;
   }
   if(IsHttpUrl(musicLinkUrl))
   {
    return musicLinkUrl;
   }
   return IsHttpUrl(spotifyUrl) ? spotifyUrl : null;
  }

  private CoverImageSize TryGetDimensions(string url)
  {
   if(!IsHttpUrl(url))
   {
    return new CoverImageSize();
   }
   try
   {
    HttpWebRequest request=(HttpWebRequest)WebRequest.Create(url);
    request.Method="GET";
    request.Accept="image/*";
    request.UserAgent="PririNia/3.0.0";
    request.Timeout=_timeoutMilliseconds;
    request.ReadWriteTimeout=_timeoutMilliseconds;
    request.AutomaticDecompression=DecompressionMethods.GZip|DecompressionMethods.Deflate;
    using(HttpWebResponse response=(HttpWebResponse)request.GetResponse())
    {
     // An unknown length (-1) passes this check, and ReadLimited then enforces the cap.
     if(response.ContentLength>MaximumImageBytes)
     {
      return new CoverImageSize();
     }
     using(Stream source=response.GetResponseStream())
     using(MemoryStream buffer=ReadLimited(source,MaximumImageBytes))
     {
      if(buffer==null)
      {
       return new CoverImageSize();
      }
      buffer.Position=0;
      // The buffer stays open while the image is in use, which Image.FromStream requires. Data
      // that is not a decodable image raises an exception that is handled below.
      using(Image image=Image.FromStream(buffer,false,true))
      {
       return new CoverImageSize(image.Width,image.Height);
      }
     }
    }
   }
   catch(Exception exception)
   {
    (exception as WebException)?.Response?.Close();
    // These exception types give the unknown size so that one bad image does not fail the whole
    // batch. Any other exception faults its task, which FindAvailable then skips.
    if(exception is WebException || exception is IOException || exception is ArgumentException || exception is OutOfMemoryException || exception is InvalidOperationException)
    {
     return new CoverImageSize();
    }
    throw;
   }
  }

  /// <summary>
  /// Copies in 8 KiB chunks. Once the total exceeds the maximum, the buffer is disposed and null is
  /// returned, so exactly the maximum is still accepted. A null source gives null. The returned
  /// stream is left at its end, which is why the caller resets Position.
  /// </summary>
  private static MemoryStream ReadLimited(Stream source,int maximumBytes)
  {
   if(source==null)
   {
    return null;
   }
   MemoryStream buffer=new MemoryStream();
   byte[] chunk=new byte[8192];
   int total=0;
   while(true)
   {
    int read=source.Read(chunk,0,chunk.Length);
    if(read<=0)
    {
     return buffer;
    }
    total+=read;
    if(total>maximumBytes)
    {
     buffer.Dispose();
     return null;
    }
    buffer.Write(chunk,0,read);
   }
  }

  private static bool IsHttpUrl(string value)
  {
   Uri uri;
   return !String.IsNullOrWhiteSpace(value) && Uri.TryCreate(value,UriKind.Absolute,out uri) && (uri.Scheme==Uri.UriSchemeHttps || uri.Scheme==Uri.UriSchemeHttp);
  }
 }
}
