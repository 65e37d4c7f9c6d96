/*
 * Tests the data helpers directly in the test process: SQLite binding and reading, the nz
 * conversions, Common's formatting, options parsing, repairing open time stamps and applying a
 * binary patch. The static constructor registers the platform services, a settings file and an
 * SQLite file provider once for the class. All of these share one temporary folder, so the tests
 * using Database.Default and AppSettings work on the same database and settings.
 */
using System.Text;
using CareTour.Data;
using CareTour.Phone;
using ICSharpCode.SharpZipLib.BZip2;
using Newtonsoft.Json;
using SQLite;
using Xamarin.Forms;
using Xunit;

namespace CareTour.Tests
{
    /// <summary>
    /// The rules the jobs rest on, run in this process; the ones on Database.Default share the
    /// host parts registered once here.
    /// </summary>
    public class RuleTests
    {
        /// <summary>
        /// Created once per process; holds the settings file and every SQLite file of these tests.
        /// </summary>
        static readonly string DataDir = Directory.CreateTempSubdirectory("rules").FullName;

        static RuleTests()
        {
            Device.PlatformServices = new PlatformServices(new MainThread());
            DependencyService.RegisterSingleton<IAppSettings>(new AppSettingsFile(DataDir));
            DependencyService.RegisterSingleton<ISQLite>(new SQLiteFiles(DataDir));
        }

        /// <summary>
        /// An enum value other than zero shows that enums are bound as their number.
        /// </summary>
        enum Kind { First = 3 }

        [Fact]
        public void SqliteBindsAndReadsEachValueKind()
        {
            using var db = new SQLiteConnection(Path.Combine(DataDir, "values.db"));
            db.Execute("CREATE TABLE t (g TEXT, d TEXT, b INTEGER, e INTEGER, n TEXT, big INTEGER, r REAL, bytes BLOB, s TEXT)");
            var guid = Guid.NewGuid();
            var date = new DateTime(2026, 12, 14, 10, 11, 12, 345);
            // The ? placeholders take the plain arguments in order, while the P arguments bind by
            // name whatever their position; @unused matches no placeholder and is ignored without
            // error.
            Assert.Equal(1, db.Execute("INSERT INTO t (g, d, b, e, n, big, r, bytes, s) VALUES (?, ?, ?, ?, @n, @big, @r, @bytes, @s)",
                guid, date, true, Kind.First, Database.P("@unused", 1), Database.P("@s", "text"), Database.P("@n", null),
                Database.P("@big", 5_000_000_000L), Database.P("@r", 1.5), Database.P("@bytes", new byte[] { 1, 2 })));

            var row = db.ExecuteReader<ReaderItem>("SELECT * FROM t").Single();
            // Guids are stored as hyphenated text, dates as ISO text with T and milliseconds, and
            // booleans and enums as integers.
            Assert.Equal(guid.ToString("d"), row["g"]);
            Assert.Equal("2026-12-14T10:11:12.345", row["d"]);
            Assert.Equal(1, row["b"]);
            Assert.Equal(3, row["e"]);
            Assert.Null(row["n"]);
            // A value beyond int range comes back as long.
            Assert.Equal(5_000_000_000L, row["big"]);
            Assert.Equal(1.5, row["r"]);
            Assert.Equal(new byte[] { 1, 2 }, row["bytes"]);
            Assert.Equal("text", row["s"]);
            var json = new ReaderItemJsonConverter();
            // JSON integers would otherwise come back as long, so the unboxing cast to int
            // succeeds only because the converter keeps each value's type across the round trip.
            var back = JsonConvert.DeserializeObject<ReaderItem>(JsonConvert.SerializeObject(row, json), json);
            Assert.Equal((5_000_000_000L, 1), ((long)back["big"], (int)back["b"]));
            // SQLite's DATETIME reads the stored T form and drops the milliseconds.
            Assert.Equal("2026-12-14 10:11:12", db.ExecuteScalar<string>("SELECT DATETIME(d) FROM t"));
            Assert.Equal(guid, db.ExecuteScalar<Guid>("SELECT g FROM t WHERE s=@s", Database.P("@s", "text")));
            // With no row, the scalar is the type's default.
            Assert.Equal(0, db.ExecuteScalar<int>("SELECT b FROM t WHERE s='none'"));
            Assert.Null(db.ExecuteScalar<string>("SELECT n FROM t"));
            // An unknown table gives no columns; columns come in declaration order.
            Assert.Empty(db.GetTableInfo("missing"));
            Assert.Equal(new[] { "g", "d" }, db.GetTableInfo("t").Take(2).Select(c => c.Name));
        }

        [Fact]
        public void NzConvertsWithFixedDefaults()
        {
            // nz.Bool is true for a non-zero number, and a string such as "1" is not parsed.
            Assert.True(nz.Bool(2));
            Assert.False(nz.Bool(0L));
            Assert.False(nz.Bool("1"));
            Assert.Equal(new DateTime(2026, 12, 14, 10, 11, 12, 345), "2026-12-14T10:11:12.345".DateTime());
            Assert.Equal(new DateTime(2026, 12, 14, 10, 11, 12), "2026-12-14 10:11:12".DateTime());
            // A long is taken as ticks, and null gives MinValue.
            Assert.Equal(new DateTime(1234567), nz.DateTime(1234567L));
            Assert.Equal(DateTime.MinValue, nz.DateTime((object)null));
            Assert.Throws<FormatException>(() => nz.Guid("kein Guid"));
            // An empty string gives Guid.Empty, while other unparsable text throws.
            Assert.Equal(Guid.Empty, nz.Guid(""));
            // The numeric readers don't convert between types: a value of another numeric type
            // gives the sentinel MinValue, NaN or empty string.
            Assert.Equal(int.MinValue, nz.Int(5L));
            Assert.Equal(long.MinValue, nz.Long(5));
            Assert.True(double.IsNaN(nz.Double(5)));
            Assert.Equal(string.Empty, nz.String(5));
            ReaderItem none = null;
            // The extension readers accept a null item and return the same defaults.
            Assert.Equal((false, DateTime.MinValue, Guid.Empty, int.MinValue, ""), (none.Bool("x"), none.DateTime("x"), none.Guid("x"), none.Int("x"), none.String("x")));
            var item = new ReaderItem { ["MandantID"] = "00000000-0000-4000-8000-000000000001" };
            // Column names match without regard to case.
            Assert.Equal(new Guid("00000000-0000-4000-8000-000000000001"), item.Guid("mandantid"));
        }

        [Fact]
        public void CommonFormatsTextsAndSqlValues()
        {
            var date = new DateTime(2026, 3, 4, 5, 6, 7);
            Assert.Equal("2026-03-04 05:06:07", Common.SQL_DATE_TIME(date));
            Assert.Equal("04.03.2026 05:06:07", Common.TXT_DATE_TIME(date));
            // MinValue formats as one space, and a MaxValue time as empty.
            Assert.Equal(" ", Common.TXT_DATE_TIME(DateTime.MinValue));
            Assert.Equal("", Common.TXT_TIME(DateTime.MaxValue));
            // Hours are total hours, so one day and two hours give 26; a negative span puts the
            // sign on each part, so -90 minutes gives -01:-30:00.
            Assert.Equal("26:05:00", Common.TXT_TIMESPAN(new TimeSpan(1, 2, 5, 0)));
            Assert.Equal("-01:-30:00", Common.TXT_TIMESPAN(TimeSpan.FromMinutes(-90)));
        }

        [Fact]
        public void OptionsAreReadFromTheSystemRow()
        {
            Database.Default.Execute("DELETE FROM System");
            // Pairs are split at semicolons with surrounding spaces ignored, and any non-zero
            // value, such as 2, counts as true.
            Database.Default.Execute("INSERT INTO System (Database, MandantID, Optionen) VALUES ('CareTour', @m, @o)",
                Database.P("@m", Guid.Empty), Database.P("@o", " AllowSpeech=1; AutoLeistungen=0;HinweisTourenplan=2"));
            var options = new Options(Database.Default);
            Assert.Equal((true, false, true), (options.AllowSpeech, options.AutoLeistungen, options.HinweisTourenplan));
            // Options missing from the row keep their defaults, here false, false and true.
            Assert.Equal((false, false, true), (options.AllowMaps, options.AutoEnableWiFi, options.BeepOnTime));
        }

        [Fact]
        public async Task FixLogClosesOpenStampsInItsOrder()
        {
            // Adds the Trace column that the repair writes to.
            Database.Default.Execute("ALTER TABLE Log ADD COLUMN Trace");
            var anna = Guid.NewGuid();
            // Two open stamps for a fresh id, at 8:00 and 9:00, with the TICK setting holding the
            // id and the ticks of 8:30.
            var nine = DateTime.Today.AddHours(9);
            Database.Default.Execute("INSERT INTO Log (MitarbeiterID, Anfang, Ende) VALUES (@m, @a, NULL), (@m, @b, NULL)",
                Database.P("@m", anna), Database.P("@a", nine.AddHours(-1)), Database.P("@b", nine));
            AppSettings.Set("TICK", $"{anna}|{nine.AddMinutes(-30).Ticks}");

            await Core.FixLog();

            var log = await Database.Default.List("SELECT Ende, Trace FROM Log WHERE MitarbeiterID=@m ORDER BY Anfang", Database.P("@m", anna));
            // The 8:00 stamp is closed at 9:00 with FixEndeNull; the 9:00 stamp, whose 8:30 tick
            // lies before its start, ends at its own start with Ende<Anfang.
            Assert.Equal(new[] { (nine, "FixEndeNull"), (nine, "Ende<Anfang") }, log.Select(l => (l.DateTime("Ende"), l.String("Trace"))));
            // The tick is cleared once used.
            Assert.Equal("", AppSettings.Get("TICK", ""));
        }

        [Fact]
        public void BsDiffPatchTurnsOldBytesIntoNew()
        {
            var old = Encoding.ASCII.GetBytes("Hello World");
            // Control triples are bytes copied from old with diff added, bytes taken from extra,
            // then a move in old: 5 copied give Hello, 3 extra give " W!", old moves back 5 to 0,
            // and 5 more copied give Hello, 13 bytes in all.
            var control = Offsets(5, 3, -5, 5, 0, 0);
            // Ten zero diff bytes leave the 5 + 5 copied old bytes unchanged.
            var diff = new byte[10];
            var extra = Encoding.ASCII.GetBytes(" W!");
            var patch = new MemoryStream();
            patch.Write(Encoding.ASCII.GetBytes("BSDIFF40"));
            var blocks = new[] { control, diff, extra }.Select(BZip).ToArray();
            // The header holds the compressed control and diff lengths and the new size, 13.
            patch.Write(Offsets(blocks[0].Length, blocks[1].Length, 13));
            foreach (var block in blocks)
                patch.Write(block);

            var output = new MemoryStream();
            // The patch is passed as a factory so every call gets a fresh stream at position 0.
            BsDiff.BinaryPatchUtility.Apply(new MemoryStream(old), () => new MemoryStream(patch.ToArray()), output);
            Assert.Equal("Hello W!Hello", Encoding.ASCII.GetString(output.ToArray()));
        }

        static byte[] Offsets(params long[] values) => values.SelectMany(v =>
        {
            // Each number is 8 bytes of its magnitude in BitConverter's byte order, with the sign
            // in the top bit of the last byte; -5 gives 05 00 00 00 00 00 00 80.
            var bytes = BitConverter.GetBytes(Math.Abs(v));
            if (v < 0)
                bytes[7] |= 0x80;
            return bytes;
        }).ToArray();

        static byte[] BZip(byte[] data)
        {
            var output = new MemoryStream();
            // Disposing the BZip2 stream writes its end, and ToArray still works on the
            // MemoryStream it closes.
            using (var bzip = new BZip2OutputStream(output))
                bzip.Write(data);
            return output.ToArray();
        }
    }
}
