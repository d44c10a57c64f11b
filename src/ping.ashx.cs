/*
 * Answers a health-check request with the server's local IP, machine name and current UTC time, as
 * an HTML table by default or as JSON when the "json" query value is non-empty. A non-empty
 * "callback" value wraps the JSON in a call to that function name, but only after the name passes
 * the identifier check; otherwise the reply is a 400 plain-text error. Each value is encoded for
 * its output format before being written.
 */
using System;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;

namespace hyper
{
  public class Ping : IHttpHandler
  {

    public void ProcessRequest(HttpContext context)
    {
      HttpResponse response = context.Response;

      response.Cache.SetCacheability(HttpCacheability.NoCache);     // Prevent ping from being cached.

      string localIp = context.Request.ServerVariables["LOCAL_ADDR"];
      string computername = Environment.GetEnvironmentVariable("COMPUTERNAME");
      // Invariant culture keeps the format fixed regardless of server locale: a four-digit year,
      // fractional seconds to four places and a trailing Z.
      string date = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.ffffZ", CultureInfo.InvariantCulture);

      // No json is html.

      if ( String.IsNullOrEmpty(context.Request.QueryString["json"]) )
      {
        response.ContentType = "text/html";

        response.Write(@"<!DOCTYPE html>" + '\n');
        response.Write(@"<html xmlns=""http://www.w3.org/1999/xhtml"">" + '\n');
        response.Write(@"<head>" + '\n');
        response.Write(@"  <title>Hyper Ping</title>" + '\n');
        response.Write(@"  <style>" + '\n');
        response.Write(@"    table { border-collapse:collapse; }" + '\n');
        response.Write(@"    table, td, th { border:1px solid black; }" + '\n');
        response.Write(@"  </style>" + '\n');
        response.Write(@"</head>" + '\n');
        response.Write(@"<body>" + '\n');
        response.Write(@"  <table>" + '\n');
        response.Write(@"    <tr><td>status</td><td>ok</td></tr>" + '\n');
        // htmlEncode turns a null server variable into an empty cell instead of passing null on.
        response.Write(@"    <tr><td>ip</td><td>" + htmlEncode(localIp) + "</td></tr>\n");
        response.Write(@"    <tr><td>computername</td><td>" + htmlEncode(computername) + "</td></tr>\n");
        response.Write(@"    <tr><td>date</td><td>" + htmlEncode(date) + "</td></tr>\n");
        response.Write(@"  </table>" + '\n');
        response.Write(@"</body>" + '\n');
        response.Write(@"</html>" + '\n');

        return;
      }

      string callback = context.Request.QueryString["callback"];
      bool isJsonp = !String.IsNullOrEmpty(callback);

      // This check runs before any content type or body is written, so a rejected callback yields
      // only the 400 text.
      if (isJsonp && !isValidCallback(callback))
      {
        response.StatusCode = 400;
        response.ContentType = "text/plain";
        response.Write("Invalid callback.\n");
        return;
      }

      // JSONP
      if (isJsonp)
      {
        response.ContentType = "application/javascript";
        // nosniff asks the browser to honour the script content type rather than guess another.
        response.AddHeader("X-Content-Type-Options", "nosniff");
        response.Write(callback + "({" + '\n');
      } 
      // JSON
      else {
        response.ContentType = "application/json";
        response.Write("{" + '\n');
      }

      response.Write(@"  ""status"": ""ok""," + '\n');
      response.Write(@"  ""ip"": """ + jsonEncode(localIp) + "\",\n");
      response.Write(@"  ""computername"": """ + jsonEncode(computername) + "\",\n");
      // The date line has no trailing comma because it is the last member of the object.
      response.Write(@"  ""date"": """ + jsonEncode(date) + "\"\n");

      if (isJsonp)
        response.Write("});" + '\n');
      else
        response.Write("}" + '\n');
    }

    /// <summary>
    /// Returning true lets ASP.NET reuse one instance across requests; the handler keeps no
    /// per-request fields.
    /// </summary>
    public bool IsReusable
    {
      get { return true; }
    }

    /// <summary>
    /// Accepts dotted identifier chains such as "app.cb_1" or "$.x": each segment starts with a
    /// letter, underscore or dollar sign and continues with those or digits, so brackets, spaces or
    /// parentheses fail.
    /// </summary>
    private static readonly Regex callbackPattern = new Regex(
      @"^[A-Za-z_$][0-9A-Za-z_$]*(\.[A-Za-z_$][0-9A-Za-z_$]*)*$", RegexOptions.CultureInvariant);

    private static bool isValidCallback(string s)
    {
      // The 256-character cap is tested first, so overlong names are refused before the regex
      // runs.
      return s.Length <= 256 && callbackPattern.IsMatch(s);
    }

    string htmlEncode(string s)
    {
      return String.IsNullOrEmpty(s) ? "" : HttpUtility.HtmlEncode(s);
    }


    string jsonEncode(string s)
    {
      // A null or empty input returns "", so a missing server variable prints as an empty JSON
      // string.
      if (String.IsNullOrEmpty(s))
        return "";

      StringBuilder sb = new StringBuilder();
      // Each character is visited once: quote, backslash and the listed control characters become
      // backslash escapes, so a"b turns into a\"b, and every other character is copied unchanged.
      for (int i = 0; i != s.Length; ++i)
      {
        char c = s[i];
        switch (c)
        {
          case '\"':
            sb.Append("\\\"");
            break;
          case '\\':
            sb.Append("\\\\");
            break;
          case '\t':
            sb.Append("\\t");
            break;
          case '\b':
            sb.Append("\\b");
            break;
          case '\f':
            sb.Append("\\f");
            break;
          case '\v':
            sb.Append("\\v");
            break;
          case '\r':
            sb.Append("\\r");
            break;
          case '\n':
            sb.Append("\\n");
            break;
          default:
            sb.Append(c);
            break;
        }
      }

      return sb.ToString();
    }

  }

}
