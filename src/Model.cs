/*
 * Holds a log of contacts as field maps read from ADIF text, lets them be edited, looks them up by
 * base call and writes them back. Adif.Read scans a file for tags and fills one Qso per record.
 * LogBook subscribes to each Qso's change event, so any edit clears its per-call index and marks
 * the log dirty. Adif.Write emits each record's fields in the order they were first stored.
 * BandPlan turns a frequency in MHz into a band name for records that have no BAND field, and
 * BulkCollection swaps all items with one reset.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace CwDecoder;

// ADIF 3 record: case-insensitive field map with stable insert order, typed accessors for the
// fields the UI shows, and change notification so bindings and the search cache stay in sync.
public class Qso : INotifyPropertyChanged
{
    /// <summary>
    /// Set stores keys in upper case, and the case-insensitive comparer also lets Get find them
    /// under any casing.
    /// </summary>
    private readonly Dictionary<string, string> _f = new(System.StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Live keys in first-insertion order, which Write and SearchText follow.
    /// </summary>
    private readonly List<string> _order = new();
    /// <summary>
    /// Cached SearchText; every Set clears it so the next read rebuilds it.
    /// </summary>
    private string? _search;
    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<string> FieldOrder => _order;
    public bool HasData => _f.Count > 0;
    public string Get(string key) => _f.TryGetValue(key, out var v) ? v : "";
    public void Set(string key, string value)
    {
        key = key.ToUpperInvariant();
        value ??= "";
        // An empty or null value deletes the key instead of storing "", so HasData and export only
        // ever see non-empty fields, and overwriting an existing key keeps its original position.
        if (value.Length == 0) { if (_f.Remove(key)) _order.Remove(key); }
        else { if (!_f.ContainsKey(key)) _order.Add(key); _f[key] = value; }
        _search = null;
    }
    /// <summary>
    /// CallerMemberName supplies the calling property's name, so the event matches the binding, and
    /// SortKey and BandResolved are raised as well because they read these fields.
    /// </summary>
    private void Put(string key, string value, [System.Runtime.CompilerServices.CallerMemberName] string? prop = null)
    {
        Set(key, value);
        Raise(prop);
        if (prop == nameof(Date) || prop == nameof(Time)) Raise(nameof(SortKey));
        if (prop == nameof(Freq) || prop == nameof(Band)) Raise(nameof(BandResolved));
    }
    private void Raise(string? prop) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));

    public string Call { get => Get("CALL"); set => Put("CALL", (value ?? "").Trim().ToUpperInvariant()); }
    public string Date
    {
        // Exactly eight stored digits (yyyyMMdd) are shown as yyyy-MM-dd, and any other length is
        // shown unchanged.
        get { var d = Get("QSO_DATE"); return d.Length == 8 ? $"{d[..4]}-{d[4..6]}-{d[6..]}" : d; }
        // Only digits are kept, so a dashed date typed in the grid is stored in compact ADIF form.
        set => Put("QSO_DATE", new string((value ?? "").Where(char.IsDigit).ToArray()));
    }
    public string Time
    {
        // Six digits such as 123456 show as 12:34:56, four such as 1234 as 12:34, and anything
        // else raw.
        get { var t = Get("TIME_ON"); return t.Length == 6 ? $"{t[..2]}:{t[2..4]}:{t[4..]}" : t.Length == 4 ? $"{t[..2]}:{t[2..]}" : t; }
        set => Put("TIME_ON", new string((value ?? "").Where(char.IsDigit).ToArray()));
    }
    public string Band { get => Get("BAND"); set => Put("BAND", (value ?? "").Trim().ToLowerInvariant()); }
    public string Freq { get => Get("FREQ"); set => Put("FREQ", (value ?? "").Trim().Replace(',', '.')); }
    public string Mode { get => Get("MODE"); set => Put("MODE", (value ?? "").Trim().ToUpperInvariant()); }
    public string RstSent { get => Get("RST_SENT"); set => Put("RST_SENT", (value ?? "").Trim()); }
    public string RstRcvd { get => Get("RST_RCVD"); set => Put("RST_RCVD", (value ?? "").Trim()); }
    // NR is held in exactly one canonical field (STX/SRX when all digits, else the _STRING form) so editing never
    // leaves both populated. The export keeps the field name verbatim from here on.
    public string Stx { get => Get("STX").Length > 0 ? Get("STX") : Get("STX_STRING"); set { Set("STX", ""); Set("STX_STRING", ""); Put(IsDigits(value) ? "STX" : "STX_STRING", (value ?? "").Trim()); } }
    public string Srx { get => Get("SRX").Length > 0 ? Get("SRX") : Get("SRX_STRING"); set { Set("SRX", ""); Set("SRX_STRING", ""); Put(IsDigits(value) ? "SRX" : "SRX_STRING", (value ?? "").Trim()); } }
    public string Name { get => Get("NAME"); set => Put("NAME", (value ?? "").Trim()); }
    public string Qth { get => Get("QTH"); set => Put("QTH", (value ?? "").Trim()); }
    public string Grid { get => Get("GRIDSQUARE"); set => Put("GRIDSQUARE", (value ?? "").Trim().ToUpperInvariant()); }
    public string Country { get => Get("COUNTRY"); set => Put("COUNTRY", (value ?? "").Trim()); }
    public string Comment { get => Get("COMMENT"); set => Put("COMMENT", (value ?? "").Trim()); }

    /// <summary>
    /// Null and whitespace count as not digits, so a blank NR takes the _STRING branch, where the
    /// empty value just deletes the key.
    /// </summary>
    private static bool IsDigits(string? s) => !string.IsNullOrWhiteSpace(s) && s.Trim().All(char.IsDigit);
    /// <summary>
    /// Missing parts are zero-padded to a fixed 8+6 width, so a time stored as 1234 sorts as 123400
    /// beside full six-digit times.
    /// </summary>
    public string SortKey => Get("QSO_DATE").PadRight(8, '0') + Get("TIME_ON").PadRight(6, '0');
    /// <summary>
    /// An explicit BAND wins. Otherwise FREQ is parsed invariantly as MHz, for example 14.025 gives
    /// 20m, and an unparsable or unplanned frequency gives "".
    /// </summary>
    public string BandResolved => Band.Length > 0 ? Band : double.TryParse(Freq, NumberStyles.Float, CultureInfo.InvariantCulture, out var mhz) ? BandPlan.FromMHz(mhz) : "";
    /// <summary>
    /// Null unless the date has exactly eight digits and the time, padded to six digits and cut to
    /// six, parses. For example 1234 becomes 123400.
    /// </summary>
    public System.DateTime? Utc { get {
        var d = Get("QSO_DATE"); var t = Get("TIME_ON").PadRight(6, '0');
        return d.Length == 8 && System.DateTime.TryParseExact(d + t[..6], "yyyyMMddHHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var v) ? v : null; } }
    /// <summary>
    /// Besides every stored value, the formatted Date and Time are appended so a search in either
    /// form matches.
    /// </summary>
    public string SearchText { get { if (_search == null) { var b = new StringBuilder(); foreach (var k in _order) b.Append(_f[k]).Append(' '); b.Append(Date).Append(' ').Append(Time); _search = b.ToString(); } return _search; } }

    /// <summary>
    /// The suffix is stripped first, then an optional digit, letters and one digit are taken, so
    /// IK2ABC/P gives IK2. A call that does not match is returned whole.
    /// </summary>
    public static string PrefixOf(string call)
    {
        var c = LogBook.BaseCall(call);
        var m = Regex.Match(c, @"^(\d?[A-Z]+\d)");
        return m.Success ? m.Groups[1].Value : c;
    }

    /// <summary>
    /// The kHz input becomes MHz, so 14025 gives band 20m and FREQ 14.025000, and zero or less
    /// leaves both unset. The call order here fixes the field order on export.
    /// </summary>
    public static Qso Create(string call, System.DateTime utc, double khz, string mode, string rstSent, string rstRcvd,
                             string stx, string srx, string myCall)
    {
        var q = new Qso();
        q.Set("CALL", call.Trim().ToUpperInvariant());
        q.Set("QSO_DATE", utc.ToString("yyyyMMdd", CultureInfo.InvariantCulture));
        q.Set("TIME_ON", utc.ToString("HHmmss", CultureInfo.InvariantCulture));
        if (khz > 0) { var mhz = khz / 1000.0; q.Set("BAND", BandPlan.FromMHz(mhz)); q.Set("FREQ", mhz.ToString("0.000000", CultureInfo.InvariantCulture)); }
        q.Set("MODE", mode); q.Set("RST_SENT", rstSent); q.Set("RST_RCVD", rstRcvd);
        q.Stx = stx; q.Srx = srx;   // route through the canonical writer so no partial field is stored
        if (!string.IsNullOrWhiteSpace(myCall)) { q.Set("STATION_CALLSIGN", myCall); q.Set("OPERATOR", myCall); }
        return q;
    }
}

public static class BandPlan
{
    /// <summary>
    /// Inclusive MHz ranges in ascending frequency, and Order ranks bands by their position here.
    /// </summary>
    private static readonly (string Name, double Lo, double Hi)[] Bands =
    {
        ("2190m",0.1357,0.1378),("630m",0.472,0.479),("160m",1.8,2.0),("80m",3.5,4.0),("60m",5.06,5.45),
        ("40m",7.0,7.3),("30m",10.1,10.15),("20m",14.0,14.35),("17m",18.068,18.168),("15m",21.0,21.45),
        ("12m",24.89,24.99),("10m",28.0,29.7),("6m",50,54),("4m",70,71),("2m",144,148),("1.25m",222,225),
        ("70cm",420,450),("33cm",902,928),("23cm",1240,1300)
    };
    /// <summary>
    /// The first range containing the value wins, and a frequency in a gap returns "".
    /// </summary>
    public static string FromMHz(double mhz) { foreach (var b in Bands) if (mhz >= b.Lo && mhz <= b.Hi) return b.Name; return ""; }
    /// <summary>
    /// An unknown or empty band returns 999, so it sorts after every listed band.
    /// </summary>
    public static int Order(string band) { for (int i = 0; i < Bands.Length; i++) if (Bands[i].Name.Equals(band, System.StringComparison.OrdinalIgnoreCase)) return i; return 999; }
}

public static class Adif
{
    // A tag spec is <NAME> optionally :LEN with OPTIONAL :TYPE straight after, so a field
    // written as `<NR:3:N>005` is read as well.
    private static readonly Regex TagRx = new(@"<([A-Za-z0-9_]+)(?::(\d+))?(?::[A-Za-z]+)?>", RegexOptions.Compiled);

    // Latin1 locates tags by byte index; values decode as UTF-8 or a non-ASCII comment corrupts.
    public static List<Qso> Read(string path, out string header)
    {
        var bytes = File.ReadAllBytes(path);
        var text = System.Text.Encoding.Latin1.GetString(bytes);
        header = "";
        int p = 0;
        // The header runs up to and including <eoh>. Without one, the header stays "" and scanning
        // starts at offset zero.
        var eoh = Regex.Match(text, @"<eoh>", RegexOptions.IgnoreCase);
        if (eoh.Success) { header = Decode(bytes, 0, eoh.Index + eoh.Length).Trim(); p = eoh.Index + eoh.Length; }
        var list = new List<Qso>();
        var cur = new Qso();
        while (p < text.Length)
        {
            var m = TagRx.Match(text, p);
            if (!m.Success) break;
            var name = m.Groups[1].Value.ToUpperInvariant();
            int after = m.Index + m.Length;
            // An EOR with no fields before it adds nothing, so empty records are dropped.
            if (name == "EOR") { if (cur.HasData) list.Add(cur); cur = new Qso(); p = after; continue; }
            if (name == "EOH") { p = after; continue; }
            // A tag without a length reads no value, and a length running past the end is clamped
            // to the bytes left.
            int len = m.Groups[2].Success ? int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : 0;
            if (after + len > text.Length) len = text.Length - after;
            // A repeated field name overwrites the earlier value and keeps its first position.
            if (len > 0) cur.Set(name, Decode(bytes, after, len));
            p = after + len;
        }
        // A last record with no closing EOR is still kept.
        if (cur.HasData) list.Add(cur);
        return list;
    }
    private static string Decode(byte[] b, int start, int len)
    {
        // The strict decoder throws on invalid UTF-8, so only that field falls back to Latin1.
        try { return new UTF8Encoding(false, true).GetString(b, start, len); }
        catch { return System.Text.Encoding.Latin1.GetString(b, start, len); }
    }

    // Fields are written with their byte length and each record ends in an EOR terminator; lines end in CRLF.
    private static string Field(string name, string value) => "<" + name + ":" + System.Text.Encoding.UTF8.GetByteCount(value) + ">" + value;

    /// <summary>
    /// A free-text line, then ADIF_VER and PROGRAMID as length-prefixed fields, closed by
    /// &lt;EOH&gt;.
    /// </summary>
    public static string DefaultHeader() => "ADIF export by CW STATION V15 (DALMELIN)\r\n"
        + Field("ADIF_VER", "3.1.4") + "\r\n" + Field("PROGRAMID", "CWSTATION") + "\r\n<EOH>";

    public static string Write(IEnumerable<Qso> qsos, string? header)
    {
        var sb = new StringBuilder();
        // A header read from a file is reused with only trailing whitespace trimmed, followed by a
        // blank line before the records.
        sb.Append(string.IsNullOrWhiteSpace(header) ? DefaultHeader() : header.TrimEnd()).Append("\r\n\r\n");
        foreach (var q in qsos)
        {
            // Fields are space-separated, and each record's EOR ends its line.
            foreach (var k in q.FieldOrder) { var v = q.Get(k); if (v.Length > 0) sb.Append(Field(k, v)).Append(' '); }
            sb.Append("<EOR>\r\n");
        }
        return sb.ToString();
    }
}

// Collection that raises ONE collection-reset notification for bulk loads/imports instead of one
// per QSO, so filtering and binding stay instant on large log files.
public class BulkCollection<T> : System.Collections.ObjectModel.ObservableCollection<T>
{
    public void ReplaceAll(IEnumerable<T> items)
    {
        // Guards against changing the collection from inside one of its own change handlers, as
        // the base Add does.
        CheckReentrancy();
        Items.Clear();
        // Writing to the inner Items list raises no per-item events. The Count, "Item[]" and Reset
        // notifications that follow stand in for all of them.
        foreach (var i in items) Items.Add(i);
        OnPropertyChanged(new PropertyChangedEventArgs(nameof(Count)));
        OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
        OnCollectionChanged(new System.Collections.Specialized.NotifyCollectionChangedEventArgs(System.Collections.Specialized.NotifyCollectionChangedAction.Reset));
    }
}

// Owns the open log: one Qso per worked QSO, the preserved ADIF header, and dirty state.
public class LogBook
{
    public BulkCollection<Qso> Qsos { get; } = new();
    public string Header { get; private set; } = "";
    private string _path = "";
    public string FilePath { get => _path; set { if (_path != value) { _path = value ?? ""; PathChanged?.Invoke(); } } }
    public bool Dirty { get; private set; }
    public event System.Action? Changed;
    public event System.Action? PathChanged;

    // Worked-B4 lookup memo, key always UPPER BASE CALL. Callers may pass a call with a suffix such as /P; holding /P keys would never match.
    public static string BaseCall(string? call)
    {
        // The longest slash-separated part is taken as the base, so IK2ABC/P and F/IK2ABC both
        // give IK2ABC. On a tie the earlier part is kept because the sort is stable.
        call = (call ?? "").Trim().ToUpperInvariant();
        if (call.IndexOf('/') < 0) return call;
        return call.Split('/', System.StringSplitOptions.RemoveEmptyEntries).OrderByDescending(p => p.Length).FirstOrDefault() ?? call;
    }
    /// <summary>
    /// Lazily built map from base call to its records, rebuilt from Qsos on the first lookup after
    /// Touch or ReplaceAll clears it. Records with an empty call are left out.
    /// </summary>
    private Dictionary<string, List<Qso>>? _idx;
    private Dictionary<string, List<Qso>> Index()
    {
        if (_idx == null) { _idx = new(System.StringComparer.Ordinal); foreach (var q in Qsos) { var b = BaseCall(q.Call); if (b.Length == 0) continue; if (!_idx.TryGetValue(b, out var l)) _idx[b] = l = new(); l.Add(q); } }
        return _idx;
    }
    public bool IsWorked(string call) => Index().ContainsKey(BaseCall(call));
    public IEnumerable<string> WorkedCalls => Index().Keys;
    public IReadOnlyList<Qso> For(string call) => Index().TryGetValue(BaseCall(call), out var l) ? l : System.Array.Empty<Qso>();
    public string Summary(string call)
    {
        var hits = For(call); if (hits.Count == 0) return "";
        // The latest contact by SortKey gives a line such as "3 QSO · ultimo <date> 20m CW". Band
        // or mode is omitted when empty, and the result is "" when there are no contacts.
        var last = hits.OrderByDescending(q => q.SortKey).First();
        var cond = string.Join(" ", new[] { last.BandResolved, last.Mode }.Where(x => x.Length > 0));
        return $"{hits.Count} QSO · ultimo {last.Date}" + (cond.Length > 0 ? $" {cond}" : "");
    }

    /// <summary>
    /// Any property change on a tracked record clears the index and marks the log dirty.
    /// </summary>
    private void OnQsoChanged(object? s, PropertyChangedEventArgs e) => Touch();
    private void Touch() { _idx = null; Dirty = true; Changed?.Invoke(); }

    public void Add(Qso q) { q.PropertyChanged += OnQsoChanged; Qsos.Add(q); Touch(); }
    /// <summary>
    /// ToList takes a snapshot, so a list backed by Qsos itself is not enumerated while it is being
    /// changed. Unhooking stops later edits to a removed record from dirtying the log.
    /// </summary>
    public void Remove(IEnumerable<Qso> items) { foreach (var q in items.ToList()) { q.PropertyChanged -= OnQsoChanged; Qsos.Remove(q); } Touch(); }

    /// <summary>
    /// Handlers move from the old records to the new ones before the swap. Dirty is cleared because
    /// the contents now match the source, and Changed fires once.
    /// </summary>
    private void ReplaceAll(List<Qso> list, string header)
    {
        foreach (var old in Qsos) old.PropertyChanged -= OnQsoChanged;
        foreach (var q in list) q.PropertyChanged += OnQsoChanged;
        Header = header ?? "";
        Qsos.ReplaceAll(list);
        _idx = null; Dirty = false;
        Changed?.Invoke();
    }

    public int LoadFrom(string path)
    {
        var list = Adif.Read(path, out var header);
        ReplaceAll(list, header);
        // FilePath is set after the contents change, so PathChanged listeners already see the new
        // records.
        FilePath = path;
        return list.Count;
    }

    // Re-reads the active file from disk, discarding unsaved edits.
    public void Reload() { if (FilePath.Length > 0 && File.Exists(FilePath)) LoadFrom(FilePath); }

    public int ImportFrom(string path)
    {
        var list = Adif.Read(path, out var header);
        if (Header.Length == 0) Header = header ?? "";
        // Seen also grows with each imported record, so duplicates inside the file are dropped
        // too. Touch marks the log dirty even when nothing was added.
        var seen = new HashSet<string>(Qsos.Select(Key));
        int added = 0;
        foreach (var q in list)
        {
            if (!seen.Add(Key(q))) continue;
            q.PropertyChanged += OnQsoChanged;
            Qsos.Add(q);
            added++;
        }
        Touch();
        return added;
    }
    /// <summary>
    /// The time is cut to hours and minutes, so 1234 and 123456 match, and 12 pads to 1200.
    /// </summary>
    private static string Key(Qso q) => q.Call + "|" + q.Get("QSO_DATE") + "|" + q.Get("TIME_ON").PadRight(4, '0')[..4] + "|" + q.BandResolved + "|" + q.Mode;

    /// <summary>
    /// Each path gets a .bak only on the first save to it by this LogBook, so the backup holds the
    /// file as it was before that save.
    /// </summary>
    private readonly HashSet<string> _backedUp = new(System.StringComparer.OrdinalIgnoreCase);
    public void Save(string? path = null)
    {
        path ??= FilePath;
        if (string.IsNullOrWhiteSpace(path)) throw new System.InvalidOperationException("Nessun file di log selezionato.");
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        if (File.Exists(path) && _backedUp.Add(path)) File.Copy(path, path + ".bak", true);
        var tmp = path + ".tmp";
        // The text is written to a side file and moved over the target only once complete. The
        // encoding has no BOM, matching the UTF-8 byte counts that Field writes.
        File.WriteAllText(tmp, Adif.Write(Qsos, Header), new UTF8Encoding(false));
        File.Move(tmp, path, true);
        FilePath = path;
        Dirty = false;
        Changed?.Invoke();
    }
}
