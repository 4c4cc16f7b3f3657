/*
 * Tests the ADIF log: a save and load round trip, reading what a hand-written file holds, the .bak
 * made on a path's first save, import without duplicates, the Qso field setters, and matching by
 * base call. Each test writes into its own temporary folder, which Dispose removes. Q builds a Qso
 * from raw ADIF field values, bypassing the formatting setters that QsoFieldRules checks.
 */
using System.Text;
using Xunit;

namespace CwDecoder.Tests;

public class LogTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("cwlog").FullName;
    public void Dispose() => Directory.Delete(_dir, true);
    private string PathOf(string name) => Path.Combine(_dir, name);

    private static Qso Q(string call, string date, string time, string band, string mode, string freq = "")
    {
        var q = new Qso();
        q.Set("CALL", call); q.Set("QSO_DATE", date); q.Set("TIME_ON", time);
        q.Set("BAND", band); q.Set("FREQ", freq); q.Set("MODE", mode);
        return q;
    }

    [Fact]
    public void AdifLogReadsBackFieldForFieldWithItsHeaderAndText()
    {
        var log = new LogBook();
        var q = Qso.Create("ik2abc", new DateTime(2026, 12, 15, 14, 30, 5), 14025, "CW", "599", "579", "005", "A12", "IZ1XYZ");
        // Accented letters and a long dash check that non-ASCII text survives the round trip
        // unchanged.
        q.Comment = "Città di prova — ñ";
        log.Add(q);
        log.Add(Q("DL1AAA", "20261214", "0800", "40m", "CW"));
        string path = PathOf("log.adi");
        log.Save(path);

        var back = new LogBook();
        // LoadFrom returns the record count, takes the file as the log's path and leaves the log
        // not dirty.
        Assert.Equal(2, back.LoadFrom(path));
        Assert.Equal(path, back.FilePath);
        Assert.False(back.Dirty);
        for (int i = 0; i < 2; i++)
        {
            // Both the order of the fields and their values must come back the same.
            Assert.Equal(log.Qsos[i].FieldOrder, back.Qsos[i].FieldOrder);
            foreach (var k in log.Qsos[i].FieldOrder) Assert.Equal(log.Qsos[i].Get(k), back.Qsos[i].Get(k));
        }
        Assert.Equal("Città di prova — ñ", back.Qsos[0].Comment);
        Assert.Equal(Adif.DefaultHeader(), back.Header);
    }

    [Fact]
    public void AdifReaderKeepsWhatTheFileHolds()
    {
        string path = PathOf("in.adi");
        // Written without a BOM. The last record has no EOR, and its COMMENT claims 20 characters
        // where only 6 remain.
        File.WriteAllText(path, "my own header <EOH>\r\n<CALL:5>IK2AB <NR:3:N>005 <EOR>\r\n<CALL:4>K1AB <COMMENT:20>cut sh", new UTF8Encoding(false));
        var list = Adif.Read(path, out var header);
        // The header is everything up to and including <EOH>; the CRLF after it is not part of it.
        Assert.Equal("my own header <EOH>", header);
        Assert.Equal(2, list.Count);
        // A type suffix such as :N in the tag leaves the value read unchanged.
        Assert.Equal("005", list[0].Get("NR"));
        // The last record has no EOR, and its last field runs past the end.
        Assert.Equal("K1AB", list[1].Call);
        Assert.Equal("cut sh", list[1].Comment);

        // Write trims trailing spaces from the header and ends it with CRLF. A blank header is
        // replaced by the default one.
        Assert.StartsWith("my own header <EOH>\r\n", Adif.Write(list, header + "  \r\n"));
        Assert.StartsWith(Adif.DefaultHeader(), Adif.Write(list, "  "));
    }

    [Fact]
    public void FirstSaveOfAPathLeavesABackupOfTheOldFile()
    {
        string path = PathOf("log.adi");
        var log = new LogBook();
        log.Add(Q("K1ABC", "20261215", "1430", "20m", "CW"));
        log.Save(path);
        // There was no old file at the first save, so no backup is made.
        Assert.False(File.Exists(path + ".bak"));
        string first = File.ReadAllText(path);

        var again = new LogBook();
        again.LoadFrom(path);
        again.Add(Q("K2XYZ", "20261215", "1500", "20m", "CW"));
        again.Save();
        // The first Save after loading a path copies the file as it was into .bak.
        Assert.Equal(first, File.ReadAllText(path + ".bak"));
        again.Add(Q("K3XYZ", "20261215", "1501", "20m", "CW"));
        again.Save();
        // A later save to the same path keeps that first backup, not the version just before.
        Assert.Equal(first, File.ReadAllText(path + ".bak"));
        Assert.Equal(3, new LogBook().LoadFrom(path));
    }

    [Fact]
    public void ImportSkipsDuplicatesAndKeepsTheCurrentHeader()
    {
        string mine = PathOf("mine.adi"), other = PathOf("other.adi");
        File.WriteAllText(mine, Adif.Write(new[] { Q("K1ABC", "20261215", "143005", "20m", "CW") }, "mine <EOH>"));
        File.WriteAllText(other, Adif.Write(new[]
        {
            Q("K1ABC", "20261215", "1430", "", "CW", "14.025"),   // same QSO: HH:MM, and FREQ instead of BAND
            Q("K1ABC", "20261215", "1430", "40m", "CW"),          // another band
            Q("DL1AAA", "20261215", "1600", "20m", "CW"),
            Q("DL1AAA", "20261215", "160059", "20m", "CW"),       // twice within the file
        }, "theirs <EOH>"));
        var log = new LogBook();
        log.LoadFrom(mine);
        // Two records are imported: the other-band contact, and only one of the second call's
        // pair, which fall in the same minute. The first record matches the existing one because
        // times compare to the minute and a FREQ of 14.025 resolves to 20m.
        Assert.Equal(2, log.ImportFrom(other));
        Assert.Equal(3, log.Qsos.Count);
        // The log keeps its own header, not the imported file's, and is marked dirty.
        Assert.Equal("mine <EOH>", log.Header);
        Assert.True(log.Dirty);
    }

    [Fact]
    public void QsoFieldRules()
    {
        var q = new Qso();
        // A numeric serial goes to STX. A non-numeric one goes to STX_STRING and clears STX.
        q.Stx = "005";
        Assert.Equal("005", q.Get("STX"));
        q.Stx = "A12";
        Assert.Equal(("", "A12"), (q.Get("STX"), q.Get("STX_STRING")));
        q.Srx = "7";
        // Setting an empty value clears both fields.
        q.Srx = "";
        Assert.Equal(("", ""), (q.Get("SRX"), q.Get("SRX_STRING")));

        // Date and time are stored compact, in ADIF form, and read back with separators. A
        // four-digit time reads as HH:MM.
        q.Date = "2026-12-15";
        q.Time = "14:30:05";
        Assert.Equal(("20261215", "143005"), (q.Get("QSO_DATE"), q.Get("TIME_ON")));
        Assert.Equal(("2026-12-15", "14:30:05"), (q.Date, q.Time));
        q.Time = "0815";
        Assert.Equal("08:15", q.Time);

        // The band follows from FREQ in MHz, with a comma accepted as the decimal point. 14.35 is
        // still 20m but 14.351 resolves to nothing, and an explicit BAND wins, lowercased.
        q.Freq = "14.35";
        Assert.Equal("20m", q.BandResolved);
        q.Freq = "7,000";
        Assert.Equal("40m", q.BandResolved);
        q.Freq = "14.351";
        Assert.Equal("", q.BandResolved);
        q.Band = "40M";
        Assert.Equal("40m", q.BandResolved);
    }

    [Fact]
    public void CallsAreMatchedByTheirBaseCall()
    {
        // BaseCall trims, uppercases and drops the parts before and after the call around '/'.
        // PrefixOf works on the base call, and a leading digit stays part of the prefix.
        Assert.Equal("K1ABC", LogBook.BaseCall(" ea8/k1abc/p "));
        Assert.Equal("K1", Qso.PrefixOf("EA8/K1ABC/P"));
        Assert.Equal("9A2", Qso.PrefixOf("9A2XY"));

        var log = new LogBook();
        log.Add(Q("K1ABC/P", "20261110", "0900", "", "CW", "7.010"));
        log.Add(Q("K1ABC", "20261215", "1430", "20m", "CW"));
        log.Add(Q("DL1AAA", "20261216", "1430", "20m", "SSB"));
        // A prefixed form matches the same base call, but a shorter call does not match as a
        // prefix of a longer one.
        Assert.True(log.IsWorked("ea8/k1abc"));
        Assert.False(log.IsWorked("K1AB"));
        // The summary counts both QSOs of the base call and shows the latest one's date, band and
        // mode. An unworked call gives an empty summary.
        Assert.Equal("2 QSO · ultimo 2026-12-15 20m CW", log.Summary("k1abc"));
        Assert.Equal("", log.Summary("K9ZZZ"));
    }
}
