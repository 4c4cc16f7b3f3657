/*
 * Shows statistics for a log: a text summary plus a table of counts grouped by the key chosen in a
 * combo box. Refresh rereads the whole log and rebuilds both parts when the window opens, when the
 * grouping changes and whenever the log raises Changed. The Changed subscription is removed when
 * the window closes. Each table row carries its count, its share of all entries and a text bar
 * scaled to the largest group.
 */
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace CwDecoder;

// đánh giá thống kê log: tổng hợp riêng + phân tích chi tiết
public class StatRow
{
    public string Label { get; set; } = "";
    public int Count { get; set; }
    public string Pct { get; set; } = "";
    public string Bar { get; set; } = "";
}

public partial class StatsWindow : Window
{
    /// <summary>
    /// The order matters: BuildRows picks its grouping by the index of the selected entry here.
    /// </summary>
    private static readonly string[] Groups = { "Band", "Mode", "Year", "Month", "Hour (UTC)", "Country / prefix", "Most worked call signs" };
    private readonly LogBook _log;

    public StatsWindow(LogBook log)
    {
        InitializeComponent();
        _log = log;
        cbGroup.ItemsSource = Groups;
        cbGroup.SelectedIndex = 0;
        _log.Changed += OnChanged;
        Closed += (s, e) => _log.Changed -= OnChanged;
        Refresh();
    }

    private void OnChanged() => Refresh();
    private void CbGroup_SelectionChanged(object sender, SelectionChangedEventArgs e) => Refresh();

    private void Refresh()
    {
        // Skips the rebuild if the grid is not yet assigned or nothing is selected.
        if (dgStats == null || cbGroup.SelectedIndex < 0) return;
        // Takes a list copy so the grouping and summary work from one snapshot.
        var all = _log.Qsos.ToList();
        tbSummary.Text = BuildSummary(all);
        dgStats.ItemsSource = BuildRows(all, cbGroup.SelectedIndex);
    }

    private static List<StatRow> BuildRows(List<Qso> all, int group)
    {
        IEnumerable<IGrouping<string, Qso>> grp;
        // Empty or missing keys fall into a "?" bucket. Hours are zero-padded so their text order
        // is also numeric order. Band, mode and place ties are broken by key.
        switch (group)
        {
            case 0: grp = all.GroupBy(q => q.BandResolved.Length > 0 ? q.BandResolved : "?").OrderBy(x => BandPlan.Order(x.Key)).ThenBy(x => x.Key); break;
            case 1: grp = all.GroupBy(q => q.Mode.Length > 0 ? q.Mode : "?").OrderByDescending(x => x.Count()); break;
            case 2: grp = all.GroupBy(q => q.Utc.HasValue ? q.Utc.Value.Year.ToString(System.Globalization.CultureInfo.InvariantCulture) : "?").OrderBy(x => x.Key); break;
            case 3: grp = all.GroupBy(q => q.Utc.HasValue ? q.Utc.Value.ToString("yyyy-MM", System.Globalization.CultureInfo.InvariantCulture) : "?").OrderBy(x => x.Key); break;
            case 4: grp = all.GroupBy(q => q.Utc.HasValue ? q.Utc.Value.Hour.ToString("00") + ":00" : "?").OrderBy(x => x.Key); break;
            case 5: grp = all.GroupBy(q => { string p = PlaceOf(q); return p.Length > 0 ? p : "?"; }).OrderByDescending(x => x.Count()).ThenBy(x => x.Key); break;
            // Covers the last entry of Groups and any other index, keeping only the 50 most
            // frequent base calls.
            default: grp = all.GroupBy(q => { string b = LogBook.BaseCall(q.Call); return b.Length > 0 ? b : "?"; }).OrderByDescending(x => x.Count()).ThenBy(x => x.Key).Take(50); break;
        }
        var raw = grp.Select(x => new { Key = x.Key, N = x.Count() }).ToList();
        // Both fall back to 1 so an empty log cannot divide by zero. Example: a 100-entry log
        // whose top group has 80 shows 80.0% with a 40-block bar; a group of 1 gives round(0.5)=0
        // blocks, raised to 1 by Math.Max.
        int max = raw.Count == 0 ? 1 : raw.Max(x => x.N), total = all.Count == 0 ? 1 : all.Count;
        return raw.Select(x => new StatRow
        {
            Label = x.Key,
            Count = x.N,
            Pct = (100.0 * x.N / total).ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + "%",
            Bar = new string('█', Math.Max(1, (int)Math.Round(40.0 * x.N / max)))
        }).ToList();
    }

    /// <summary>
    /// Unique counts ignore empty values. Date figures use only entries that have a UTC time, and
    /// the average divides those entries by the number of distinct dates.
    /// </summary>
    private string BuildSummary(List<Qso> all)
    {
        if (all.Count == 0) return "The log is empty.";
        var withTime = all.Where(q => q.Utc.HasValue).ToList();
        int uniqCalls = all.Select(q => LogBook.BaseCall(q.Call)).Where(c => c.Length > 0).Distinct().Count();
        int uniqCountries = all.Select(PlaceOf).Where(p => p.Length > 0).Distinct().Count();
        int uniqBands = all.Select(q => q.BandResolved).Where(b => b.Length > 0).Distinct().Count();
        int uniqModes = all.Select(q => q.Mode).Where(m => m.Length > 0).Distinct().Count();
        var sb = new StringBuilder();
        sb.AppendLine($"Total QSO: {all.Count}    Unique call signs: {uniqCalls}    Countries/prefixes: {uniqCountries}");
        sb.AppendLine($"Bands: {uniqBands}    Modes: {uniqModes}");
        if (withTime.Count > 0)
        {
            var first = withTime.Min(q => q.Utc!.Value);
            var last = withTime.Max(q => q.Utc!.Value);
            int activeDays = withTime.Select(q => q.Utc!.Value.Date).Distinct().Count();
            // The 30-day window is measured back from the current UTC clock, not from the newest
            // entry.
            var since = DateTime.UtcNow.AddDays(-30);
            int last30 = withTime.Count(q => q.Utc!.Value >= since);
            sb.AppendLine($"First QSO: {first:yyyy-MM-dd}    Last QSO: {last:yyyy-MM-dd}    Active days: {activeDays}");
            sb.Append($"Last 30 days: {last30} QSO    Average per active day: {(double)withTime.Count / activeDays:0.0}");
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Uses the country when set, otherwise a prefix derived from the call sign.
    /// </summary>
    private static string PlaceOf(Qso q) => q.Country.Length > 0 ? q.Country : Qso.PrefixOf(q.Call);
}
