using System;using System.Collections.Generic;using System.Linq;using System.Text;using System.Windows;using System.Windows.Controls;using System.Windows.Media;
using Astrograph.Controls;
using Astrograph.Core;
namespace Astrograph.Systems{
/// <summary>Zi Wei Dou Shu, the purple star destiny — a Chinese destiny map, not an astrological natal chart. The chart is computed from true solar time and the lunar calendar (<see cref="China"/>): the stems of the palaces, the twelve palaces against the course, the bureau, the fourteen main stars, four auxiliary stars, the four transformations of the year, the empty palaces and the limits of ten years. Besides the calculation: the cards of the palaces, the stars, the pairs and the transformations from the book, the tables of the decades and of the palaces, and the drawn board.</summary>
public sealed class ZiWei:NumSystem{
public override int BookNo{get{return 13;}}public override string Name{get{return "Zi Wei Dou Shu";}}public override string Icon{get{return "";}}
public override Field[] Fields{get{return new Field[]{Field.Date,Field.Time,Field.Place,Field.Lat,Field.Lon,Field.Zone,Field.Sex,Field.Target};}}
static readonly string[] Han={"紫微","天机","太阳","武曲","天同","廉贞","天府","太阴","贪狼","巨门","天相","天梁","七杀","破军","文昌","文曲","左辅","右弼"};
static readonly string[] Pinyin={"Zi-wei","Tian-ji","Tai-yang","Wu-qu","Tian-tong","Lian-zhen","Tian-fu","Tai-yin","Tan-lang","Ju-men","Tian-xiang","Tian-liang","Qi-sha","Po-jun","Wen-chang","Wen-qu","Zuo-fu","You-bi"};
static readonly string[] Role={"the Emperor","the Sage","the Sun","the Treasurer-Warrior","the Child of Fortune","the Prisoner and Passion","the Treasury","the Moon","the Greedy Wolf","the Great Gate","the Minister with the Seal","the Elder Protector","the General","the Destroyer","Flourishing of Letters","Curve of Letters","Left Helper","Right Helper"};
// The offsets of the fourteen main stars: the first six from Zi-wei, the other eight from Tian-fu.
static readonly int[] Offset={0,-1,-3,-4,-5,-8,0,1,2,3,4,5,6,10};
// The twelve palaces from Destiny, against the course of the branches:
static readonly string[] PalHan={"命宫","兄弟宫","夫妻宫","子女宫","财帛宫","疾厄宫","迁移宫","交友宫","官禄宫","田宅宫","福德宫","父母宫"};
static readonly string[] PalName={"Destiny","Siblings","Spouse","Children","Wealth","Health","Travel (the outer world)","Friends (servants)","Career","Home and Property","Happiness (spirit)","Parents"};
static readonly string[] PalShort={"Destiny","Siblings","Spouse","Children","Wealth","Health","Travel","Friends","Career","Home","Happiness","Parents"};
static readonly string[] PalIn={null,"in Siblings","in Spouse","in Children","in Wealth","in Health","in Travel","in Friends","in Career","in Home","in Happiness","in Parents"};
static readonly string[] PalEmpty={"Destiny empty","Siblings empty","Spouse empty","Children empty","Wealth empty","Health empty","Travel empty","Friends empty","Career empty","Home empty","Happiness empty","Parents empty"};
// The four transformations of the year: 禄 Prosperity, 权 Power, 科 Fame, 忌 Obstacle — and on which star (index into Han).
static readonly int[,] Hua={{5,13,3,2},{1,11,0,7},{4,1,14,5},{7,4,1,9},{8,7,17,1},{3,8,11,15},{2,3,7,4},{9,2,15,14},{11,0,16,3},{13,9,7,8}};
static readonly string[] HuaHan={"化禄","化权","化科","化忌"};
static readonly string[] HuaShort={"禄","权","科","忌"};
static readonly string[] HuaName={"Prosperity","Power","Fame","Obstacle"};
// The thirty 纳音, one for each two of the sixty stem-branch pairs.
static readonly string[] Nayin={"海中金 Metal in the Sea","炉中火 Fire in the Furnace","大林木 Wood of the Great Forest","路旁土 Earth by the Road","剑锋金 Metal of the Sword's Edge","山头火 Fire on the Mountain Top","涧下水 Water in the Mountain Stream","城头土 Earth of the City Wall","白蜡金 Metal of White Wax","杨柳木 Wood of the Willow","泉中水 Water in the Spring","屋上土 Earth on the Roof","霹雳火 Fire of Lightning","松柏木 Wood of Pine and Cypress","长流水 Water of the Long Stream","沙中金 Metal in the Sand","山下火 Fire under the Mountain","平地木 Wood of the Plain","壁上土 Earth on the Wall","金箔金 Metal of Gold Leaf","覆灯火 Fire of the Lamp","天河水 Water of the Heavenly River","大驿土 Earth of the Great Road","钗钏金 Metal of Hairpins and Bracelets","桑柘木 Wood of the Mulberry","大溪水 Water of the Great Torrent","沙中土 Earth in the Sand","天上火 Fire in the Sky","石榴木 Wood of the Pomegranate","大海水 Water of the Great Sea"};
static readonly string[] BureauPhase={"","Wood","Metal","Water","Fire","Earth"};
static readonly int[] BureauNumber={0,3,4,2,6,5}; // the bureau by its key 1..5: Wood 3, Metal 4, Water 2, Fire 6, Earth 5
static readonly string[] BureauHan={"","木三局","金四局","水二局","火六局","土五局"};
// The board: row and column of the cell of each branch (4x4 cells around the central square, 556x836).
static readonly int[,] Board={{3,2},{3,1},{3,0},{2,0},{1,0},{0,0},{0,1},{0,2},{0,3},{1,3},{2,3},{3,3}};
static int M12(int a){return China.Mod(a,12);}
static string Br(int b){return "子丑寅卯辰巳午未申酉戌亥"[M12(b)].ToString();}
static string Stem(int s){return "甲乙丙丁戊己庚辛壬癸"[s].ToString();}
sealed class Map{
 public int Year,YStem,YBranch,Month,Day,Hour;public LunarDate Lunar;public bool Male;
 public int[] Pos=new int[18];            // the branch index of each star (0–13 main, 14–17 auxiliary: 文昌 文曲 左辅 右弼)
 public int[] PalaceOfBranch=new int[12]; // palace 0–11 by the branch index
 public int[] StemOfBranch=new int[12];   // the stem of each branch
 public bool Forward;public int Ming,Shen;public int Bureau,BureauKey;
 public int[] HuaOf={-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1,-1};
 public int Zw,Tf; // the branches of Zi-wei and Tian-fu
 /// <summary>
 /// The palaces run against the course, so palace p sits p branches before the Destiny branch.
 /// </summary>
 public int BranchOf(int palace){return M12(Ming-palace);}
 public List<int> Main(int branch){var l=new List<int>();for(int s=0;s<14;s++)if(Pos[s]==branch)l.Add(s);return l;}
 public List<int> Aux(int branch){var l=new List<int>();for(int s=14;s<18;s++)if(Pos[s]==branch)l.Add(s);return l;}
 /// <summary>
 /// k counts whole decades from the first, which starts in the Destiny palace.
 /// </summary>
 public int DecadeBranch(int k){return M12(Ming+(Forward?k:-k));}} // the branch of the limit in k ten-year periods
static Map Build(int year,int month,int day,int hour,bool male,LunarDate ld){
 var m=new Map{Year=year,Month=month,Day=day,Hour=hour,Male=male,Lunar=ld};
 m.YStem=China.Mod(year-4,10);m.YBranch=M12(year-4);
 // Destiny counts from 寅 forward by the month and back by the hour; Body counts forward by both.
 // Month 1, hour 1 (子) puts both in 寅 (2).
 m.Ming=M12(2+(month-1)-(hour-1));m.Shen=M12(2+(month-1)+(hour-1));
 for(int p=0;p<12;p++)m.PalaceOfBranch[m.BranchOf(p)]=p;
 // Stem of 寅 from the year stem: 甲 (0) gives 2, 丙. The stem then advances one step per branch from
 // 寅, so 丑 and 子 get the last two of the cycle.
 int stem0=(2*m.YStem+2)%10; // by the year stem: 寅 takes 丙, 戊, 庚, 壬 or 甲, then along the branches
 for(int b=0;b<12;b++)m.StemOfBranch[b]=(stem0+M12(b-2))%10;
 // The bureau key (1..5) from the stem and branch of the destiny palace.
 int si=m.StemOfBranch[m.Ming],bi=m.Ming;int s=si/2+1+(bi%6)/2+1;if(s>5)s-= 5;
 m.BureauKey=s;m.Bureau=BureauNumber[s];
 // The main stars: Zi-wei by the bureau and the day.
 int B=m.Bureau;int x=(B-day%B)%B;int q=(day+x)/B;int a=M12(2+q-1);
 // With x = 5 (odd) the example goes back from 辰 to 亥 (11). When the day divides evenly, x is 0
 // and Zi-wei stays on a.
 m.Zw=x%2==1?M12(a-x):M12(a+x); // odd — back x, even — forward x
 // Tian-fu mirrors Zi-wei so that the two always sum to 4 mod 12. Zi-wei in 亥 (11) puts Tian-fu in
 // 巳 (5), and both sit in 寅 or 申 when they coincide.
 m.Tf=M12(4-m.Zw);
 // The first six stars count from Zi-wei and the remaining eight from Tian-fu, each shifted by its
 // entry in Offset.
 for(int s2=0;s2<14;s2++)m.Pos[s2]=M12((s2<6?m.Zw:m.Tf)+Offset[s2]);
 // The auxiliary stars: 文昌 文曲 by the hour, 左辅 右弼 by the month, from 戌 and 辰.
 m.Pos[14]=M12(10-(hour-1));m.Pos[15]=M12(4+(hour-1));m.Pos[16]=M12(4+(month-1));m.Pos[17]=M12(10-(month-1));
 // HuaOf is indexed by star and holds the transformation 0..3, or −1 when the star has none this
 // year.
 for(int k=0;k<4;k++)m.HuaOf[Hua[m.YStem,k]]=k;
 // Yang stems are the even indices. The decades run forward exactly when the sex and the stem
 // polarity agree.
 bool yang=m.YStem%2==0;m.Forward=male==yang; // the limits: a man of a yang stem and a woman of a yin stem go forward
 return m;}
public override Reading Compute(Profile p){
 var b=Book;var moment=p.NeedBirth();
 // From 23 o'clock, the hour 子, the lunar day already counts as the next.
 var sol=moment.TrueSolar;double hh=sol.TimeOfDay.TotalHours;DateTime day=sol.Date;if(hh>=23)day=day.AddDays(1);int hb=China.HourBranch(hh);
 // In a leap month, days 16 and later belong to the following month; month%12+1 wraps a leap
 // twelfth month to 1.
 var ld=China.Lunar(day,China.ChinaZone(day.Year));int month=ld.Month;if(ld.Leap&&ld.Day>15)month=month%12+1;
 var map=Build(ld.Year,month,ld.Day,hb+1,p.Male,ld);
 // The date from the field “For the date” (empty — today).
 DateTime td=p.TargetDate();if(p.Text(Field.Target.Key).Length>0&&!p.Date(Field.Target.Key).HasValue)throw new NeedInput("Could not read the date in the field “For the date”. Write DD.MM.YYYY or leave it empty — today will be used.");
 if(td<moment.Local.Date)throw new NeedInput("The date in the field “For the date” is earlier than the birth. Give a date after the birth or leave the field empty.");
 // The age is counted in the Chinese way, where the lunar birth year is age 1. curK is −1 before
 // the age equal to the bureau. Example: bureau 6 and age 25 give (25−6)/10 = 1, the limit 16–25.
 var tl=China.Lunar(td,China.ChinaZone(td.Year));int age=tl.Year-map.Year+1,curK=age>=map.Bureau?(age-map.Bureau)/10:-1;
 string yin=map.YStem%2==0?"yang":"yin";
 var r=new Reading();
 // The summary tiles.
 r.Tiles(new[]{new Tile("Lunar date","month "+map.Month+", day "+map.Day,"year "+China.GanZhi(China.Index(map.YStem,map.YBranch))+", hour "+Br(hb)),
         new Tile("Destiny palace",Stem(map.StemOfBranch[map.Ming])+Br(map.Ming),StarList(map.Main(map.Ming),"empty")),
         new Tile("Bureau",BureauPhase[map.BureauKey]+" "+map.Bureau,BureauHan[map.BureauKey]),
         new Tile("Limit on the date",curK<0?"before age "+map.Bureau:(map.Bureau+10*curK)+"–"+(map.Bureau+10*curK+9),curK<0?"the first limit has not begun yet":PalShort[map.PalaceOfBranch[map.DecadeBranch(curK)]]+", "+Br(map.DecadeBranch(curK)))});
 string head=moment.Local.ToString("dd.MM.yyyy HH:mm")+(string.IsNullOrEmpty(moment.Place)?"":", "+moment.Place);
 r.Portrait("Zi Wei chart",()=>DrawBoard(map,head,curK,age));
 // Calculation.
 var cb=new StringBuilder();
 cb.AppendLine("Step 1. Birth: "+moment+" = "+moment.Utc.ToString("dd.MM.yyyy HH:mm")+" UT");
 cb.AppendLine("  true solar time "+sol.ToString("dd.MM.yyyy HH:mm")+" → hour "+Br(hb)+", h = "+map.Hour+(hh>=23?"; the hour 子 already belongs to the new day, "+day.ToString("dd.MM.yyyy"):""));
 cb.AppendLine("  Lunar calendar: the month began with the new moon of "+Ephemeris.FromJD(ld.MonthStartJd+China.ChinaZone(day.Year)/24.0).ToString("dd.MM.yyyy")+(ld.Leap?" (leap "+Words.Ord(ld.Month)+" month)":"")+"; "+day.ToString("dd.MM.yyyy")+" is the "+Words.Ord(ld.Day)+" day of the "+Words.Ord(ld.Month)+" month.");
 if(ld.Leap)cb.AppendLine("  Leap month: "+(ld.Day<=15?"the first 15 days count as the "+Words.Ord(ld.Month)+" month":"from the 16th day — the next, "+Words.Ord(month)+" month"));
 cb.AppendLine("  Year "+map.Year+": ("+map.Year+" − 4) mod 10 = "+map.YStem+" → "+Stem(map.YStem)+"; ("+map.Year+" − 4) mod 12 = "+map.YBranch+" → "+Br(map.YBranch)+". Year "+Stem(map.YStem)+Br(map.YBranch)+", "+yin+" stem.");
 cb.AppendLine("  m = "+map.Month+", d = "+map.Day+", h = "+map.Hour+". "+(map.Male?"Man.":"Woman."));
 cb.AppendLine("Step 2. Destiny = (2 + "+(map.Month-1)+" − "+(map.Hour-1)+") mod 12 = "+map.Ming+" → "+Br(map.Ming)+". Body = (2 + "+(map.Month-1)+" + "+(map.Hour-1)+") mod 12 = "+map.Shen+" → "+Br(map.Shen)+".");
 cb.AppendLine("Step 3. Palaces against the course from "+Br(map.Ming)+": "+string.Join(", ",Enumerable.Range(0,12).Select(i=>Br(map.BranchOf(i))+" "+PalShort[i]))+".");
 cb.AppendLine("Step 4. Year "+Stem(map.YStem)+" → 寅 has the stem "+Stem(map.StemOfBranch[2])+": "+string.Join(" ",Enumerable.Range(0,12).Select(i=>Br(2+i)+Stem(map.StemOfBranch[M12(2+i)])))+". Destiny palace — "+Stem(map.StemOfBranch[map.Ming])+Br(map.Ming)+".");
 // Each nayin covers two consecutive pairs of the sixty, hence the cycle index is divided by 2.
 int mingStem=map.StemOfBranch[map.Ming],stemNo=mingStem/2+1,branchNo=map.Ming %6/2+1;cb.AppendLine("Step 5. "+Stem(mingStem)+" = "+stemNo+", "+Br(map.Ming)+" = "+branchNo+", sum "+(stemNo+branchNo)+(stemNo+branchNo>5?" − 5 = "+(stemNo+branchNo-5):"")+" → "+BureauPhase[map.BureauKey]+" ("+Nayin[China.Index(mingStem,map.Ming)/2]+"). Bureau "+map.Bureau+".");
 int B=map.Bureau,x=(B-map.Day%B)%B,q=(map.Day+x)/B,reached=M12(2+q-1);
 if(x==0)cb.AppendLine("Step 6. d = "+map.Day+", B = "+B+": "+map.Day+" is divisible by "+B+", q = "+q+". From 寅 "+Words.Count(q,"step",null)+": → "+Br(reached)+". 紫微 in "+Br(map.Zw)+".");
 else cb.AppendLine("Step 6. d = "+map.Day+", B = "+B+": not divisible, x = "+x+", ("+map.Day+" + "+x+") / "+B+" = "+q+" = q.\n  From 寅 "+Words.Count(q,"step",null)+": → "+Br(reached)+". x = "+x+(x%2==1?" is odd → back":" is even → forward")+" by "+x+": 紫微 in "+Br(map.Zw)+".");
 cb.AppendLine("Step 7. 天府 = (4 − "+map.Zw+") mod 12 = "+map.Tf+" → "+Br(map.Tf)+".");
 cb.AppendLine("Step 8. "+string.Join(", ",Enumerable.Range(0,6).Select(s=>Han[s]+" "+Br(map.Pos[s])))+".");
 cb.AppendLine("Step 9. "+string.Join(", ",Enumerable.Range(6,8).Select(s=>Han[s]+" "+Br(map.Pos[s])))+".");
 cb.AppendLine("Step 10. 文昌 = (10 − "+(map.Hour-1)+") → "+Br(map.Pos[14])+"; 文曲 = (4 + "+(map.Hour-1)+") → "+Br(map.Pos[15])+"; 左辅 = (4 + "+(map.Month-1)+") → "+Br(map.Pos[16])+"; 右弼 = (10 − "+(map.Month-1)+") → "+Br(map.Pos[17])+".");
 cb.AppendLine("Step 11. Stem "+Stem(map.YStem)+": "+string.Join(", ",Enumerable.Range(0,4).Select(k=>{int s=Hua[map.YStem,k];return Han[s]+" "+HuaShort[k]+" ("+Br(map.Pos[s])+", "+PalShort[map.PalaceOfBranch[map.Pos[s]]]+")";}))+".");
 // An empty palace borrows from the opposite branch, six steps away; Br wraps br+6 itself.
 var empty=new List<string>();for(int pi=0;pi<12;pi++){int br=map.BranchOf(pi);if(map.Main(br).Count==0)empty.Add(Br(br)+" ("+PalShort[pi]+") — borrows from "+Br(br+6)+" "+StarList(map.Main(M12(br+6)),"empty"));}
 cb.AppendLine("Step 12. "+(empty.Count==0?"There are no empty palaces.":"Empty: "+string.Join(";\n  ",empty)+"."));
 cb.AppendLine("Step 13. "+(map.Male?"Man":"Woman")+", "+yin+" stem → the limits go "+(map.Forward?"forward":"backward")+", the first from age "+map.Bureau+" in "+Br(map.Ming)+".");
 cb.AppendLine("For the date "+td.ToString("dd.MM.yyyy")+": lunar year "+tl.Year+", Chinese age "+tl.Year+" − "+map.Year+" + 1 = "+age+(curK<0?" — the first limit is still ahead.":" → limit "+(map.Bureau+10*curK)+"–"+(map.Bureau+10*curK+9)+" in "+Br(map.DecadeBranch(curK))+"."));
 r.Calc("Calculation",cb.ToString());
 // The chart by palaces.
 var done=new HashSet<int>();
 for(int pi=0;pi<12;pi++){
  // A palace with no main star is read through the main stars of the opposite branch, so stars may
  // come from another cell.
  int br=map.BranchOf(pi);var main=map.Main(br);var aux=map.Aux(br);bool borrowed=main.Count==0;var stars=borrowed?map.Main(M12(br+6)):main;
  var title=PalHan[pi]+" "+PalName[pi]+" — "+Stem(map.StemOfBranch[br])+Br(br);
  var desc=(borrowed?"empty, borrows from "+Br(br+6)+": "+StarList(stars,"—"):StarList(main,""))+(aux.Count>0?"; "+StarList(aux,""):"")+(br==map.Shen?"; the Body 身 is here":"");
  r.Head(title,desc);
  r.Card(b.Entry("Twelve Palaces",PalHan[pi]),Tone.Gold,PalHan[pi]+" "+PalName[pi]+" — meaning of the palace");
  if(borrowed)r.Card(SinoKit.Key(b,"Empty Palace",PalEmpty[pi]),Tone.Rose);
  string mark=borrowed?" (borrowed from "+Br(br+6)+", read in a muted way)":"";
  foreach(int ss in stars){
   string starHead=Han[ss]+" ";
   if(pi==0){r.Card(Han[ss]+" "+Pinyin[ss]+" — "+Role[ss]+": nature",SinoKit.Para(b,starHead,"Nature."),Tone.Azure);r.Card(Han[ss]+" "+Pinyin[ss]+" in the Destiny palace"+mark,SinoKit.Para(b,starHead,"In the Destiny palace."),Tone.Gold);}
   else r.Card(b.Entry(starHead,PalIn[pi]),Tone.Azure,Han[ss]+" "+Pinyin[ss]+" "+PalIn[pi]+mark);
   if(map.HuaOf[ss]>=0)HuaCard(r,b,map,ss,pi,borrowed?" (reflected from "+Br(br+6)+")":"");}
  // Star indices are below 14, so stars[0]*32+stars[1] gives each ordered pair its own key. The
  // general pair card appears once per chart and only for palaces that hold the pair themselves.
  // The per-palace pair card is added every time.
  if(stars.Count==2){string pair=Han[stars[0]]+" "+Han[stars[1]];int key=stars[0]*32+stars[1];
   if(!borrowed&&done.Add(key))r.Card(SinoKit.Key(b,"Pairs of Main Stars",pair),Tone.Gold);
   var pe=SinoKit.Find(b,"Twenty-Four Pairs",pair+" —",PalHan[pi]);r.Card(pe,Tone.Gold,"Pair "+pair+" in the "+PalShort[pi]+" palace"+mark);}
  foreach(int s2 in aux){r.Card(SinoKit.Find(b,"Four Auxiliary Stars in the Twelve",Han[s2],PalHan[pi]),Tone.Rose,Han[s2]+" "+Pinyin[s2]+" in the "+PalShort[pi]+" palace");
   if(map.HuaOf[s2]>=0)HuaCard(r,b,map,s2,pi,"");}
  if(br==map.Shen)r.Card("Body palace 身 — "+PalShort[pi]+(pi==0?" (coincides with Destiny)":""),SinoKit.Para(b,"Twelve Palaces","Besides the twelve"),Tone.Rose);}
 // The four transformations of the year.
 r.Head("Four transformations of the year "+Stem(map.YStem),"four hands of destiny: where life gives, strengthens, adorns and binds");
 for(int k=0;k<4;k++){int s=Hua[map.YStem,k];int pi=map.PalaceOfBranch[map.Pos[s]];
  r.Card(SinoKit.Key(b,"Four Transformations",HuaHan[k]),k==3?Tone.Rose:Tone.Gold,HuaHan[k]+" "+HuaName[k]+" — on "+Han[s]+" "+Pinyin[s]+", the "+PalShort[pi]+" palace");
  r.Card(SinoKit.Find(b,"Forty Combinations","Year with the stem "+Stem(map.YStem),Han[s]+" "+HuaHan[k]),Tone.Azure,Han[s]+" "+Pinyin[s]+" + "+HuaHan[k]+" "+HuaName[k]);}
 // The four auxiliary stars.
 r.Head("Four auxiliary stars","the literary ones by the hour, the helpers by the month");
 for(int s=14;s<18;s++)r.Card(SinoKit.Key(b,"Four Auxiliary Stars",Han[s]),Tone.Rose,Han[s]+" "+Pinyin[s]+" — "+Role[s]+" · in "+Br(map.Pos[s])+", "+PalShort[map.PalaceOfBranch[map.Pos[s]]]);
 // The great limits.
 r.Head("Great limits 大限","ten years each; "+(map.Forward?"forward":"backward")+" from the Destiny palace, the first from age "+map.Bureau);
 if(curK>=0){int br=map.DecadeBranch(curK);int pi=map.PalaceOfBranch[br];r.Card("Now (age "+age+" by the Chinese count): "+(map.Bureau+10*curK)+"–"+(map.Bureau+10*curK+9)+", "+Br(br)+" — "+PalShort[pi]+" ("+CellStars(map,br)+")",b.Section("How to Read the Decades"),Tone.Gold);}
 else r.Card("Before the first limit (age "+age+" by the Chinese count)",b.Section("How to Read the Decades"),Tone.Gold);
 // The years are birth year + age − 1, matching the count in which the birth year is age 1.
 var dec=new List<string[]>();for(int k=0;k<10;k++){int a=map.Bureau+10*k,br=map.DecadeBranch(k),pi=map.PalaceOfBranch[br];
  dec.Add(new[]{a+"–"+(a+9)+(k==curK?" ◀":""),(map.Year+a-1)+"–"+(map.Year+a+8),Br(br),PalHan[pi]+" "+PalShort[pi],CellStars(map,br)});}
 r.Visual("Decades",()=>Vis.Table(new[]{"Age","Years","Branch","Palace","Stars"},dec));
 // The palaces and the stars.
 var rows=new List<string[]>();
 for(int pi=0;pi<12;pi++){int br=map.BranchOf(pi);var hua=new List<string>();for(int s=0;s<18;s++)if(map.Pos[s]==br&&map.HuaOf[s]>=0)hua.Add(Han[s]+" "+HuaShort[map.HuaOf[s]]);
  rows.Add(new[]{PalHan[pi]+" "+PalShort[pi]+(br==map.Shen?" 身":""),Stem(map.StemOfBranch[br])+Br(br),CellStars(map,br),StarList(map.Aux(br),"—"),hua.Count==0?"—":string.Join(" ",hua)});}
 r.Visual("Palaces and stars",()=>Vis.Table(new[]{"Palace","Place","Main stars","Auxiliary","Transformations"},rows));
 return r;}
// A card of one star in its transformation in its palace: 化禄 化权 化科 化忌.
static void HuaCard(Reading r,Book b,Map map,int s,int pi,string mark){int k=map.HuaOf[s];
 r.Card(SinoKit.Key(b,"Four Transformations in the Twelve Palaces",HuaHan[k]+" in the palace "+PalHan[pi]),k==3?Tone.Rose:Tone.Gold,Han[s]+" "+HuaHan[k]+" "+HuaName[k]+" in the "+PalShort[pi]+" palace"+mark);}
// The names of the stars; in the table an empty palace refers to the stars of the opposite one.
static string StarList(List<int> stars,string none){return stars.Count==0?none:string.Join(" ",stars.Select(s=>Han[s]));}
static string CellStars(Map map,int br){var main=map.Main(br);return main.Count>0?StarList(main,""):"empty → "+StarList(map.Main(M12(br+6)),"—");}
// Drawing — a cell per branch with its palace, stars, stem and branch and its ten-year limit; the central square with the title, the year, the month, the day, the hour, the sex, the bureau, the Destiny and Body palaces and the limit.
static Color Gold{get{return Schemes.Gold;}}static Color Azure{get{return Schemes.Azure;}}static Color Rose{get{return Schemes.Rose;}}static Color Ink{get{return Schemes.Ink;}}static Color Dim{get{return Schemes.Dim;}}
static FrameworkElement DrawBoard(Map map,string title,int curK,int age){
 const double w=556,h=836;var c=Schemes.New(w,h);
 SinoKit.Halo(c,w/2,h/2,w*0.50,Gold,28);
 int lb=curK>=0?map.DecadeBranch(curK):-1;
 // The loop variable here is a branch, used to look up its board cell; the local named palace
 // holds the palace that sits on it. Cells step 134 by 204 from a 10-pixel margin.
 for(int br=0;br<12;br++){int row=Board[br,0],col=Board[br,1];double x0=10+col*134,y0=10+row*204;int palace=map.PalaceOfBranch[br];bool destiny=br==map.Ming,limit=br==lb;
  // Alpha of fill and stroke: Destiny strongest, then the current limit, then the rest.
  SinoKit.Cell(c,x0+3,y0+3,128,198,destiny?Gold:Azure,destiny?(byte)70:limit?(byte)48:(byte)26,destiny?(byte)255:limit?(byte)208:(byte)85,destiny||limit?1.8:1,destiny,8);
  SinoKit.Text(c,x0+11,y0+8,PalShort[palace],15,destiny?Gold:Ink,0,true);
  SinoKit.Text(c,x0+11,y0+29,PalHan[palace],12,Dim);
  if(br==map.Shen)SinoKit.Text(c,x0+134-11,y0+7,"身",18,Rose,2,true);
  var main=map.Main(br);
  double y=y0+50;
  if(main.Count==0){SinoKit.Text(c,x0+11,y+2,"empty",14,Dim);SinoKit.Text(c,x0+11,y+26,"← "+StarList(map.Main(M12(br+6)),"—"),17,Dim,0,false,176);SinoKit.Text(c,x0+11,y+50,"from "+Br(M12(br+6)),12,Dim,0,false,176);}
  foreach(int s in main){SinoKit.Text(c,x0+11,y-3,Han[s],23,Ink);if(map.HuaOf[s]>=0)HuaBadge(c,x0+134-36,y+2,map.HuaOf[s]);SinoKit.Text(c,x0+12,y+27,Pinyin[s],12,Dim);y+=48;}
  double ax=x0+11,ay=y0+204-58;                              // the auxiliary stars along the bottom
  foreach(int s in map.Aux(br)){SinoKit.Text(c,ax,ay,Han[s],16,Gold);ax+=SinoKit.Width(Han[s],16,false)+2;if(map.HuaOf[s]>=0){HuaBadge(c,ax,ay+1,map.HuaOf[s]);ax+=24;}ax+=8;}
  SinoKit.Text(c,x0+11,y0+204-31,Stem(map.StemOfBranch[br])+Br(br),15,destiny?Gold:Dim,0,true);
  // The number of decades from Destiny to this branch in the running direction. Its start age is
  // bureau + 10·decades, so Destiny always shows the first limit.
  int decades=map.Forward?M12(br-map.Ming):M12(map.Ming-br);            // the limit of each palace: the decade branch wears this palace
  SinoKit.Text(c,x0+134-11,y0+204-29,(map.Bureau+10*decades)+"–"+(map.Bureau+10*decades+9),13,limit?Azure:Dim,2,limit);}
 // The central square with the data of the chart.
 double hx=144,hy=214,hs=w-2*hx;
 SinoKit.Cell(c,hx+8,hy+8,hs-16,h-2*hy-16,Gold,16,64,1,false,14);
 double cx=hx+hs/2;
 SinoKit.Text(c,cx,hy+28,"紫微斗数",30,Gold,1,true);
 SinoKit.Text(c,cx,hy+76,title,13,Ink,1,false,208);
 SinoKit.Text(c,cx,hy+104,"year "+Stem(map.YStem)+Br(map.YBranch)+" · "+Words.Ord(map.Month)+" month",14,Ink,1);
 // Hour is 1-based (子 = 1), so the branch is Hour−1.
 SinoKit.Text(c,cx,hy+126,Words.Ord(map.Day)+" day · hour "+Br(map.Hour-1)+" (h = "+map.Hour+")",14,Ink,1);
 SinoKit.Text(c,cx,hy+150,(map.Male?"man":"woman")+", "+(map.YStem%2==0?"yang":"yin")+" stem",13,Dim,1);
 SinoKit.Text(c,cx,hy+186,"Bureau "+BureauPhase[map.BureauKey]+" "+map.Bureau,17,Gold,1,true);SinoKit.Text(c,cx,hy+210,BureauHan[map.BureauKey],14,Gold,1,false,192);
 SinoKit.Text(c,cx,hy+240,"命 in "+Br(map.Ming)+" · 身 in "+Br(map.Shen),16,Rose,1);
 SinoKit.Text(c,cx,hy+270,"limits "+(map.Forward?"forward":"backward")+" from age "+map.Bureau,13,Dim,1);
 SinoKit.Text(c,cx,hy+292,curK<0?"now age "+age+": before the first limit":"now age "+age+": "+(map.Bureau+10*curK)+"–"+(map.Bureau+10*curK+9)+" in "+Br(lb),13,Azure,1,true);
 // The four badges are spaced 62 apart and centred on cx. Each shows the star that this year's
 // stem transforms.
 for(int k=0;k<4;k++){double kx=cx-122+k*62,ky=hy+322;HuaBadge(c,kx,ky,k);SinoKit.Text(c,kx+25,ky-1,Han[Hua[map.YStem,k]],14,Ink);}
 SinoKit.Text(c,cx,hy+354,"禄 Prosperity · 权 Power",12,Dim,1);
 SinoKit.Text(c,cx,hy+372,"科 Fame · 忌 Obstacle",12,Dim,1);
 return c;}
// A transformation badge: 禄 gold, 权 and 科 azure, 忌 rose.
static void HuaBadge(Canvas c,double x,double y,int k){Color col=k==3?Rose:k==0?Gold:Azure;SinoKit.Cell(c,x,y,21,21,col,64,224,1.1,false,4);SinoKit.Text(c,x+10.5,y+1,HuaShort[k],13,col,1,true);}
}
}
