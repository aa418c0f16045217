using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Astrograph.Core
{
    /// <summary>One text box on the form. Everything the calculations need, a person types.</summary>
    public sealed class Field
    {
        public string Key;
        public string Label;
        public string Hint;
        public string Default;
        public FieldKind Kind;
        public string[] Options;
        public Func<Random, string> Roll;

        public double Width = 260;
        public string RollCaption = "Throw";

        public Field(string key, string label, string def = "", string hint = null)
        { Key = key; Label = label; Default = def; Hint = hint; }

        public static Field Choice(string key, string label, string[] options,
                                   string def = null, string hint = null)
        {
            // Max throws on an empty array, so a choice needs at least one option; options[0] is
            // also the fallback default.
            int longest = System.Linq.Enumerable.Max(options, o => o.Length);
            return new Field(key, label, def ?? options[0], hint)
            { Kind = FieldKind.Choice, Options = options,
              Width = Math.Min(380, Math.Max(180, longest * 7.6 + 56)) };
        }

        public static Field DateF(string key, string label, string def, string hint = null)
        { return new Field(key, label, def, hint ?? "DD.MM.YYYY") { Kind = FieldKind.Date, Width = 150 }; }

        public static Field Throw(string key, string label, string def,
                                  Func<Random, string> roll, string hint = null, string caption = "Throw")
        {
            return new Field(key, label, def, hint)
            { Kind = FieldKind.Throw, Roll = roll, RollCaption = caption, Width = 200 };
        }

        public static readonly Field Name = new Field("name", "Name", "Nikola Tesla",
            "first and last name") { Width = 220 };

        public static readonly Field Mother = new Field("mother", "Mother's name", "Georgina",
            "the mother's first name, for the Arabic counts") { Width = 150 };

        public static readonly Field Date = DateF("date", "Date of birth", "10.07.1856");
        public static readonly Field Time = new Field("time", "Time", "00:00",
            "HH:MM by the clock of the birthplace") { Width = 86 };

        public static readonly Field Place = new Field("place", "Place", "Smiljan",
            "name of the place, used only as a label") { Width = 150 };

        public static readonly Field Lat = new Field("lat", "Latitude", "44°34′ N",
            "for example 51°30′ N or 51.5; south is S or a minus sign") { Width = 118 };

        public static readonly Field Lon = new Field("lon", "Longitude", "15°19′ E",
            "for example 0°07′ W or −0.12; west is W or a minus sign") { Width = 118 };

        public static readonly Field Zone = new Field("zone", "Time zone", "LMT",
            "LMT — local mean time by longitude; otherwise +3, UTC−5, +5:30") { Width = 86 };

        public static readonly Field Sex = Choice("sex", "Sex", new[] { "male", "female" });

        public static readonly Field Target = DateF("target", "For the date", "",
            "empty — today");
        public static readonly Field TargetTime = new Field("ttime", "Time", "",
            "empty — now (for today's date) or noon") { Width = 86 };
        public static readonly Field Question = new Field("question", "Question", "Will the tower be completed?",
            "what you are asking about") { Width = 300 };

        // The other person, for date and number agreement.
        public static readonly Field Name2 = new Field("name2", "Second: name", "Thomas Edison",
            "the other person's first and last name") { Width = 200 };
        public static readonly Field Mother2 = new Field("mother2", "Second: mother", "Nancy",
            "the other person's mother's first name") { Width = 130 };
        public static readonly Field Date2 = DateF("date2", "Second: date", "11.02.1847");

        /// <summary>
        /// A new array on every read, so callers may change it without touching the shared list.
        /// </summary>
        public static Field[] Birth { get { return new[] { Date, Time, Place, Lat, Lon, Zone }; } }
    }

    /// <summary>Raised when a system cannot calculate because something is missing or nonsensical.</summary>
    public sealed class NeedInput : Exception
    { public NeedInput(string message) : base(message) { } }

    /// <summary>
    /// Everything typed and chosen, kept between sessions.
    /// Values are text; every reader parses strictly and throws <see cref="NeedInput"/> when it must.
    /// </summary>
    public sealed class Profile
    {
        private readonly Dictionary<string, string> _v = new Dictionary<string, string>();
        private readonly Dictionary<string, Field> _known = new Dictionary<string, Field>();
        // Set when the file is there but could not be read; saving then would overwrite the
        // stored values with defaults.
        private bool _unread;

        /// <summary>Raised whenever anything that needs recomputing has changed.</summary>
        public event Action Changed;

        public void Register(Field f)
        {
            _known[f.Key] = f;
            // A value already loaded from the profile file wins over the default; registering only
            // fills gaps.
            if (!_v.ContainsKey(f.Key)) _v[f.Key] = f.Default ?? "";
        }

        public string this[string key]
        {
            // A missing key and a stored null both read as the empty string, so readers never see
            // null.
            get { string s; return _v.TryGetValue(key, out s) ? s ?? "" : ""; }
            set
            {
                // Setting the same text again raises nothing, which keeps a bound text box from
                // recomputing on every echo.
                if (this[key] == (value ?? "")) return;
                _v[key] = value ?? "";
                if (Changed != null) Changed();
            }
        }

        public void Reset(IEnumerable<Field> fields)
        {
            // Only the given fields are reset, and Changed fires once for the whole batch rather
            // than per field.
            foreach (var f in fields) _v[f.Key] = f.Default ?? "";
            if (Changed != null) Changed();
        }

        public string Text(string key) { return this[key].Trim(); }

        public string NeedText(Field f)
        {
            string s = Text(f.Key);
            if (s.Length == 0) throw new NeedInput("Fill in the field “" + f.Label + "”.");
            return s;
        }

        // ---------- dates, times ----------

        /// <summary>DD.MM.YYYY, also D.M.YYYY and YYYY-MM-DD. Nothing when empty or unreadable.</summary>
        public DateTime? Date(string key)
        {
            string s = Text(key);
            if (s.Length == 0) return null;
            DateTime d;
            // Exact formats only, in the invariant culture, so the machine's regional settings
            // never change how a date reads.
            string[] fmt = { "d.M.yyyy", "dd.MM.yyyy", "d.M.yy", "d/M/yyyy", "d-M-yyyy", "yyyy-M-d" };
            return DateTime.TryParseExact(s, fmt, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                ? d : (DateTime?)null;
        }

        public DateTime NeedDate(Field f)
        {
            // Empty and unreadable are told apart so the message says whether to fill the field or
            // fix its format.
            if (Text(f.Key).Length == 0)
                throw new NeedInput("Enter the field “" + f.Label + "” as DD.MM.YYYY.");
            DateTime? d = Date(f.Key);
            if (d == null) throw new NeedInput("Could not read the date in the field “" + f.Label
                + "”. Write DD.MM.YYYY, for example 10.07.1856.");
            return d.Value;
        }

        /// <summary>The day to answer about; today by default.</summary>
        public DateTime TargetDate() { return Date(Field.Target.Key) ?? DateTime.Today; }

        /// <summary>HH:MM (also H.MM, H.MM.SS). Nothing when empty or unreadable.</summary>
        public TimeSpan? Clock(string key)
        {
            // Dots, commas and spaces all become colons, so "14.35", "14,35" and "14 35" read like
            // "14:35".
            string s = Text(key).Replace('.', ':').Replace(',', ':').Replace(' ', ':');
            if (s.Length == 0) return null;
            string[] p = s.Split(':');
            int h, mi = 0, se = 0;
            // Minutes and seconds default to zero when absent, so "9" means 09:00.
            if (!int.TryParse(p[0], out h) || p.Length > 1 && !int.TryParse(p[1], out mi)
                || p.Length > 2 && !int.TryParse(p[2], out se)) return null;
            // Hour 24 is allowed, giving a one-day span that rolls the date forward when added.
            if (h < 0 || h > 24 || mi < 0 || mi > 59 || se < 0 || se > 59) return null;
            return new TimeSpan(h, mi, se);
        }

        // ---------- place and time zone ----------

        /// <summary>Birth moment: the date, the time, the place, the zone.</summary>
        public Moment NeedBirth() { return NeedMoment(Field.Date, Field.Time, Field.Lat, Field.Lon, Field.Zone, Field.Place); }

        /// <summary>
        /// A moment typed as a date, a time, a place and a zone, with named fields around it.
        /// One reading of it everywhere ("LMT", signed numbers like "+03:30", and every
        /// notation used for places), whichever fields: the birth ones, or a second person's.
        /// </summary>
        public Moment NeedMoment(Field date, Field time, Field lat, Field lon, Field zone,
                                 Field place = null)
        {
            DateTime d = NeedDate(date);
            TimeSpan? t = Clock(time.Key);
            if (t == null) throw new NeedInput("Enter the field “" + time.Label + "” as HH:MM, for example 00:00 or 14:35.");

            double lat0, lon0, z;
            if (!Moment.TryAngle(Text(lat.Key), true, out lat0))
                throw new NeedInput("Could not read the latitude. Write 44°34′ N or 44.57 (south is S or a minus sign).");
            if (!Moment.TryAngle(Text(lon.Key), false, out lon0))
                throw new NeedInput("Could not read the longitude. Write 15°19′ E or 15.32 (west is W or a minus sign).");
            bool lmt;
            if (!Moment.TryZone(Text(zone.Key), lon0, out z, out lmt))
                throw new NeedInput("Could not read the time zone. Write LMT, +3, UTC−5 or +5:30.");

            // The place is passed only when a place field was given; a second person's moment can
            // carry none.
            Moment m = Moment.Of(d.Add(t.Value), z, lat0, lon0, place == null ? null : Text(place.Key));
            m.IsLmt = lmt;
            return m;
        }

        /// <summary>
        /// The moment the reading is made for, in the birth place's zone: the typed date and time,
        /// or now. Another date without a time gives that day's 12:00.
        /// </summary>
        public Moment TargetMoment()
        {
            Moment b = NeedBirth();
            DateTime? d = Date(Field.Target.Key);
            TimeSpan? ts = Clock(Field.TargetTime.Key);
            DateTime now = DateTime.Now;

            // No date and no time gives now; a time alone applies to today; a date alone gives now
            // if it is today, else 12:00.
            DateTime when = d == null
                ? (ts == null ? now : now.Date.Add(ts.Value))                       // today: now by default
                : d.Value.Add(ts ?? (d.Value.Date == now.Date                       // any date: its midday
                                         ? now.TimeOfDay : new TimeSpan(12, 0, 0)));

            double z = b.Zone;
            // For "now" the moment is built straight from the current UTC so that Zone, which may
            // be LMT from longitude, does not reinterpret the machine's local clock.
            if ((d == null || d.Value.Date == now.Date) && ts == null)
            {
                double jd = Ephemeris.JD(now.ToUniversalTime());
                var m = new Moment { Zone = z, Lat = b.Lat, Lon = b.Lon, Place = b.Place,
                                     IsLmt = b.IsLmt, JdUT = jd,
                                     Local = Ephemeris.FromJD(jd + z / 24.0) };
                // Local is a wall time in the birth place's zone, not the machine's, so it must
                // not be marked Local or Utc.
                m.Local = DateTime.SpecifyKind(m.Local, DateTimeKind.Unspecified);
                return m;
            }
            Moment moment = Moment.Of(when, z, b.Lat, b.Lon, b.Place);
            moment.IsLmt = b.IsLmt;
            return moment;
        }

        /// <summary>Male, unless the sex field reads otherwise.</summary>
        public bool Male { get { return Text(Field.Sex.Key) != "female"; } }

        // ---------- persistence ----------

        public static readonly string Folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AstrographEN");
        private static readonly string FilePath = Path.Combine(Folder, "profile.txt");

        public static Profile Load()
        {
            var p = new Profile();
            try
            {
                if (File.Exists(FilePath))
                    foreach (string line in File.ReadAllLines(FilePath, System.Text.Encoding.UTF8))
                    {
                        int i = line.IndexOf('=');
                        // Only the first '=' splits, so values may contain '='; a line starting
                        // with '=' or lacking one is skipped.
                        if (i > 0) p._v[line.Substring(0, i)] = line.Substring(i + 1).Replace("\\n", "\n");
                    }
            }
            catch { p._unread = true; }
            return p;
        }

        public void Save()
        {
            if (_unread) return;
            try
            {
                Directory.CreateDirectory(Folder);
                var lines = new List<string>();
                foreach (KeyValuePair<string, string> kv in _v)
                    lines.Add(kv.Key + "=" + (kv.Value ?? "").Replace("\n", "\\n"));
                // Keys without a registered field are written back too, so values of systems not
                // opened this session survive.
                File.WriteAllLines(FilePath, lines, System.Text.Encoding.UTF8);
            }
            catch { }
        }

        /// <summary>One die for the whole program; the throw buttons use it.</summary>
        public static readonly Random Dice = new Random();
    }
}
