/*
 * Tests for WebTej: each builds a TejPage, sets control properties and passes it to Serve, which
 * wraps an optional form body in a fake worker request and returns the captured HTML. The tests
 * then look for the applet parameters, the hidden field and the save script in that HTML. The
 * postback test copies the view state out of a first response and posts it back with a hidden
 * field value. The registry test reads the evaluation date the control stores and checks the
 * license status it reports.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Hosting;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using CalvoTia.WebTej;
using Microsoft.Win32;
using Xunit;

// Each test serves a page holding a WebTej through Page.ProcessRequest, in an
// application domain given the paths that Mono's ApplicationHost gives one.
public class WebTejTests {
  static WebTejTests ()
    {
    AppDomain d = AppDomain.CurrentDomain;
    d.SetData (".appPath", d.BaseDirectory);
    d.SetData (".appVPath", "/");
    }

  /// <summary>
  /// A null form makes a GET with no body; any other form is UTF-8 encoded and sent as a POST, with
  /// the whole body preloaded.
  /// </summary>
  class Request : SimpleWorkerRequest {
    byte[] body;

    public Request (string form, TextWriter output) : base ("Default.aspx", "", output)
      {
      if (form != null)
        body = Encoding.UTF8.GetBytes (form);
      }

    public override string GetHttpVerbName () { return body == null ? "GET" : "POST"; }
    public override byte[] GetPreloadedEntityBody () { return body; }
    public override bool IsEntireEntityBodyIsPreloaded () { return true; }

    public override string GetKnownRequestHeader (int index)
      {
      // The urlencoded Content-Type is what makes ASP.NET parse the body into form fields; the
      // length is a byte count, so "a=é" gives 4, not 3.
      if (body != null && index == HeaderContentType)
        return "application/x-www-form-urlencoded";
      if (body != null && index == HeaderContentLength)
        return body.Length.ToString ();
      return base.GetKnownRequestHeader (index);
      }
  }

  class TejPage : Page {
    public WebTej Tej = new WebTej ();

    public TejPage ()
      {
      Tej.ID = "Tej1";
      // The quote, the CRLF and the lone LF each need a different escape, and all three show up in
      // Escaped.
      Tej.Data = "say \"hi\"\r\nline\nend";
      }

    protected override void OnInit (EventArgs e)
      {
      // Putting the control inside a server form makes the page render the __VIEWSTATE field that
      // the postback test reads.
      HtmlForm form = new HtmlForm ();
      Controls.Add (form);
      form.Controls.Add (Tej);
      base.OnInit (e);
      }
  }

  static string Serve (TejPage page, string form)
    {
    StringWriter output = new StringWriter ();
    HttpContext context = new HttpContext (new Request (form, output));
    // Cleared again afterwards so a later test never sees this request's context.
    HttpContext.Current = context;
    page.ProcessRequest (context);
    // Flushing pushes the buffered response into the StringWriter before it is read.
    context.Response.Flush ();
    HttpContext.Current = null;
    return output.ToString ();
    }

  const string Escaped = @"say \'22hi\'22\sscrlf line\sslf end";

  [Fact]
  public void RenderWritesAppletParamsAndEscapedData ()
    {
    TejPage page = new TejPage ();
    page.Tej.WordWrap = false;
    page.Tej.ReadOnlyMode = true;
    page.Tej.Codebase = "other/tej27.jar";
    string html = Serve (page, null);
    Assert.Contains ("<applet name=\"Tej1\"", html);
    Assert.Contains ("code=\"tej.Tejw.class\"", html);
    Assert.Contains ("<Param name=\"cache_archive\" value=\"other/tej27.jar\">", html);
    Assert.Contains ("<Param name=\"WordWrap\"value=False>", html);
    Assert.Contains ("<Param name=\"ReadOnlyMode\"value=True>", html);
    Assert.Contains ("<Param name=\"Data\" value=\"" + Escaped + "\">", html);
    Assert.Contains ("<input type=\"hidden\" name=\"hdn_Tej1\" id=\"hdn_Tej1\" value=\"" + Escaped + "\"/>", html);
    Assert.Contains ("function SaveTej1()", html);
    }

  [Fact]
  public void WithoutServerDataXferNoHiddenFieldNorScript ()
    {
    TejPage page = new TejPage ();
    page.Tej.ServerDataXfer = false;
    string html = Serve (page, null);
    Assert.Contains ("<Param name=\"Data\"", html);
    Assert.DoesNotContain ("hdn_Tej1", html);
    Assert.DoesNotContain ("<script", html);
    }

  [Fact]
  public void PostbackTurnsHiddenFieldIntoData ()
    {
    string html = Serve (new TejPage (), null);
    // Posting this view state back makes the next request a postback of the same page.
    string viewState = "__VIEWSTATE=" + HttpUtility.UrlEncode (Regex.Match (html, "id=\"__VIEWSTATE\" value=\"([^\"]*)\"").Groups[1].Value);
    TejPage page = new TejPage ();
    html = Serve (page, viewState + "&hdn_Tej1=" + HttpUtility.UrlEncode ("{\\rtf1 edited}"));
    Assert.Equal ("{\\rtf1 edited}", page.Tej.Data);
    Assert.Contains ("<Param name=\"Data\" value=\"{\\rtf1 edited}\">", html);
    Assert.Contains ("id=\"hdn_Tej1\" value=\"{\\rtf1 edited}\"", html);

    // A postback without hdn_Tej1 leaves Data as the constructor set it.
    html = Serve (new TejPage (), viewState);
    Assert.Contains ("<Param name=\"Data\" value=\"" + Escaped + "\">", html);
    }

  // The control closes the key after each check, and Mono drops every open
  // handle on the key with it, so each use opens the key anew.
  const string EvalKey = "Software\\CalvoTia\\Tej24\\Eval";

  static void SetEvalDate (object date)
    {
    RegistryKey key = Registry.CurrentUser.OpenSubKey (EvalKey, true);
    key.SetValue ("Date", date);
    key.Close ();
    }

  [Fact]
  public void EvaluationIsKeptInTheRegistry ()
    {
    Serve (new TejPage (), null);
    object found = Registry.GetValue ("HKEY_CURRENT_USER\\" + EvalKey, "Date", null);
    Assert.NotNull (found);
    // The stored value is a tick count; the status is 1 within 15 days of it and 4 after that.
    int used = (DateTime.Today - new DateTime (Convert.ToInt64 (found.ToString ()))).Days;
    Assert.Equal (used < 15 ? 1 : 4, WebTej.TerGetLicenseStatus ());
    try
      {
      // Twenty days back is past the 15-day limit, so the status must become 4; the finally block
      // puts the original value back.
      SetEvalDate (DateTime.Today.AddDays (-20).Ticks);
      Serve (new TejPage (), null);
      Assert.Equal (4, WebTej.TerGetLicenseStatus ());
      }
    finally
      {
      SetEvalDate (found);
      }
    }
}
