/*
 * Works out the five parts of the Hindu almanac (vara, tithi, nakshatra, yoga, karana), plus lunar
 * month and era years, for the birth moment and for a chosen target moment. Make fills a Limbs
 * record from ephemeris longitudes, sunrise times and new moons, then Special matches the results
 * against the weekday-indexed tables below. Compute runs Make twice and passes both records to the
 * tiles, the wheel drawing, the calculation text, a comparison table and the book cards. The
 * lookup tables are shared, read-only static state.
 */
using System; using System.Collections.Generic; using System.Linq; using System.Windows; using System.Windows.Controls; using System.Windows.Media;
using Astrograph.Core; using Astrograph.Controls;
namespace Astrograph.Systems{public sealed class Panchanga:NumSystem{
public override int BookNo=>21; public override string Name=>"Panchanga"; public override string Icon=>"\uE787";
public override Field[] Fields=>new[]{Field.Date,Field.Time,Field.Place,Field.Lat,Field.Lon,Field.Zone,Field.Target,Field.TargetTime};
// the five parts
static readonly string[] Tithi={"Pratipada","Dvitiya","Tritiya","Chaturthi","Panchami","Shashthi","Saptami","Ashtami","Navami","Dashami","Ekadashi","Dvadashi","Trayodashi","Chaturdashi","Purnima"};
static readonly string[] TithiGod={"Agni","Brahma","Gauri","Ganesha","Nagas","Kartikeya","Surya","Shiva","Durga","Yama","Vishvedevas","Vishnu","Kamadeva","Shiva","Chandra"};
static readonly string[] Group={"Nanda","Bhadra","Jaya","Rikta","Purna"};
static readonly string[] GroupMeaning={"joyful","auspicious","victorious","empty","full"};
static readonly string[] Vara={"Ravivara","Somavara","Mangalavara","Budhavara","Guruvara","Shukravara","Shanivara"};
static readonly string[] Day={"Sunday","Monday","Tuesday","Wednesday","Thursday","Friday","Saturday"};
static readonly string[] DayCap={"Sunday","Monday","Tuesday","Wednesday","Thursday","Friday","Saturday"};
static readonly string[] DayNature={"fixed","movable","fierce","mixed","swift","soft","sharp"};
static readonly string[] Yoga={"Vishkambha","Priti","Ayushman","Saubhagya","Shobhana","Atiganda","Sukarma","Dhriti","Shula","Ganda","Vriddhi","Dhruva","Vyaghata","Harshana","Vajra","Siddhi","Vyatipata","Variyan","Parigha","Shiva","Siddha","Sadhya","Shubha","Shukla","Brahma","Indra","Vaidhriti"};
/// <summary>
/// Key is the 1-based yoga number. A positive value is the count of bad ghatikas at the yoga's
/// start; -1 means bad throughout and -2 means the first half is bad. Special reads these codes
/// this way.
/// </summary>
static readonly Dictionary<int,int> BadYoga=new(){{1,3},{6,6},{9,5},{10,6},{13,9},{15,3},{17,-1},{19,-2},{27,-1}};
static readonly string[] Movable={"Bava","Balava","Kaulava","Taitila","Garaja","Vanija","Vishti"};
static readonly string[] MovableGod={"Indra","Brahma","Mitra","Aryaman","Bhumi","Lakshmi","Yama"};
static readonly string[] Months={"Chaitra","Vaishakha","Jyeshtha","Ashadha","Shravana","Bhadrapada","Ashvina","Kartika","Margashirsha","Pausha","Magha","Phalguna"};
//nature of a nakshatra — from the book's own list
static readonly string[] NatureWord={"fixed","movable","fierce","mixed","swift","soft","sharp"};
/// <summary>
/// Each row holds the 1-based nakshatra numbers for one nature, in NatureWord order. Between them,
/// the rows list every number from 1 to 27 exactly once.
/// </summary>
static readonly int[][] NatureStars={new[]{4,12,21,26},new[]{7,15,22,23,24},new[]{2,10,11,20,25},new[]{3,16},new[]{1,8,13},new[]{5,14,17,27},new[]{6,9,18,19}};
//the special combinations (vara index order)
static readonly int[] Amrita={13,5,1,17,8,27,4};
static readonly int[][] Sarvartha={new[]{13,19,12,21,26,8,1},new[]{22,4,5,8,17},new[]{1,26,3,9},new[]{4,17,13,3,5},new[]{27,17,1,7,8},new[]{27,17,1,7,22},new[]{22,4,15}};
static readonly int[] MrityuNak={17,21,24,1,5,9,13};
static readonly int[] DagdhaNak={2,14,21,23,12,18,27};
static readonly int[] Yamaghanta={10,16,6,19,3,4,13};
static readonly int[] Utpata={16,20,23,27,4,8,12};
static readonly int[] SiddhaGroup={-1,-1,2,1,4,0,3};   // vara → group index (0 Nanda..4 Purna), -1 none
static readonly int[] MrityuGroup={0,1,0,2,3,1,4};
static readonly int[] DagdhaTithi={12,11,5,3,6,8,9};   // tithi numbers within the half
static readonly int[] Hutashana={12,6,7,8,9,10,11};
static readonly int[] Visha={4,6,7,2,8,9,7};
static readonly Color[] GroupTone={Color.FromRgb(0xf2,0xc9,0x6b),Color.FromRgb(0x8f,0xb8,0xff),Color.FromRgb(0x9f,0xe0,0xb0),Color.FromRgb(0xf0,0xa0,0xd0),Color.FromRgb(0xe0,0xd8,0xff)};
/// <summary>
/// Holds the per-moment result of Make. Tithi T runs 1–30, karana K runs 1–60, yoga Y runs 1–27,
/// and N is the 0-based nakshatra. Times are Julian days.
/// </summary>
sealed class Limbs{
 public Moment M; public double Jd,SunTrop,MoonTrop,SunSid,MoonSid,Elong,Sum,Ay;
 public int T,K,N,Pada,Y,Vara,CivilDow;
 public double VaraStart,VaraEnd,Sunrise=double.NaN; public bool Polar;
 public double TStart,TEnd,KStart,KEnd,NStart,NEnd,YStart,YEnd;
 public double NewMoon,NextNewMoon; public int Month; public bool Adhika;
 /// <summary>
 /// InHalf folds T into 1–15 for either half, and GroupIdx cycles through the five groups. For
 /// example, T=20 gives InHalf 5 and group 4 (Purna), while T=9 gives InHalf 9 and group 3 (Rikta).
 /// </summary>
 public bool Light=>T<=15; public int InHalf=>(T-1)%15+1; public int GroupIdx=>(InHalf-1)%5;
 public string TithiName=>T==30?"Amavasya":Tithi[InHalf-1];
 public string TithiFull=>(Light?"shukla ":"krishna ")+TithiName;
 public string TithiKey=>InHalf+". "+TithiName+(Light?" of the bright half":" of the dark half");
 public string God=>T==30?"Pitris":TithiGod[InHalf-1];
 public string Karana=>KaranaName(K);
 public List<string> Good=new(),Bad=new();
 /// <summary>
 /// Adds 57 to the civil year when the lunar month index is below 8 or the civil month is after
 /// June; otherwise it adds 56. For example, Month 9 in March gives year+56.
 /// </summary>
 public int Vs=>M.Local.Year+(Month<8 || M.Local.Month>6?57:56); // Vikrama year of the moment
 }
/// <summary>
/// Karana 1 and karanas 58–60 are fixed. Karanas 2–57 cycle through the seven movable names. For
/// example, k=8 gives (8−2)%7=6, which is Vishti, and so does k=57.
/// </summary>
static string KaranaName(int k)=>k==1?"Kimstughna":k>=58?(k==58?"Shakuni":k==59?"Chatushpada":"Naga"):Movable[(k-2)%7];
static string KaranaGod(int k)=>k==1?"Vayu":k>=58?(k==58?"Kali":k==59?"Rudra":"Serpents"):MovableGod[(k-2)%7];
/// <summary>
/// The fallback 3 ("mixed") applies only to an index outside 0–26, since NatureStars covers every
/// nakshatra.
/// </summary>
static int NatureOf(int nak){for(int i=0;i<7;i++)if(NatureStars[i].Contains(nak+1)) return i;return 3;}

/// <summary>
/// The order matters. Limb indices must exist before their bounds are searched, and Vara and Month
/// must be set before Special reads them.
/// </summary>
static Limbs Make(Moment m){
 Limbs x=new(){M=m,Jd=m.JdUT}; double jd=m.JdUT;
 x.Ay=Ephemeris.Ayanamsa(jd);x.SunTrop=Ephemeris.Sun(jd);x.MoonTrop=Ephemeris.MoonLon(jd);
 x.SunSid=Ephemeris.Norm(x.SunTrop-x.Ay);x.MoonSid=Ephemeris.Norm(x.MoonTrop-x.Ay);
 x.Elong=Ephemeris.Norm(x.MoonTrop-x.SunTrop);x.Sum=Ephemeris.Norm(x.SunSid+x.MoonSid);
 // Math.Min guards the top index when a longitude rounds to just under 360. For example, an
 // elongation of 100° gives T=9 and K=17, and a yoga sum of 100° gives 100/13.333=7.5, so Y=8.
 x.T=Math.Min(30,(int)(x.Elong/12)+1);x.K=Math.Min(60,(int)(x.Elong/6)+1);x.N=IndiaSky.Nakshatra(x.MoonSid);x.Pada=IndiaSky.Pada(x.MoonSid);x.Y=Math.Min(27,(int)(x.Sum/(360.0/27))+1);
 // Each call searches outward from jd for the times when the tracked quantity enters and leaves
 // the current span. The span starts at (index−1)×width, or N×width for the 0-based nakshatra.
 IndiaSky.Bounds(IndiaSky.Elongation,(x.T-1)*12,12,jd,12.19,out x.TStart,out x.TEnd);
 IndiaSky.Bounds(IndiaSky.Elongation,(x.K-1)*6,6,jd,12.19,out x.KStart,out x.KEnd);
 IndiaSky.Bounds(IndiaSky.MoonSid,x.N*(360.0/27),360.0/27,jd,13.18,out x.NStart,out x.NEnd);
 IndiaSky.Bounds(IndiaSky.YogaSum,(x.Y-1)*(360.0/27),360.0/27,jd,14.17,out x.YStart,out x.YEnd);
 //vara by sunrise, with the calendar day as fallback
 DateTime civil=m.Local.Date; x.CivilDow=(int)civil.DayOfWeek;
 // A NaN sunrise means the Sun does not rise on that civil day. The vara then falls back to the
 // civil weekday, running from local midnight to midnight.
 double sr=IndiaSky.Sunrise(civil,m);
 if(double.IsNaN(sr)){x.Polar=true;x.Vara=x.CivilDow;x.VaraStart=IndiaSky.LocalMidnight(civil,m.Zone);x.VaraEnd=x.VaraStart+1;}
 else{x.Sunrise=sr;
  // Before sunrise, the previous weekday still holds, and its span runs from yesterday's sunrise
  // to today's. If a neighbouring sunrise is missing, the span is taken as one day either side of
  // today's sunrise.
  if(jd<sr){x.Vara=(x.CivilDow+6)%7;double sr0=IndiaSky.Sunrise(civil.AddDays(-1),m);x.VaraStart=double.IsNaN(sr0)?sr-1:sr0;x.VaraEnd=sr;}
  else{x.Vara=x.CivilDow;double sr1=IndiaSky.Sunrise(civil.AddDays(1),m);x.VaraEnd=double.IsNaN(sr1)?sr+1:sr1;x.VaraStart=sr;}}
 x.NewMoon=Ephemeris.NewMoonBefore(jd);x.NextNewMoon=Ephemeris.NewMoonAfter(jd);
 // The month is named from the Sun's sidereal sign at the new moon that starts it. If the sign is
 // the same at both bounding new moons, no sign change occurs and the month is marked adhika. For
 // example, s0=0 gives Month 1, which is Vaishakha.
 int s0=Zodiac.Sign(IndiaSky.SunSid(x.NewMoon)),s1=Zodiac.Sign(IndiaSky.SunSid(x.NextNewMoon));
 x.Month=(s0+1)%12;x.Adhika=(s0==s1);
 Special(x);return x;}

static void Special(Limbs x){
 // Here v is the vara index with 0 for Sunday, nak is the 1-based nakshatra, and half is the tithi
 // number 1–15 within its half.
 int v=x.Vara,nak=x.N+1,half=x.InHalf;
 if(Amrita[v]==nak)x.Good.Add(DayCap[v]+" + "+IndiaSky.Nakshatras[x.N]+" → Amrita-siddhi");
 if(Sarvartha[v].Contains(nak))x.Good.Add(DayCap[v]+" + "+IndiaSky.Nakshatras[x.N]+" → Sarvartha-siddhi");
 if(MrityuNak[v]==nak)x.Bad.Add(DayCap[v]+" + "+IndiaSky.Nakshatras[x.N]+" → Mrityu-yoga");
 if(DagdhaNak[v]==nak)x.Bad.Add(DayCap[v]+" + "+IndiaSky.Nakshatras[x.N]+" → Dagdha");
 if(Yamaghanta[v]==nak)x.Bad.Add(DayCap[v]+" + "+IndiaSky.Nakshatras[x.N]+" → Yamaghanta");
 if(Utpata[v]==nak)x.Bad.Add(DayCap[v]+" + "+IndiaSky.Nakshatras[x.N]+" → Utpata");
 string vgroup=DayCap[v]+" + "+Group[x.GroupIdx]+" ("+x.TithiName+")";
 if(SiddhaGroup[v]==x.GroupIdx)x.Good.Add(vgroup+" → Siddha-yoga");
 if(MrityuGroup[v]==x.GroupIdx)x.Bad.Add(vgroup+" → Mrityu-yoga");
 string vtithi=DayCap[v]+" + "+Words.Ord(half)+" tithi";
 if(DagdhaTithi[v]==half)x.Bad.Add(vtithi+" → Dagdha");
 if(v==3 && half==2)x.Bad.Add(vtithi+" → Dagdha (by other authors)"); //Wednesday + Dvitiya only
 if(Hutashana[v]==half)x.Bad.Add(vtithi+" → Hutashana");
 if(Visha[v]==half)x.Bad.Add(vtithi+" → Visha");
 // Krakacha is flagged when the tithi number plus the 1-based weekday equals 13. For example,
 // Saturday (7) with the 6th tithi qualifies.
 if(half+v+1==13)x.Bad.Add(vtithi+" → Krakacha ("+half+" + "+(v+1)+" = 13)");
 if(v==0 && half==7 || v==3 && half==1)x.Bad.Add(vtithi+" → Samvartaka");
 // any vara + any rikta tithi
 if(x.GroupIdx==3)x.Bad.Add(x.TithiName+" — rikta, an empty tithi");
 if(new[]{4,6,8,9,12,14}.Contains(half))x.Bad.Add(x.TithiName+" — paksha-randhra");
 if(x.T==30)x.Bad.Add("the new moon is given to the ancestors");
 if(x.Karana=="Vishti")x.Bad.Add("Vishti — bad karana");
 // a bad yoga's bad part — and whether the moment falls inside it
 if(BadYoga.TryGetValue(x.Y,out int bad)){string what=bad==-1?"bad throughout":bad==-2?"the first half is bad":"the first "+bad+" ghatikas are bad ("+(bad*24)+" min)";
 // Minutes elapsed in the yoga and the yoga's full length, used to place the moment against the
 // bad part. Each ghatika counts as 24 minutes. For example, Vishkambha's 3 ghatikas are 72
 // minutes, so a moment 50 minutes in lies inside.
 double yoga=(x.Jd-x.YStart)*1440,yogaLen=(x.YEnd-x.YStart)*1440;
 bool inside=bad==-1?true:bad==-2?yoga<yogaLen/2:yoga<bad*24;
 x.Bad.Add("yoga "+Yoga[x.Y-1]+" — "+what+(inside?", the moment falls in the bad part":", the moment is already past the bad part"));}
 else x.Good.Add(Yoga[x.Y-1]+" — good yoga");
}

/// <summary>
/// Needs a birth moment and a target moment from the profile. Both get the same Make treatment, and
/// every output below shows them side by side.
/// </summary>
public override Reading Compute(Profile p){
 Moment b=p.NeedBirth(); Moment tm=p.TargetMoment(); var book=Book;
 var x=Make(b); // birth
 var z=Make(tm); // the date the user chose
 Reading r=new();
 r.Tiles(
  new Tile("Vara",Vara[x.Vara],Day[x.Vara]+", day of "+IndiaSky.OfName(Planets.WeekdayRuler[x.Vara])),
  new Tile("Tithi",x.TithiFull,Group[x.GroupIdx]+", "+x.God),
  new Tile("Nakshatra",IndiaSky.NakLabel(x.N),Words.Ord(x.Pada)+" pada, lord: "+Planets.Name(IndiaSky.Lord(x.N))),
  new Tile("Yoga",x.Y+" "+Yoga[x.Y-1],BadYoga.ContainsKey(x.Y)?"bad":"good"),
  new Tile("Karana",x.Karana,Words.Ord(x.K)+" half, "+KaranaGod(x.K)),
  new Tile("On "+tm.Local.ToString("dd.MM.yyyy"),z.TithiFull,Vara[z.Vara]+", "+IndiaSky.Nakshatras[z.N]+", "+z.Karana));

 // The drawing is passed as a delegate, so DrawWheel runs only when the reading asks for it.
 r.Portrait("Circle of tithis and the five parts of birth",()=>DrawWheel(x,z));

 r.Calc("Five parts of birth",CalcText(x,true));
 r.Calc("Five parts on "+tm.Local.ToString("dd.MM.yyyy HH:mm"),CalcText(z,false));
 // one table for the two
 var rows=new List<string[]>{
  new[]{"Vara",Vara[x.Vara]+" ("+Day[x.Vara]+")",Vara[z.Vara]+" ("+Day[z.Vara]+")"},
  new[]{"Tithi",x.T+": "+x.TithiFull+", "+Group[x.GroupIdx],z.T+": "+z.TithiFull+", "+Group[z.GroupIdx]},
  new[]{"Nakshatra",IndiaSky.NakLabel(x.N)+", "+Words.Ord(x.Pada)+" pada",IndiaSky.NakLabel(z.N)+", "+Words.Ord(z.Pada)+" pada"},
  new[]{"Yoga",x.Y+" "+Yoga[x.Y-1],z.Y+" "+Yoga[z.Y-1]},
  new[]{"Karana",x.Karana+" ("+x.K+")",z.Karana+" ("+z.K+")"},
  new[]{"Month",MonthText(x),MonthText(z)},
  new[]{"Years","Vikrama "+x.Vs+", Shaka "+(x.Vs-135),"Vikrama "+z.Vs+", Shaka "+(z.Vs-135)}};
 // Each row holds the part name, the birth value and the target value, matching the three headers.
 r.Visual("Five parts: birth and date",()=>IndiaSky.Fit(Vis.Table(new[]{"Part","Birth","On "+tm.Local.ToString("dd.MM.yyyy")},rows),620));

 r.Head("Panchanga of birth","five readings “as the day of birth” and the special combinations");
 // This card appears only when the birth fell before sunrise, so the sunrise vara differs from the
 // calendar weekday.
 if(x.Vara!=x.CivilDow)r.Card("Before sunrise it is still "+Day[x.Vara]+", though by the civil count it is "+Day[x.CivilDow],book.Section("Vara"),Tone.Azure);
 Cards(r,book,x,"Birth");
 r.Head("Day "+tm.Local.ToString("dd.MM.yyyy")+" for an undertaking",Vara[z.Vara]+", "+z.TithiFull+", "+IndiaSky.Nakshatras[z.N]+", yoga "+Yoga[z.Y-1]+", "+z.Karana);
 Cards(r,book,z,"Undertaking");
 return r;}

static string MonthText(Limbs x)=>(x.Adhika?"adhika ":"")+Months[x.Month]+", "+(x.Light?"shukla":"krishna")+"-paksha";

/// <summary>
/// The word "Birth" or "Undertaking" picks which part of each book definition is shown, and only
/// "Birth" adds the special-combinations section card.
/// </summary>
static void Cards(Reading r,Book b,Limbs x,string word){
 bool birth=word=="Birth";
 var ruler=Planets.WeekdayRuler[x.Vara];
 var vd=IndiaSky.Defs(b,"Seven Varas",Planets.Glyph(ruler)+" "+Vara[x.Vara]);
 r.Card("Vara — "+IndiaSky.Term(b,"Seven Varas",Planets.Glyph(ruler)+" "+Vara[x.Vara]),IndiaSky.Part(vd,word),Tone.Gold);
 var td=IndiaSky.Defs(b,"Thirty Tithis",x.TithiKey);
 r.Card("Tithi — "+IndiaSky.Term(b,"Thirty Tithis",x.TithiKey),IndiaSky.Part(td,word),Tone.Azure);
 //nature of the nakshatra from the book's own list
 int nat=NatureOf(x.N);
 var natRow=IndiaSky.Row(b,"Nakshatra — the Mansion of the Moon",NatureWord[nat]);
 // Needs at least four cells, because cells 0, 2 and 3 are read. The match test relies on
 // NatureWord and DayNature sharing one order, so nature index i is also the nature of vara i.
 if(natRow!=null&&natRow.Count>=4){bool with=nat==x.Vara;
  r.Card("Nakshatra — "+IndiaSky.NakLabel(x.N)+": "+natRow[0].Text+", kindred day — "+natRow[2].Text+(with?" (matches the vara)":""),"Good for: "+natRow[3].Text+".",Tone.Azure);}
 var pair=b.Entry("Weekday and Nakshatra",DayCap[x.Vara]+" — "+IndiaSky.Nakshatras[x.N]);
 // A pair entry whose key names Mrityu, Dagdha, Yamaghanta or Utpata is coloured rose. A missing
 // entry passes null for both the entry and its caption.
 r.Card(pair,pair!=null && (pair.Key.Contains("Mrityu")|| pair.Key.Contains("Dagdha")||pair.Key.Contains("Yamaghanta")||pair.Key.Contains("Utpata"))?Tone.Rose:Tone.Azure,pair!=null?"Vara and nakshatra: "+pair.Key:null);
 string yogaKey=x.Y+". "+Yoga[x.Y-1];
 var yd=IndiaSky.Defs(b,"Twenty-Seven Yogas",yogaKey);
 r.Card("Yoga — "+IndiaSky.Term(b,"Twenty-Seven Yogas",yogaKey),IndiaSky.Part(yd,word),BadYoga.ContainsKey(x.Y)?Tone.Rose:Tone.Gold);
 var kd=IndiaSky.Defs(b,"Eleven Karanas",x.Karana);
 r.Card("Karana — "+IndiaSky.Term(b,"Eleven Karanas",x.Karana),IndiaSky.Part(kd,word),x.Karana=="Vishti"?Tone.Rose:Tone.Gold);
 var gd=b.Entry("Weekday and Tithi Group",Planets.Glyph(ruler)+" "+Day[x.Vara]+" — "+Group[x.GroupIdx]);
 r.Card(gd,gd!=null && gd.Key.Contains("Mrityu")?Tone.Rose:Tone.Azure,gd!=null?"Vara and tithi group: "+gd.Key:null);
 // Only entries that Special built with an arrow count as bad here. So rikta, paksha-randhra,
 // Vishti and yoga notes alone do not bring up the section.
 if(birth && (x.Good.Any(s=>s.Contains("siddhi")|| s.Contains("Siddha"))||x.Bad.Any(s=>s.Contains("→"))))
  r.Card("Special Combinations",b.Section("Special Combinations"),Tone.Rose);
 r.Note((x.Good.Count>0?"Good: "+string.Join("; ",x.Good)+". ":"")+(x.Bad.Count>0?"Bad: "+string.Join("; ",x.Bad)+".":""));
}

/// <summary>
/// The birth flag adds the tropical longitudes and the ayanamsa line and enables the
/// printed-panchanga warning.
/// </summary>
static string CalcText(Limbs x,bool birth){
 var m=x.M;var sb=new System.Text.StringBuilder();
 sb.AppendLine(m.ToString());
 sb.AppendLine("sidereal Sun "+IndiaSky.SidText(x.SunSid)+"   sidereal Moon "+IndiaSky.SidText(x.MoonSid));
 if(birth)sb.AppendLine("  (tropical: Sun "+Zodiac.Short(x.SunTrop)+", Moon "+Zodiac.Short(x.MoonTrop)+", ayanamsa "+IndiaSky.Dm(x.Ay)+")");
 // The "+ 360" is shown only when the Moon's sidereal longitude is below the Sun's, which mirrors
 // the wrap that Norm performs.
 sb.AppendLine("elongation Moon − Sun = "+IndiaSky.Num(x.MoonSid,"0.000")+" − "+IndiaSky.Num(x.SunSid,"0.000")+(x.MoonSid<x.SunSid?" + 360":"")+" = "+IndiaSky.Dm(x.Elong)+" = "+IndiaSky.Num(x.Elong,"0.000")+"° (the same in both zodiacs)");
 // Fraction of the current tithi already elapsed. For example, an elongation of 100° in tithi 9
 // gives (100−96)/12, about 33 %.
 double tf=(x.Elong-(x.T-1)*12)/12;
 sb.AppendLine("TITHI    "+IndiaSky.Num(x.Elong,"0.000")+" : 12 = "+IndiaSky.Num(x.Elong/12,"0.000")+" → "+Words.Ord(x.T)+" tithi: "+x.TithiFull);
 sb.AppendLine("         group "+Group[x.GroupIdx]+" ("+GroupMeaning[x.GroupIdx]+"), deity "+x.God+"; "+Math.Round(tf*100)+" % of the tithi passed");
 // Karanas 2–57 show the movable-cycle arithmetic, and the fixed karanas 1 and 58–60 show their
 // name directly.
 sb.AppendLine("KARANA   "+IndiaSky.Num(x.Elong,"0.000")+" : 6 = "+IndiaSky.Num(x.Elong/6,"0.000")+" → "+Words.Ord(x.K)+" half"+(x.K>=2 && x.K<=57?Environment.NewLine+"         ("+x.K+" − 2) mod 7 = "+((x.K-2)%7)+" → "+Words.Ord((x.K-2)%7+1)+" movable: "+x.Karana:Environment.NewLine+"         fixed karana: "+x.Karana));
 sb.AppendLine("NAKSHATRA "+IndiaSky.Num(x.MoonSid,"0.000")+" : 13.333 = "+IndiaSky.Num(x.MoonSid/(360.0/27),"0.000")+" → "+Words.Ord(x.N+1)+": "+IndiaSky.Nakshatras[x.N]+" (lord: "+Planets.Name(IndiaSky.Lord(x.N))+")");
 // Position inside the nakshatra as a 0–1 fraction. Multiplied by 4, it gives the pada shown
 // alongside IndiaSky's value.
 double pf=(x.MoonSid-x.N*(360.0/27))/(360.0/27);
 sb.AppendLine("         pada: "+IndiaSky.Num(pf,"0.000")+" × 4 = "+IndiaSky.Num(pf*4,"0.00")+" → "+Words.Ord(x.Pada)+" pada");
 double yf=(x.Sum-(x.Y-1)*(360.0/27))/(360.0/27);
 sb.AppendLine("YOGA     "+IndiaSky.Num(x.SunSid,"0.000")+" + "+IndiaSky.Num(x.MoonSid,"0.000")+" = "+IndiaSky.Num(x.Sum,"0.000")+" = "+IndiaSky.Dm(x.Sum));
 sb.AppendLine("         "+IndiaSky.Num(x.Sum,"0.000")+" : 13.333 = "+IndiaSky.Num(x.Sum/(360.0/27),"0.000")+" → "+Words.Ord(x.Y)+" yoga: "+Yoga[x.Y-1]+"; "+Math.Round(yf*100)+" % passed");
 if(x.Polar)sb.AppendLine("VARA     the Sun does not rise on this day — vara by the civil count: "+Vara[x.Vara]+", "+Day[x.Vara]);
 else{sb.AppendLine("VARA     "+m.Local.ToString("HH:mm dd.MM.yyyy")+" — by the civil count it is "+Day[x.CivilDow]+";");
  sb.AppendLine("         sunrise "+IndiaSky.Local(x.Sunrise,m).ToString("dd.MM")+" ≈ "+IndiaSky.Hm(x.Sunrise,m)+" local time → "+(x.Vara!=x.CivilDow?"before sunrise still "+Day[x.Vara]+": ":"")+Vara[x.Vara]+", day of "+IndiaSky.OfName(Planets.WeekdayRuler[x.Vara])+", "+DayNature[x.Vara]);}
 var nm=IndiaSky.Local(x.NewMoon,m);
 sb.AppendLine("MONTH    new moon "+nm.ToString("dd.MM.yyyy")+" with the Sun in "+Zodiac.In[Zodiac.Sign(IndiaSky.SunSid(x.NewMoon))]+" → "+(x.Adhika?"adhika (intercalary) ":"")+Months[x.Month]+" (amanta), "+(x.Light?"shukla":"krishna")+"-paksha;");
 sb.AppendLine("         Vikrama Samvat "+x.Vs+", Shaka "+(x.Vs-135)+"; the Moon is "+IndiaSky.Num(x.Jd-x.NewMoon,"0.00")+" days from the new moon");
 sb.AppendLine();
 sb.AppendLine("boundaries of the parts (local time):");
 sb.AppendLine("  "+x.TithiName.PadRight(15)+IndiaSky.DHm(x.TStart,m)+" – "+IndiaSky.DHm(x.TEnd,m));
 // K%60+1 wraps after the 60th karana back to 1. In the same way, (N+1)%27 below wraps to the
 // first nakshatra.
 sb.AppendLine("  "+x.Karana.PadRight(15)+IndiaSky.DHm(x.KStart,m)+" – "+IndiaSky.DHm(x.KEnd,m)+" (then "+KaranaName(x.K%60+1)+")");
 sb.AppendLine("  "+IndiaSky.Nakshatras[x.N].PadRight(15)+IndiaSky.DHm(x.NStart,m)+" – "+IndiaSky.DHm(x.NEnd,m)+" (then "+IndiaSky.Nakshatras[(x.N+1)%27]+")");
 sb.AppendLine("  "+("yoga "+Yoga[x.Y-1]).PadRight(15)+IndiaSky.DHm(x.YStart,m)+" – "+IndiaSky.DHm(x.YEnd,m));
 sb.AppendLine("  "+Day[x.Vara].PadRight(15)+IndiaSky.DHm(x.VaraStart,m)+" – "+IndiaSky.DHm(x.VaraEnd,m)+(x.Polar?" (no sunrise — counted from midnight)":""));
 sb.AppendLine("special combinations:");
 foreach(string s in x.Good)sb.AppendLine("  + "+s);
 foreach(string s in x.Bad)sb.AppendLine("  − "+s);
 // Added only when both a Sarvartha-siddhi and a Mrityu entry are present.
 if(x.Good.Any(s=>s.Contains("Sarvartha")) && x.Bad.Any(s=>s.Contains("Mrityu")))sb.AppendLine("  vara–nakshatra is three times stronger than vara–tithi; Sarvartha-siddhi cancels Mrityu");
 if(birth && x.Vara!=x.CivilDow)sb.AppendLine("a printed panchanga for "+m.Local.ToString("dd.MM.yyyy")+" (by sunrise) will show the vara "+Day[x.CivilDow]+" — one born before sunrise cannot be read from it");
 return sb.ToString().TrimEnd();}

//════════ the wheel ════════
static FrameworkElement DrawWheel(Limbs x,Limbs z){
 var c=Schemes.New(620,650);
 IndiaSky.Halo(c,310,322,300,Schemes.Azure);
 // angle: new moon at top, clockwise to the full moon at the bottom
 Func<double,double> A=e=>-90+e;
 //the thirty tithis, toned by their group (Nanda..Purna)
 for(int i=1;i<=30;i++){int h=(i-1)%15+1;int grp=(h-1)%5;
  Color t=GroupTone[grp];
  // The birth tithi gets alpha 80 in the fill colour. Other bright-half tithis get 34 and
  // dark-half tithis get 18, so the two halves differ in strength.
  IndiaSky.Sector(c,310,322,202,292,A((i-1)*12),A(i*12),IndiaSky.A((byte)(i==x.T?80:i<=15?34:18),t),IndiaSky.A(112,Schemes.Ink),.6);
  // Takes the element that Sector just appended, as a Path, and restyles it with a gold stroke and
  // glow.
  if(i==x.T){var sector=(System.Windows.Shapes.Path)c.Children[c.Children.Count-1];sector.Effect=new System.Windows.Media.Effects.DropShadowEffect{BlurRadius=14,ShadowDepth=0,Color=Schemes.Gold,Opacity=.8};sector.StrokeThickness=2.2;sector.Stroke=new SolidColorBrush(Schemes.Gold);}
  // The target tithi gets an azure outline only when it differs from the birth tithi, so it never
  // overdraws the highlight.
  if(i==z.T && z.T!=x.T)IndiaSky.Sector(c,310,322,202,292,A((i-1)*12),A(i*12),Colors.Transparent,Schemes.Azure,2.2);}
 for(int i=1;i<=30;i++){int h=(i-1)%15+1;double a=A((i-.5)*12);
  string name=i==30?"Amavasya":Tithi[h-1];
  var col=i==x.T?Schemes.Gold:i==z.T?Schemes.Azure:IndiaSky.A(224,Schemes.Ink);
  IndiaSky.Radial(c,310,322,264,a,name,13,col,i==x.T || i==z.T);
  //the number of the tithi within its half
  var q=IndiaSky.At(310,322,214,a);Schemes.T(c,q.X,q.Y-9,(h).ToString(),13,GroupTone[(h-1)%5],true,true);}
 // the ring of the sixty karanas
 for(int i=1;i<=60;i++){
  string kn=KaranaName(i);
  // Vishti is rose, the fixed karanas (1 and 58–60) are gold, and the movable ones are azure. The
  // birth karana is drawn more opaque.
  Color t=kn=="Vishti"?Schemes.Rose:(i==1 || i>=58?Schemes.Gold:Schemes.Azure);
  IndiaSky.Sector(c,310,322,186,200,A((i-1)*6)+.3,A(i*6)-.3,IndiaSky.A((byte)(i==x.K?224:80),t),IndiaSky.A(64,Schemes.Ink),.4);}
 // the new-moon and full-moon lines
 {var n0=IndiaSky.At(310,322,166,A(0));var n1=IndiaSky.At(310,322,296,A(0));Schemes.Line(c,n0.X,n0.Y,n1.X,n1.Y,Schemes.Gold,1.4,false);
 var f0=IndiaSky.At(310,322,166,A(180));var f1=IndiaSky.At(310,322,296,A(180));Schemes.Line(c,f0.X,f0.Y,f1.X,f1.Y,Schemes.Gold,1.4,false);}
 // the elongation arc between the two luminaries
 Arc(c,310,322,172,A(0),A(x.Elong),Schemes.Rose,3);
 // Draws one tick per completed 12° tithi along the arc. The loop stops before the Moon's own
 // position.
 for(double a=12;a<x.Elong;a+=12){var p1=IndiaSky.At(310,322,167,A(a));var p2=IndiaSky.At(310,322,177,A(a));Schemes.Line(c,p1.X,p1.Y,p2.X,p2.Y,Schemes.Rose,1.2,false);}
 var sun=IndiaSky.At(310,322,172,A(0));Schemes.Disk(c,sun.X,sun.Y,12,Schemes.Gold,false);Wheel.Glyph(c,sun,"☉",15,Schemes.Gold,"Sun");
 var moon=IndiaSky.At(310,322,172,A(x.Elong));Schemes.Disk(c,moon.X,moon.Y,12,Schemes.Gold,true);Wheel.Glyph(c,moon,"☽",15,Schemes.Ink,"Moon of birth, elongation "+IndiaSky.Dm(x.Elong));
 //and the date chosen
 var moon2=IndiaSky.At(310,322,172,A(z.Elong));Schemes.Disk(c,moon2.X,moon2.Y,9,Schemes.Azure,false);
 // centre: the five parts of birth
 double ty=230;
 Schemes.T(c,310,ty,Vara[x.Vara]+" · "+Day[x.Vara],16,Schemes.Gold,true,true);
 Schemes.T(c,310,ty+30,x.TithiFull+" · "+Group[x.GroupIdx],15);
 Schemes.T(c,310,ty+56,IndiaSky.Nakshatras[x.N]+", "+Words.Ord(x.Pada)+" pada",15);
 Schemes.T(c,310,ty+82,"yoga "+Yoga[x.Y-1],15,BadYoga.ContainsKey(x.Y)?Schemes.Rose:Schemes.Ink);
 Schemes.T(c,310,ty+108,"karana "+x.Karana,15,x.Karana=="Vishti"?Schemes.Rose:Schemes.Ink);
 Schemes.T(c,310,ty+138,"elongation "+IndiaSky.Dm(x.Elong),13,Schemes.Rose);
 Schemes.T(c,10,4,"top: new moon, bottom: full moon; the bright half on the right",14,Schemes.Dim,false);
 Schemes.Disk(c,18,608,7,Schemes.Gold,false);Schemes.T(c,32,598,"tithi of birth — "+x.TithiFull,14,Schemes.Gold,false);
 Schemes.Disk(c,18,634,7,Schemes.Azure,false);Schemes.T(c,32,624,"on the date — "+z.TithiFull+"; ring of karanas: pink — Vishti",14,Schemes.Azure,false);
 return c;}

static void Arc(Canvas c,double cx,double cy,double r,double a1,double a2,Color tone,double thick){
 // Spans under 0.2° are skipped, because an ArcSegment whose endpoints nearly coincide draws
 // nothing useful.
 if(a2-a1<.2)return;
 var p=IndiaSky.At(cx,cy,r,a1);var q=IndiaSky.At(cx,cy,r,a2);
 var fig=new PathFigure{StartPoint=p};
 // The large-arc flag is set when the span exceeds 180°, and the sweep is clockwise to match the
 // wheel's direction.
 fig.Segments.Add(new ArcSegment(q,new Size(r,r),0,a2-a1>180,SweepDirection.Clockwise,true));
 var geo=new PathGeometry();geo.Figures.Add(fig);
 c.Children.Add(new System.Windows.Shapes.Path{Data=geo,Stroke=new SolidColorBrush(tone),StrokeThickness=thick});}
}}
