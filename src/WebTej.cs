/*
 * Renders a server control as an applet element whose param tags come from the control's
 * properties, and carries the document text through a hidden input and a generated script function
 * on postback. Before each render it runs a license check whose results live in static fields
 * shared by every instance in the process. A key matching a pattern built from three strings ends
 * evaluation mode. A server key may also trigger a seat count in a remote file that is downloaded,
 * pruned and uploaded again over FTP. Render reads the resulting flags, and a failed license
 * forces read-only mode with an RTF error message.
 */
using System;
using System.ComponentModel;
using System.Web;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Collections.Specialized;
using System.Text;
using Microsoft.Win32;

namespace CalvoTia.WebTej {
  [
    ToolboxData("<{0}:WebTej Text='WebTej' runat=\"server\"> </{0}:WebTej>")
  ]
  public class WebTej : WebControl, IPostBackDataHandler {
    string id;
    string DqId;
    string TejName;
    string DqTejName;
    string HdnName;

    public WebTej () : base("applet") {}

    protected override void OnInit (EventArgs ev)
      {
      // Colons become underscores so the value works as the element name and id and inside the
      // script function name Save{TejName}; for example "ctl00:ed" gives "ctl00_ed" and a hidden
      // field "hdn_ctl00_ed". LoadPostData and Render both read these fields, so this must run
      // first.
      id = UniqueID.Replace (":", "_");
      DqId = dq (id);
      TejName = id;
      DqTejName = dq (TejName);
      HdnName = "hdn_" + id;
      base.OnInit (ev);
      // Needed because the hidden field is posted under HdnName, not UniqueID, so the page would
      // not otherwise route post data to LoadPostData.
      if (Page != null)
        Page.RegisterRequiresPostBack (this);
      }

    /// <summary>
    /// Static backing field: setting TejKey on one control changes it for every control in the
    /// application domain, and the same holds for the license number and company name below.
    /// </summary>
    static string PropTejKey = "";
    [
      Description ("Set the editor license key"),
      Category ("Editing"),
      Bindable (true)
    ]
    public string TejKey {
      get { return PropTejKey; }
      set { PropTejKey = value; } }

    static string PropTejLicenseNo = "";
    [
      Description ("Set the editor license number (a number starting with srab or smo)"),
      Category ("Editing"),
      Bindable (true)
    ]
    public string TejLicenseNo {
      get { return PropTejLicenseNo; }
      set { PropTejLicenseNo = value; } }

    /// <summary>
    /// CheckLicenseCount truncates and sanitizes this shared value in place.
    /// </summary>
    static string PropCompanyName = "";
    [
      Description ("Set the company name for your license"),
      Category ("Editing"),
      Bindable (true)
    ]
    public string CompanyName {
      get { return PropCompanyName; }
      set { PropCompanyName = value; } }

    static string PropLocalLicFile = "";
    /// <summary>
    /// With check true, reads the first Int32 of PropLocalLicFile and returns whether it equals
    /// today's stamp. With check false, writes today's stamp and returns true even if the write
    /// failed. An empty path returns false in both modes.
    /// </summary>
    static bool LocalLicCheck (bool check) {
      if (PropLocalLicFile == "")
        return false;
      DateTime dt = DateTime.Today;
      int yr = dt.Year;
      int mo = dt.Month;
      int day = dt.Day;
      // Month and day each fit below 256, so year, month and day sit in separate bit ranges before
      // the constant is added. The stamp changes daily, so a written stamp matches only on the
      // same day.
      int dtagi = (yr << 16) + (mo << 8) + day + 1492;
      if (check)
        {
        BinaryReader br = null;
        try
          {
          FileStream fs = new FileStream (PropLocalLicFile, FileMode.Open, FileAccess.Read);
          if ((br = new BinaryReader (fs)) != null)
            {
            int n = br.ReadInt32 ();
            br.Close ();
            return (n == dtagi);
            }
          return false;
          }
        catch (Exception) { return false; }
        }
      BinaryWriter bw = null;
      try
        {
        FileStream fs = new FileStream (PropLocalLicFile, FileMode.Create, FileAccess.Write);
        if ((bw = new BinaryWriter (fs)) != null)
          {
          bw.Write (dtagi);
          bw.Close ();
          }
        }
      catch (Exception) {}
      return true;
      }

    /// <summary>
    /// Licensing state shared by all instances: eval stays true until a key matches in CheckEval,
    /// and Render sets it back to true after each licensed render.
    /// </summary>
    static bool eval = true;
    static bool expired = false;
    static int EvalDaysRemaining = 15;
    static int EvalDaysUsed = 0;

    static string LicenseFile = "";
    static string LicenseWord = "";
    static string LicenseHost = "";
    static string MacAddr = "";
    /// <summary>
    /// -1 means no seat limit applies, and CheckLicenseCount2 then returns true at once.
    /// </summary>
    static int LicenseCount = -1;
    static DateTime LicensePulseDate = DateTime.Today;
    static bool IsServerLicense = true;
    static bool exceeded = false;
    static bool BadLicNbr = false;
    static string ky1 = "KEY1_PLACEHOLDER";
    static string ky2 = "KEY2_PLACEHOLDER";
    static string ky3 = "KEY3_PLACEHOLDER";
    static bool LicenseChecked = false;

    /// <summary>
    /// Returns true when not in evaluation mode or when the key matches, and otherwise updates the
    /// evaluation day counters and returns false. The pattern ck joins characters 1 to 5 of each ky
    /// string with dashes, giving 17 characters laid out as "xxxxx-xxxxx-xxxxx". When no key is
    /// provided, the key comes from a file, cut to 17 characters, and NoKey marks it.
    /// </summary>
    internal static bool CheckEval (bool KeyProvided, string nbr, string key) {
      bool NoKey = false;
      string ck = "";
      if (!eval)
        return true;
      ck += ky1.Substring (1, 5) + "-";
      ck += ky2.Substring (1, 5) + "-";
      ck += ky3.Substring (1, 5);
      if (!KeyProvided)
        {
        String filePath = "k:\\tej\\key.txt";
        bool fileExists = false;
        if (File.Exists (filePath))
          fileExists = true;
        else
          {
          filePath = "key_tej24.txt";
          if (File.Exists (filePath))
            fileExists = true;
          }
        if (fileExists)
          {
          StreamReader sr = null;
          if ((sr = new StreamReader (filePath)) != null)
            {
            key = sr.ReadToEnd ();
            sr.Close ();
            if (key.Length > ck.Length)
              key = key.Substring (0, ck.Length);
            NoKey = true;
            }
          }
        }

      IsServerLicense = true;
      // The length guard keeps the substrings in range. Positions 4, 10 and 16 are not compared:
      // position 4 marks a server key ('S') and position 10 selects the seat count in
      // CheckLicenseCount.
      if (key.Length >= ck.Length
          && key.Substring (0, 4) == ck.Substring (0, 4)
          && key.Substring (5, 5) == ck.Substring (5, 5)
          && key.Substring (11, 5) == ck.Substring (11, 5))
        {
        // A key passed in must carry 'S' at position 4 to count as a server license, while a key
        // read from a file is always treated as one.
        if (!NoKey && key.Substring (4, 1) != "S")
          IsServerLicense = false;
        eval = false;
        expired = false;
        LicenseChecked = true;
        LicenseCount = -1;
        exceeded = false;
        BadLicNbr = false;
        // "donthave" skips the seat count. The result of CheckLicenseCount is ignored here, and
        // its outcome reaches Render only through the exceeded and BadLicNbr flags.
        if (nbr != "donthave" && IsServerLicense)
          CheckLicenseCount ("Tej24", nbr, key);
        return true;
        }

      // The first-use date is stored as ticks in the current user's registry. A missing key, a
      // missing value or an unparsable value leads to creating the key and storing today.
      string base_key = "Software\\CalvoTia\\Tej24\\Eval";
      RegistryKey HKCU = Registry.CurrentUser;
      RegistryKey RegKey = null;
      Object osd = null;
      DateTime Today = DateTime.Now;
      try
        {
        RegKey = HKCU.OpenSubKey (base_key, true);
        osd = RegKey.GetValue ("Date");
        Today = new DateTime (Convert.ToInt64 (osd.ToString()));
        }
      catch (Exception) {}
      if (RegKey == null || osd == null)
        {
        try
          {
          RegKey = HKCU.CreateSubKey (base_key);
          Today = DateTime.Today;
          RegKey.SetValue ("Date", Today.Ticks);
          }
        catch (Exception) {}
        }
      if (RegKey != null)
        RegKey.Close ();

      // If both registry steps fail, Today keeps DateTime.Now, and DateTime.Today minus it is
      // under one day, so Days is 0 and 15 days remain. A stored date 16 days back gives 16 used,
      // -1 remaining and expired true.
      EvalDaysUsed = (DateTime.Today - Today).Days;
      EvalDaysRemaining = 15 - EvalDaysUsed;
      expired = EvalDaysRemaining <= 0;
      return false;
      }

    /// <summary>
    /// Returns true when use is allowed and false for a bad number or an exhausted count. It resets
    /// all seat state, skips non-server keys and keys with today's local stamp, and picks the seat
    /// count from key position 10. It then validates the license number, reads the first network
    /// interface's address and downloads a credential word and FTP host before CheckLicenseCount2
    /// does the counting.
    /// </summary>
    internal static bool CheckLicenseCount (string product, string nbr, string key) {
      int i;
      exceeded = false;
      BadLicNbr = false;
      LicenseCount = -1;
      LicenseFile = "";
      LicenseWord = "";
      LicenseHost = "";
      MacAddr = "";
      if (key.Substring (4, 1) != "S")
        return true;
      if (LocalLicCheck (true))
        return true;
      string typ = key.Substring (10, 1);
      // 'U' and 'Z' leave LicenseCount at -1, so no count is enforced.
      if (typ == "U" || typ == "Z")
        return true;
      if (typ == "1")
        LicenseCount = 1;
      else if (typ == "A")
        LicenseCount = 5;
      else if (typ == "B")
        LicenseCount = 10;
      else if (typ == "C")
        LicenseCount = 20;
      else if (typ == "D")
        LicenseCount = 50;
      else if (typ == "E")
        LicenseCount = 100;
      else
        LicenseCount = 1;
      // Two extra slots: for 'A', 5 becomes 7, and CheckLicenseCount2 flags exceeded only when 7
      // or more other machines hold current entries.
      LicenseCount += 2;
      // The company name becomes part of the remote file name, so it is cut to 10 characters and
      // every character outside a-z, A-Z and 0-9 becomes '-'. Because Replace changes all
      // occurrences, repeated characters are handled on the first hit.
      if (PropCompanyName.Length > 10)
        PropCompanyName = PropCompanyName.Substring (0, 10);
      for (i = 0; i < PropCompanyName.Length; i++)
        {
        char c = PropCompanyName[i];
        if (c >= 'a' && c <= 'z')
          continue;
        if (c >= 'A' && c <= 'Z')
          continue;
        if (c >= '0' && c <= '9')
          continue;
        PropCompanyName = PropCompanyName.Replace (c, '-');
        }
      // The number needs a "srab" or "smo" prefix and a dash. For "srab", characters 4 to 8 must
      // parse as 30000 to 75000, so "srab41234-..." passes, while a number too short for the
      // substring throws and is marked bad.
      if ((!nbr.StartsWith ("srab")) && (!nbr.StartsWith ("smo")))
        {
        BadLicNbr = true;
        return false;
        }
      if (nbr.IndexOf ("-") < 0)
        {
        BadLicNbr = true;
        return false;
        }
      if (nbr.StartsWith ("srab"))
        {
        int nbi = 0;
        try {
          string nbs = nbr.Substring (4, 5);
          nbi = Convert.ToInt32 (nbs);
          }
        catch {
          BadLicNbr = true;
          return false;
          }
        if (nbi < 30000 || nbi > 75000)
          {
          BadLicNbr = true;
          return false;
          }
        }
      // Remote file name: number, company and product joined by underscores, plus ".htm".
      LicenseFile = nbr + "_" + PropCompanyName + "_" + product + ".htm";
      MacAddr = "";
      try
        {
        // Any network problem here or in the downloads below sets LicenseCount to -1 and returns
        // true, so an offline server is not counted or blocked.
        if (!NetworkInterface.GetIsNetworkAvailable())
          {
          LicenseCount = -1;
          return true;
          }
        NetworkInterface[] nics = NetworkInterface.GetAllNetworkInterfaces();
        if (nics == null || nics.Length == 0)
          {
          LicenseCount = -1;
          return true;
          }
        // The hex address is rotated by five characters: "AABBCCDDEEFF" becomes "CDDEEFF" +
        // "AABBC" = "CDDEEFFAABBC".
        MacAddr = nics[0].GetPhysicalAddress().ToString();
        if (MacAddr.Length > 5)
          MacAddr = MacAddr.Substring (5) + MacAddr.Substring (0, 5);
        }
      catch (Exception)
        {
        LicenseCount = -1;
        return true;
        }
      byte[] b;
      WebClient wc = new WebClient ();
      try
        { b = wc.DownloadData ("http://www.license-server.example/word.htm"); }
      catch (Exception)
        {
        LicenseCount = -1;
        return true;
        }
      wc.Dispose ();
      UTF8Encoding utf8 = new UTF8Encoding ();
      LicenseWord = utf8.GetString (b);
      // Only the first line is kept, but a '\r' at index 0 leaves the string whole because the
      // test is i > 0.
      i = LicenseWord.IndexOf ('\r');
      if (i > 0)
        LicenseWord = LicenseWord.Substring (0, i);
      wc = new WebClient ();
      try
        { b = wc.DownloadData ("http://www.license-server.example/host.htm"); }
      catch (Exception)
        {
        LicenseCount = -1;
        return true;
        }
      wc.Dispose ();
      utf8 = new UTF8Encoding ();
      LicenseHost = utf8.GetString (b);
      i = LicenseHost.IndexOf('\r');
      if (i > 0)
        LicenseHost = LicenseHost.Substring (0, i);
      return CheckLicenseCount2 ();
      }

    /// <summary>
    /// Counts the other machines in the remote list and, if a seat is left, uploads the list with
    /// this machine's entry. Each line has the form "&lt;div&gt;address,yyyyMMdd&lt;/div&gt;".
    /// Bytes are mapped one-to-one to chars. A failed download leaves lines null, so n is 0 and a
    /// list holding only this machine is uploaded.
    /// </summary>
    internal static bool CheckLicenseCount2 () {
      exceeded = false;
      if (LicenseCount < 0)
        return true;
      string cnt = DateTime.Today.ToString("yyyyMMdd");
      string url = "http://www.license-server.example/license/" + LicenseFile;
      string[] lines = null;
      bool ok = true;
      byte[] b = null;
      string sa;
      WebClient wc = new WebClient();
      try {
        b = wc.DownloadData (url);
        }
      catch (Exception) {
        ok = false;
        }
      wc.Dispose ();
      if (ok && b != null && b.Length > 0)
        {
        char[] ch = new char[b.Length];
        for (int i = 0; i < b.Length; i++)
          ch[i] = (char) b[i];
        sa = new String (ch);
        sa = sa.Replace ("<div>", "");
        sa = sa.Replace ("</div>", "");
        char[] delims = new char[2];
        delims[0] = '\r';
        delims[1] = '\n';
        lines = sa.Split (delims, StringSplitOptions.RemoveEmptyEntries);
        }
      int n = 0;
      if (lines != null && lines.Length > 0)
        {
        n = lines.Length;
        char[] delims = new char[1];
        delims[0] = ',';
        for (int i = 0; i < lines.Length; i++)
          {
          string[] flds = lines[i].Split (delims);
          if (flds != null && flds.Length > 0)
            {
            string ip = flds[0];
            // A line is dropped when it is this machine's own entry, does not have exactly two
            // fields, or carries a date before today. The ordinal string comparison works because
            // yyyyMMdd sorts the same as the dates.
            if (ip == MacAddr || flds.Length != 2 || string.Compare (flds[1], cnt) < 0)
              {
              lines[i] = "";
              n--;
              }
            }
          }
        }
      // When exceeded, nothing is uploaded and no local stamp is written, so the next check hits
      // the network again.
      if (n >= LicenseCount)
        {
        exceeded = true;
        return false;
        }
      // Surviving lines are rewrapped in div tags, this machine's entry with today's date is
      // appended, and the lines are joined with CRLF. Each char is then narrowed to its low byte.
      string delim = '\r'.ToString() + '\n'.ToString();
      sa = "";
      if (lines != null)
        for (int i = 0; i < lines.Length; i++)
          if (lines[i] != "")
            {
            if (sa.Length > 0)
              sa += delim;
            sa += "<div>" + lines[i] + "</div>";
            }
      if (sa.Length > 0)
        sa += delim;
      sa += "<div>" + MacAddr + ',' + cnt + "</div>";
      b = new byte[sa.Length];
      for (int i = 0; i < sa.Length; i++)
        b[i] = (byte) sa[i];
      // The password is built from the downloaded word. Upload failures are swallowed, so the
      // check still succeeds.
      try {
        FtpWebRequest req = (FtpWebRequest)
          WebRequest.Create ("ftp://" + LicenseHost + "/license/" + LicenseFile);
        req.Method = WebRequestMethods.Ftp.UploadFile;
        req.Credentials = new NetworkCredential ("FTP_USER_PLACEHOLDER", LicenseWord + LicenseWord + "b");
        req.UsePassive = true;
        req.UseBinary = true;
        req.KeepAlive = false;
        Stream s = req.GetRequestStream ();
        s.Write (b, 0, b.Length);
        s.Close ();
        }
      catch (Exception) {}
      LicensePulseDate = DateTime.Today;
      // Writing today's stamp lets later checks on the same day return early through
      // LocalLicCheck.
      LocalLicCheck (false);
      return true;
      }

    /// <summary>
    /// Status codes, checked in this order: 1 evaluation, 4 evaluation expired, 2 bad license
    /// number, 3 seat count exceeded, 0 licensed.
    /// </summary>
    public static int TerGetLicenseStatus () {
      if (eval)
        return expired ? 4 : 1;
      if (BadLicNbr)
        return 2;
      if (exceeded)
        return 3;
      return 0;
      }

    /// <summary>
    /// The instance properties from here on are written as applet param tags in Render.
    /// </summary>
    string PropFireEvents = "";
    [
      Description ("Events to catch in this application"),
      Category ("Events"),
      Bindable (true)
    ]
    public string FireEvents {
      get { return PropFireEvents; }
      set { PropFireEvents = value; } }

    bool PropWordWrap = true;
    [
      Description ("Wrap text lines"),
      Category ("Editing"),
      Bindable (true)
    ]
    public bool WordWrap {
      get { return PropWordWrap; }
      set { PropWordWrap = value; } }

    bool PropPageMode = true;
    [
      Description ("Display wysiwyg page layout"),
      Category ("Editing"),
      Bindable (true)
    ]
    public bool PageMode {
      get { return PropPageMode; }
      set { PropPageMode = value; } }

    bool PropPrintViewMode = true;
    [
      Description ("Display page breaks"),
      Category ("Editing"),
      Bindable (true)
    ]
    public bool PrintViewMode {
      get { return PropPrintViewMode; }
      set { PropPrintViewMode = value; } }

    bool PropFittedView = false;
    [
      Description ("Display in the browser mode"),
      Category ("Editing"),
      Bindable (true)
    ]
    public bool FittedView {
      get { return PropFittedView; }
      set { PropFittedView = value; } }

    bool PropShowMenu = true;
    [
      Description ("Show menu"),
      Category ("Editing"),
      Bindable (true)
    ]
    public bool ShowMenu {
      get { return PropShowMenu; }
      set { PropShowMenu = value; } }

    bool PropShowStatusBar = true;
    [
      Description ("Show status bar"),
      Category ("Editing"),
      Bindable (true)
    ]
    public bool ShowStatusBar {
      get { return PropShowStatusBar; }
      set { PropShowStatusBar = value; } }

    bool PropShowRuler = true;
    [
      Description ("Show horizontal ruler"),
      Category ("Editing"),
      Bindable (true)
    ]
    public bool ShowRuler {
      get { return PropShowRuler; }
      set { PropShowRuler = value; } }

    bool PropShowVertRuler = true;
    [
      Description ("Show vertical ruler"),
      Category ("Editing"),
      Bindable (true)
    ]
    public bool ShowVertRuler {
      get { return PropShowVertRuler; }
      set { PropShowVertRuler = value; } }

    bool PropShowToolBar = true;
    [
      Description ("Show toolbar"),
      Category ("Editing"),
      Bindable (true)
    ]
    public bool ShowToolBar {
      get { return PropShowToolBar; }
      set { PropShowToolBar = value; } }

    bool PropBorderMargin = true;
    [
      Description ("Display white border around the text area"),
      Category ("Editing"),
      Bindable (true)
    ]
    public bool BorderMargin {
      get { return PropBorderMargin; }
      set { PropBorderMargin = value; } }

    bool PropRTFOutput = true;
    [
      Description ("Save the file in the RTF format"),
      Category ("Editing"),
      Bindable (true)
    ]
    public bool RTFOutput {
      get { return PropRTFOutput; }
      set { PropRTFOutput = value; } }

    bool PropReadOnlyMode = false;
    [
      Description ("Read-Only mode"),
      Category ("Editing"),
      Bindable (true)
    ]
    public bool ReadOnlyMode {
      get { return PropReadOnlyMode; }
      set { PropReadOnlyMode = value; } }

    bool PropVertScrollBar = true;
    [
      Description ("Display vertical scroll bar"),
      Category ("Editing"),
      Bindable (true)
    ]
    public bool VertScrollBar {
      get { return PropVertScrollBar; }
      set { PropVertScrollBar = value; } }

    bool PropHorzScrollBar = true;
    [
      Description ("Display horizontal scroll bar"),
      Category ("Editing"),
      Bindable (true)
    ]
    public bool HorzScrollBar {
      get { return PropHorzScrollBar; }
      set { PropHorzScrollBar = value; } }

    string PropHtKey = "";
    [
      Description ("Set the HTML Add-on license key"),
      Category ("Editing"),
      Bindable (true)
    ]
    public string HtmlAddOnKey {
      get { return PropHtKey; }
      set { PropHtKey = value; } }

    string PropStKey = "";
    [
      Description ("Set the SpellTime license key"),
      Category ("Editing"),
      Bindable (true)
    ]
    public string SpellTimeKey {
      get { return PropStKey; }
      set { PropStKey = value; } }

    string PropDictPath = "";
    [
      Description ("SpellTime Dictionary Directory"),
      Category ("Editing"),
      Bindable (true)
    ]
    public string DictPath {
      get { return PropDictPath; }
      set { PropDictPath = value; } }

    bool PropServerDataXfer = true;
    [
      Description ("Transfer document data between server and client"),
      Category ("Editing"),
      Bindable (true)
    ]
    public bool ServerDataXfer {
      get { return PropServerDataXfer; }
      set { PropServerDataXfer = value; } }

    /// <summary>
    /// Filled from the hidden field on postback and rewritten with escaping by Render.
    /// </summary>
    string PropData = "";
    [
      Description ("Document data"),
      Category ("Editing"),
      Bindable (true),
      DefaultValue ("")
    ]
    public string Data {
      get { return PropData; }
      set { PropData = value; } }

    /// <summary>
    /// Reads the field named HdnName and ignores PostDataKey. Posted data is dropped when a license
    /// message is set, so an error message is never taken as document text. Returning false means
    /// RaisePostDataChangedEvent is never called.
    /// </summary>
    bool IPostBackDataHandler.LoadPostData (string PostDataKey, NameValueCollection postCollection)  {
      string value = postCollection[HdnName];
      if (value != null) PropData = value;
      if (PropData == null)
        PropData = "";
      if (LicenseMsg.Length > 0)
        PropData = "";
      return false;
      }

    void IPostBackDataHandler.RaisePostDataChangedEvent () {}

    /// <summary>
    /// Sent as the applet's cache_archive param.
    /// </summary>
    string PropCodebase = "tej27.jar";
    [
      Description ("Set the codebase for the Toc control"),
      Category ("Construction"),
      Bindable (true)
    ]
    public string Codebase {
      get { return PropCodebase; }
      set { PropCodebase = value; } }

    string LicenseMsg = "";
    /// <summary>
    /// While the check fails, eval stays true and LicenseChecked false. After a licensed render
    /// both are reset at the end, so every render runs CheckEval again. Render passes KeyProvided
    /// true, so the key-file lookup never runs from here.
    /// </summary>
    protected override void Render (HtmlTextWriter output) {
      bool readOnly = false;
      LicenseMsg = "";
      if (!LicenseChecked)
        CheckEval (true, PropTejLicenseNo, PropTejKey);
      if (!eval)
        {
        // These restrictions apply only once a key has matched. In evaluation mode, even when
        // expired, readOnly stays false and no message is set.
        if (!IsServerLicense || exceeded || BadLicNbr || PropCompanyName.Length == 0 || PropTejLicenseNo.Length == 0)
          readOnly = true;
        if (PropCompanyName.Length == 0)
          LicenseMsg = "Error: Must provide the Company Name for the license using the CompanyName property.";
        else if (PropTejLicenseNo.Length == 0)
          LicenseMsg = "Error: Must provide the License Number for the license using the TerLicenseNo property as provided in your order delivery email.  The license number starts with a 'srab' or 'smo' prefix.";
        else if (!IsServerLicense)
          LicenseMsg = "Error: Not a Valid Server License";
        else if (exceeded)
          LicenseMsg = "Error: Server License Count exhausted.";
        else if (BadLicNbr)
          LicenseMsg = "Error: Invalid license number, a valid license number starts with a 'srab' or 'smo' prefix.";
        LicenseChecked = false;
        eval = true;
        }
      RenderBeginTag (output);
      WritePropParam (output, "cache_archive", PropCodebase);
      WritePropParam (output, "java_arguments", "-Djnlp.packEnabled=true");
      WritePropParam (output, "FireEvents", PropFireEvents);
      WritePropParam (output, "WordWrap", PropWordWrap);
      WritePropParam (output, "PageMode", PropPageMode);
      WritePropParam (output, "PrintViewMode", PropPrintViewMode);
      WritePropParam (output, "FittedView", PropFittedView);
      WritePropParam (output, "ShowMenu", PropShowMenu);
      WritePropParam (output, "ShowStatusBar", PropShowStatusBar);
      WritePropParam (output, "ShowRuler", PropShowRuler);
      WritePropParam (output, "ShowVertRuler", PropShowVertRuler);
      WritePropParam (output, "ShowToolBar", PropShowToolBar);
      WritePropParam (output, "BorderMargin", PropBorderMargin);
      WritePropParam (output, "RTFOutput", PropRTFOutput);
      WritePropParam (output, "ReadOnlyMode", readOnly || PropReadOnlyMode);
      WritePropParam (output, "VertScrollBar", PropVertScrollBar);
      WritePropParam (output, "HorzScrollBar", PropHorzScrollBar);
      WritePropParam (output, "TejKey", PropTejKey);
      WritePropParam (output, "HtmlAddOnKey", PropHtKey);
      WritePropParam (output, "SpellTimeKey", PropStKey);
      WritePropParam (output, "SpellTimeDictPath", PropDictPath);
      // On a license error, the document is replaced with an RTF message in bold. Otherwise double
      // quotes become the RTF hex escape \'22 so the value can sit inside a quoted attribute.
      if (readOnly && LicenseMsg.Length > 0)
        PropData = "{\\rtf1 \\b "+ LicenseMsg + "\\b0}";
      else
        PropData = PropData.Replace ("\"", "\\'22");
      // CRLF is replaced before LF; in the other order, each CRLF would leave a stray '\r' before
      // "\sslf ".
      PropData = PropData.Replace ("\r\n", "\\sscrlf ");
      PropData = PropData.Replace ("\n", "\\sslf ");
      WritePropParam (output, "Data", PropData);
      WritePropParam (output, "InWeb", true);
      RenderEndTag (output);
      // The hidden input starts with the escaped data, and the emitted Save function copies the
      // applet buffer into it only when the applet reports a change. Nothing in this output calls
      // that function, so the page must call it before submitting.
      if (ServerDataXfer)
        {
        output.WriteLine(@"<input type={0} name={1} id={2} value={3}/>" + "\n",
          dq("hidden"), dq(HdnName), dq(HdnName), dq(PropData));
        output.WriteLine (@"<script type=""text/javascript"">");
        output.WriteLine (@"   <!--");
        output.WriteLine (@"   function Save{0}() {1}", TejName, '{');
        output.WriteLine (@"     tej=document.getElementById(""{0}"");", TejName);
        output.WriteLine (@"     hdn_tej=document.getElementById(""{0}"");", HdnName);
        output.WriteLine (@"     if (tej.TerIsModified())");
        output.WriteLine (@"       hdn_tej.value=tej.GetTerBuffer();");
        output.WriteLine (@"   {0}", '}');
        output.WriteLine (@"   //-->");
        output.WriteLine (@"</script>" + "\n");
        }
      }

    protected override void AddAttributesToRender (HtmlTextWriter writer) {
      // Name and id are both TejName so the generated script's getElementById finds the applet.
      writer.AddAttribute (HtmlTextWriterAttribute.Name, TejName);
      writer.AddAttribute (HtmlTextWriterAttribute.Id, TejName);
      writer.AddAttribute ("code", "tej.Tejw.class");
      base.AddAttributesToRender (writer);
      }

    protected override void OnPreRender (EventArgs ev) {
      base.OnPreRender (ev);
      }

    /// <summary>
    /// Wraps text in double quotes without escaping anything inside it.
    /// </summary>
    internal string dq (string text) {
      char qc = '\"';
      return qc + text + qc;
      }

    internal string sq (string text) {
      char qc = '\'';
      return qc + text + qc;
      }

    /// <summary>
    /// The bool is formatted by .NET as "True" or "False" and written unquoted.
    /// </summary>
    internal void WritePropParam (HtmlTextWriter output, string param, bool value) {
      String s = @"<Param name=" + dq(@"{0}") + @"value={1}>";
      output.WriteLine (s, param, value);
      }

    /// <summary>
    /// The value is inserted without escaping, which is why Render escapes quotes in Data before
    /// calling this.
    /// </summary>
    internal void WritePropParam (HtmlTextWriter output, string param, string value) {
      String s = @"<Param name=" + dq(@"{0}") + @" value=" + dq(@"{1}") + ">";
      output.WriteLine (s, param, value);
      }
  }
}
