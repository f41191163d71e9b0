/*
 * Defines the records exchanged as XML files in a per-user application-data folder: user Settings,
 * a Snapshot of scan results and printer and autopilot state, and printer commands and supply
 * requests. Files writes each record to a unique temporary file and moves it over the target, and
 * reads with sharing flags so the file can be replaced while it is open. Static rule classes hold
 * the limits and checks applied to these records. Settings.Validate clamps loaded values, and
 * FleetJumpProgress needs the call order Requested, then Observe until it returns true, then
 * Released.
 */
using System.Globalization;
using System.IO;
using System.Xml.Serialization;
using VRageMath;
namespace OreScope;

/// <summary>
/// Public fields let XmlSerializer round-trip every value. Validate covers only some of them; for
/// example, HighlightTypes and DockConnectors are left as read.
/// </summary>
public sealed class Settings
{
	public long RemoteControllerId;
	public string RemoteControllerWorld="";
	public bool Enabled=true;
	public double MinimumBatteryPercent=15;
	public double MinimumHydrogenPercent=85;
	public bool MiningVeinsOnly=true;public bool MiningAllowUncovered;public bool MiningAutoDock;public List<DockConnectorChoice> DockConnectors=new();public List<long> FleetMembers=new();public string FleetWorld="";public double FleetGap=50;public FleetPattern FleetPattern;
	public int OreCalculatorColumns;public int InventoryCategoryMask=InventoryFilterRules.All;
	public long PrinterRemoteId;public long PrinterProjectorId;public long PrinterWallId;public string PrinterWorld="";public PrinterBackend PrinterBackend;public long PrinterProgramId;public double PrinterFeed=.2;public int MaxAsteroids;public double RadiusMeters=5000;public double BudgetMilliseconds=2;public int ScanLod=2;public bool EspEnabled=true;public bool EspOreMarkers;public bool ShowResources;public bool HighlightBlocks;public bool HighlightOwn=true;public bool HighlightEnemies;public bool HighlightNeutral;public bool ShipsEnabled=true;public bool AreaWelding;public bool AreaWeldProjections;public bool AutoAreaWelding;public bool HighlightUnfinishedOnly;public string AreaWeldSupplyReset="";public bool AreaWeldSupply;public bool RefillTurrets;public long AreaWeldSupplyGrid;public List<string> HighlightTypes;public string EspFilter="";
	public bool EspFilterOnly;
	public long RescanToken;
	/// <summary>
	/// A non-finite double is reset to its default and a finite one is clamped, so a FleetGap of 5
	/// becomes 10 and NaN becomes 50. A null FleetMembers becomes empty, with zeros and duplicates
	/// dropped and at most 16 ids kept. The mask loses any bit above the seven categories. A
	/// negative MaxAsteroids becomes 0. A null EspFilter becomes empty.
	/// </summary>
	public void Validate()
	{FleetGap=double.IsFinite(FleetGap)?Math.Clamp(FleetGap,10,2000):50;if(!Enum.IsDefined(FleetPattern))FleetPattern=FleetPattern.Wedge;FleetMembers=(FleetMembers??[]).Where(id=>id!=0).Distinct().Take(FleetRules.Limit).ToList();InventoryCategoryMask&=InventoryFilterRules.All;PrinterFeed=double.IsFinite(PrinterFeed)?Math.Clamp(PrinterFeed,.01,5):.2;MinimumBatteryPercent=double.IsFinite(MinimumBatteryPercent)?Math.Clamp(MinimumBatteryPercent,0,100):15;MinimumHydrogenPercent=double.IsFinite(MinimumHydrogenPercent)?Math.Clamp(MinimumHydrogenPercent,0,100):85;RadiusMeters=double.IsFinite(RadiusMeters)?Math.Clamp(RadiusMeters,100,50000):5000;BudgetMilliseconds=double.IsFinite(BudgetMilliseconds)?Math.Clamp(BudgetMilliseconds,.25,5):2;MaxAsteroids=Math.Max(0,MaxAsteroids);ScanLod=Math.Clamp(ScanLod,0,2);EspFilter=(EspFilter??"").Trim();}
}
public sealed class Snapshot
{
	public int Version=3;
	public bool BlockHighlightSupported;
	public bool ServerInfoSupported;
	public ServerConnection? Server;
	public PrinterStatus Printer=new();
	public AutopilotStatus Autopilot=new();
	/// <summary>
	/// Defaults to the moment the object is constructed, so an unset snapshot carries its creation
	/// time.
	/// </summary>
	public DateTime Utc=DateTime.UtcNow;
	public string Status="Ожидание игрового мира";
	public string World="";
	public string EspStatus="";
	public List<AsteroidInfo> Asteroids=new();
	public List<OreInfo> Ores=new();
	public List<ResourceMarkerInfo> ResourceMarkers=new();
	public List<ShipInfo> Ships=new();
	public int LoadedAsteroids;
	public double RadiusMeters;
	public int ScanLod;
	public bool OreCalculatorSupported;
	public string OreCalculatorStatus="";
	public List<BaseResources> Bases=new();
	public bool InventoryFillSupported;
	public string InventoryFillStatus="";
	public bool InventoryCategoriesSupported;
	public List<InventoryGroup> InventoryGroups=new();
	public List<string> BlockHighlightTypes=new();
	public string BlockHighlightStatus="";
	public string AreaWeldingStatus="";
	public string TurretRefillStatus="";
	public List<BlockSupplyShipInfo> BlockSupplyShips=new();
}
public sealed class BlockSupplyShipInfo
{
	public long Id;
	public string Name="";
	public override string ToString()=>Name;
}
public sealed class InventoryGroup
{
	public long Id;
	public string Name="";
	public bool IsStation;
	public double DistanceMeters;
	public DateTime Utc;
	public int Errors;
	public List<InventoryFill> Inventories=new();
	public override string ToString()=>Name+(IsStation?" • база":" • корабль");
}
public sealed class InventoryFill
{
	public long BlockId;
	public string Name="";
	public string GridName="";
	public InventoryCategory Category;
	public int Index;
	public double UsedM3;
	public double CapacityM3;
	/// <summary>
	/// Returns 0 when capacity is zero or negative, which avoids dividing by zero. An over-full
	/// inventory reads 100: 30 of 20 m³ gives 150, which is clamped.
	/// </summary>
	public double Percent=>CapacityM3>0?Math.Clamp(UsedM3/CapacityM3*100,0,100):0;
}

public sealed class ServerConnection
{
	public string Name="";
	public string Address="";
	public ulong LobbyId;
	/// <summary>
	/// A nonzero LobbyId is accepted whatever Address holds. Otherwise Address must be non-blank,
	/// at most 1024 characters long and free of control characters.
	/// </summary>
	public bool Valid()=>LobbyId!=0?true:(!string.IsNullOrWhiteSpace(Address)&&Address.Length<=1024&&!Address.Any(char.IsControl));
	/// <summary>
	/// The lobby takes precedence over the address. LobbyId 42 yields ["+connect_lobby","42"],
	/// formatted with the invariant culture. An invalid connection yields an empty array.
	/// </summary>
	public string[] LaunchArguments()=>Valid()?(LobbyId==0?["+connect",Address]:["+connect_lobby",LobbyId.ToString(CultureInfo.InvariantCulture)]):Array.Empty<string>();
}
public sealed class TechCounts
{
	public double Tech2x;
	public double Tech4x;
	public double Tech8x;
	/// <summary>
	/// Only these three exact, case-sensitive subtypes are counted; any other subtype is silently
	/// ignored.
	/// </summary>
	public void Add(string subtype,double amount)
	{if(subtype=="Tech2x")Tech2x+=amount;else if(subtype=="Tech4x")Tech4x+=amount;else if(subtype=="Tech8x")Tech8x+=amount;}
	/// <summary>
	/// "N0" rounds to whole units and groups digits by the current culture.
	/// </summary>
	public string Summary()=>"T2 "+Tech2x.ToString("N0")+" / T4 "+Tech4x.ToString("N0")+" / T8 "+Tech8x.ToString("N0");
}
public sealed class ShipInfo
{
	public long Id;
	public string Name="";
	public bool IsStation;
	public double X;
	public double Y;
	public double Z;
	public double DistanceMeters;
	public int BlocksRead;
	public int BlocksTotal;
	public int InventoriesRead;
	public int Errors;
	public DateTime Utc;
	public bool Complete;
	public TechCounts Inventory=new();
	public TechCounts Mounted=new();
	public TechCounts Stockpile=new();
	public string Status="";
	/// <summary>
	/// True when any of the nine counters across the three sources is positive.
	/// </summary>
	public bool HasTechnologies=>Inventory.Tech2x>0||Inventory.Tech4x>0||Inventory.Tech8x>0||Mounted.Tech2x>0||Mounted.Tech4x>0||Mounted.Tech8x>0||Stockpile.Tech2x>0||Stockpile.Tech4x>0||Stockpile.Tech8x>0;
}
public sealed class AsteroidInfo
{
	public long Id;
	public string Name="";
	public double Progress;
	public double X;
	public double Y;
	public double Z;
	public double DistanceMeters;
	public int ScanLod;
	public long SamplesRead;
	public long SkippedChunks;
	public double ScanMilliseconds;
	public string Status="";
}
public sealed class OreInfo
{
	public long AsteroidId;
	public string Asteroid="";
	public string Ore="";
	public double VolumeM3;
	public double DistanceMeters;
	public double X;
	public double Y;
	public double Z;
	public double Progress;
	public bool Complete;
	public int ScanLod;
}
public sealed class ResourceMarkerInfo
{
	public long AsteroidId;
	public string Ore="";
	public int ScanLod;
	public double X;
	public double Y;
	public double Z;
}
public static class ResourceRules
{
	public const double Range=800;
	public const int PublishedLimit=128;
	public const int DrawLimit=64;
	/// <summary>
	/// Takes the squared distance so callers can skip a square root. NaN and negative input are
	/// rejected, and the bound is strict: 800 m exactly (640000) is not visible.
	/// </summary>
	public static bool Visible(double distanceSquared)=>double.IsFinite(distanceSquared)&&distanceSquared>=0&&distanceSquared<Range*Range;
	/// <summary>
	/// Floor keeps cells uniform across zero: 31.9 maps to 0, while -0.5 maps to -1 rather than 0.
	/// </summary>
	public static long Cell(double coordinate)=>(long)Math.Floor(coordinate/32);
	/// <summary>
	/// Uses 0.8% of the distance, bounded to 2..6. 100 m gives 0.8, raised to 2; 500 m gives 4;
	/// 1000 m gives 8, cut to 6.
	/// </summary>
	public static double RingRadius(double distance)=>Math.Clamp(distance*.008,2,6);
}
public static class OreRules
{
	/// <summary>
	/// Anything non-blank counts as ore except "Stone", which is compared trimmed and
	/// case-insensitively.
	/// </summary>
	public static bool IsOre(string name)=>!string.IsNullOrWhiteSpace(name)&&!name.Trim().Equals("Stone",StringComparison.OrdinalIgnoreCase);
	/// <summary>
	/// Unknown names pass through unchanged, so the result is never empty unless the input was.
	/// </summary>
	public static string Name(string ore)=>ore switch
	{"Iron"=>"Железо","Nickel"=>"Никель","Cobalt"=>"Кобальт","Magnesium"=>"Магний","Silicon"=>"Кремний","Silver"=>"Серебро","Gold"=>"Золото","Platinum"=>"Платина","Uranium"=>"Уран","Ice"=>"Лёд",_=>ore};
	/// <summary>
	/// Stone never matches, and an empty or all-comma filter matches every other ore. Otherwise any
	/// single term may hit the display name, the raw name or the asteroid name. For example, "gold,
	/// iron" splits into two terms, and ore "Gold" matches through its raw name.
	/// </summary>
	public static bool Matches(OreInfo ore,string filter)
	{
		if(!IsOre(ore.Ore))return false;
		var parts=(filter??"").Split(',',StringSplitOptions.RemoveEmptyEntries|StringSplitOptions.TrimEntries);
		if(parts.Length==0)return true;
		var text=Name(ore.Ore)+" "+ore.Ore+" "+ore.Asteroid;
		return parts.Any(p=>text.Contains(p,StringComparison.OrdinalIgnoreCase));
	}
	/// <summary>
	/// Every value other than 0 and 1, including out-of-range ones, is shown as LOD2.
	/// </summary>
	public static string Mode(int lod)=>lod switch
	{1=>"Сбалансированный LOD1",0=>"Полный LOD0",_=>"Быстрый LOD2"};
}
public static class Files
{
	public static string Folder=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"OreScope");
	public static string SnapshotPath=>Path.Combine(Folder,"snapshot.xml");
	public static string PrinterSupplyPath=>Path.Combine(Folder,"printer-supply-request.xml");
	public static string PrinterPath=>Path.Combine(Folder,"printer-command.xml");
	public static string AutopilotPath=>Path.Combine(Folder,"autopilot.xml");
	public static string SettingsPath=>Path.Combine(Folder,"settings.xml");
	/// <summary>
	/// ReadWrite and Delete sharing let a concurrent Write replace the file while it is being read.
	/// A missing or malformed file throws rather than returning a default.
	/// </summary>
	public static T Read<T>(string path){using var s=new FileStream(path,FileMode.Open,FileAccess.Read,FileShare.ReadWrite|FileShare.Delete);return(T)new XmlSerializer(typeof(T)).Deserialize(s)!;}
	/// <summary>
	/// The directory is created on demand. Serializing into a sibling temporary file and then
	/// moving it with overwrite replaces the target in one step instead of writing into it. If
	/// serialization or the move fails, finally removes the leftover temporary file.
	/// </summary>
	public static void Write<T>(string path,T value)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(path)!);
		// The GUID suffix gives each writer its own temporary file, and CreateNew refuses to reuse
		// an existing one.
		var temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
		try{using(var s=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None))new XmlSerializer(typeof(T)).Serialize(s,value);File.Move(temp,path,true);}
		finally{if(File.Exists(temp))File.Delete(temp);}
	}
}
public static class InventoryFilterRules
{
	/// <summary>
	/// Seven low bits (127), one for each category value 0 to 6.
	/// </summary>
	public const int All=0b1111111;
	/// <summary>
	/// An undefined category falls back to bit 0, so it shares the filter of category 0. Category 3
	/// maps to 8.
	/// </summary>
	public static int Bit(InventoryCategory category)=>1<<(Enum.IsDefined(category)?(int)category:0);
	public static bool Includes(InventoryFill inventory,int mask)=>(mask&Bit(inventory.Category))!=0;
}
public sealed class FleetShipInfo
{
	public long RemoteId;
	public long GridId;
	public string Name="";
	public int JumpDrives;
	public int ChargedDrives;
	public double Radius;
	public double JumpRange;
	public override string ToString()=>Name+(JumpDrives>0?" • прыжковых: "+ChargedDrives+" / "+JumpDrives:"");
}

public static class FleetRules
{
	public const int Limit=16;
	/// <summary>
	/// The pattern and gap checks always apply, with a gap from 10 to 2000. The member list is
	/// checked only for Formation and GroupJump: it must be non-null, hold 1 to 16 ids, and contain
	/// no zero and no duplicate.
	/// </summary>
	public static bool Valid(AutopilotCommand c)=>Enum.IsDefined(c.FleetPattern)&&double.IsFinite(c.FleetGap)&&c.FleetGap>=10&&c.FleetGap<=2000&&((c.Mode is not AutopilotMode.Formation and not AutopilotMode.GroupJump)||(c.FleetMembers!=null&&c.FleetMembers.Count>0&&c.FleetMembers.Count<=Limit&&c.FleetMembers.All(id=>id!=0)&&c.FleetMembers.Distinct().Count()==c.FleetMembers.Count));
	/// <summary>
	/// Both bounds are inclusive and the minimum must be positive, so distance 0 is never in range.
	/// </summary>
	public static bool JumpRange(double distance,double minimum,double maximum)=>double.IsFinite(distance)&&double.IsFinite(minimum)&&double.IsFinite(maximum)&&minimum>0&&maximum>=minimum&&distance>=minimum&&distance<=maximum;
}
/// <summary>
/// Tracks a sequence of jumps for Total participants. Stage cycles Idle, Countdown, Release, then
/// back to Idle until Completed reaches Total, where it becomes Done. Calling Requested or Released
/// out of turn throws.
/// </summary>
public sealed class FleetJumpProgress
{
	public int Total{get;}
	public int Completed{get;private set;}
	public FleetJumpStage Stage{get;private set;}
	public bool Finished=>Stage==FleetJumpStage.Done;
	/// <summary>
	/// Counts a jump that is awaiting Released as already done: Completed 2 in Release gives 3.
	/// </summary>
	public int Confirmed=>Completed+(Stage==FleetJumpStage.Release?1:0);
	private bool freshCountdown;
	/// <summary>
	/// Total must be from 1 to 17, one more than FleetRules.Limit.
	/// </summary>
	public FleetJumpProgress(int total){if(total<1||total>FleetRules.Limit+1)throw new ArgumentOutOfRangeException(nameof(total));Total=total;}
	/// <summary>
	/// Clears freshCountdown so a jump seen before this request cannot be credited to it.
	/// </summary>
	public void Requested(){if(Stage!=FleetJumpStage.Idle)throw new InvalidOperationException();Stage=FleetJumpStage.Countdown;freshCountdown=false;}
	/// <summary>
	/// Outside Countdown, calls have no effect. A jump is credited only after this countdown has
	/// been seen charging (jumping without jumped). So a jumped flag left over from an earlier jump
	/// does not advance the stage. Returns true exactly once, on the move to Release.
	/// </summary>
	public bool Observe(bool jumping,bool jumped){if(Stage!=FleetJumpStage.Countdown)return false;if(jumping&&!jumped)freshCountdown=true;if(!freshCountdown||!jumped)return false;Stage=FleetJumpStage.Release;return true;}
	/// <summary>
	/// Becomes Done when Completed equals Total; otherwise it returns to Idle and waits for the
	/// next Requested.
	/// </summary>
	public void Released(){if(Stage!=FleetJumpStage.Release)throw new InvalidOperationException();Completed++;Stage=Completed==Total?FleetJumpStage.Done:FleetJumpStage.Idle;}
}
public sealed class PrinterCommand
{
	/// <summary>
	/// Each instance gets a new GUID, and Utc records creation time, which CommandValid requires to
	/// be within 10 seconds.
	/// </summary>
	public string Id=Guid.NewGuid().ToString("N");
	public string Session="";
	public PrinterAction Action;
	public DateTime Utc=DateTime.UtcNow;
	public long RemoteId;
	public long ProjectorId;
	public long WallId;
	public PrinterBackend Backend;
	public long ProgramId;
	public double Feed=.2;
}
public sealed class PrinterStatus
{
	public bool Supported;
	public bool Active;
	public bool Calibrated;
	public bool Inspecting;
	public bool LocalAlignmentSupported;
	public bool ProgrammableBlockSupported;
	public PrinterBackend Backend;
	public long ProgramId;
	public long RemoteId;
	public long ProjectorId;
	public long WallId;
	public int Layer;
	/// <summary>
	/// 46 layers, matching the PrinterProfile.Valid limit of Layer below 46.
	/// </summary>
	public int Layers=46;
	public int Complete;
	public int Total=PrinterRules.BlueprintBlockCount;
	public int Remaining;
	public int WallWelders;
	public double Position;
	public double Lateral;
	public double Angle;
	public double Speed;
	public double Mass;
	public double ToPoint;
	public double AngularSpeed;
	public double Feed=.2;
	public PrinterSupplyStatus Supply=new();
	public string State="Для принтера нужен обновлённый плагин";
	public string Stage="";
	public string CommandId="";
	public string Session="";
	public string World="";
	public string TargetGps="";
	public List<PrinterProjectorInfo> Projectors=[];
	public List<PrinterWallInfo> Walls=[];
	public List<PrinterProgramInfo> Programs=[];
}
public sealed class PrinterProgramInfo
{
	public long Id;
	public long GridId;
	public string Name="";
	public override string ToString()=>Name;
}
public sealed class PrinterProjectorInfo
{
	public long Id;
	public long GridId;
	public string Name="";
	public int Total;
	public override string ToString()=>Name+" • "+Total+" блоков";
}
public sealed class PrinterWallInfo
{
	public long Id;
	public long GridId;
	public string Name="";
	public int Welders;
	public override string ToString()=>Name+" • сварщиков "+Welders;
}
public sealed class PrinterProfile
{
	public string World="";
	public string Plan="";
	public long RemoteId;
	public long ProjectorId;
	public long WallId;
	public long ShipId;
	/// <summary>
	/// -1 means no layer is skipped: with Required, every row layer above -1 and below Layer is
	/// needed.
	/// </summary>
	public int Skipped=-1;
	public double Feed=.2;
	public double[] Origin=new double[3];
	public double[] Axis=new double[3];
	public double[] Forward=new double[3];
	public double[] Up=new double[3];
	public double[] WallPosition=new double[3];
	public double[] WallForward=new double[3];
	public double[] WallUp=new double[3];
	public List<long> Engines=new();
	public List<long> Gyros=new();
	public int Layer;
	/// <summary>
	/// Each projector id gets its own profile file.
	/// </summary>
	public static string PathFor(long projector)=>Path.Combine(Files.Folder,"printer-"+projector+".xml");
	internal static bool IsFinitePoint(double[]?v)=>v is{Length:3}&&v.All(double.IsFinite);
	/// <summary>
	/// Ids must be nonzero and Layer between 0 and 45. Skipped runs from -1 to Layer-1, so Layer 0
	/// forces -1. Feed must be between 0.01 and 5. Axis must have squared length within 0.001 of 1.
	/// Each frame needs unit vectors whose dot product is within 0.001 of zero. Engines and Gyros
	/// must be non-empty and free of duplicates.
	/// </summary>
	public bool Valid(){bool Point(double[]?v)=>v is{Length:3}&&v.All(double.IsFinite);bool Unit(double[]?v)=>Point(v)&&Math.Abs(v!.Sum(x=>x*x)-1)<.001;bool Frame(double[]?f,double[]?u)=>Unit(f)&&Unit(u)&&Math.Abs(f!.Zip(u!).Sum(p=>p.First*p.Second))<.001;return !string.IsNullOrEmpty(World)&&!string.IsNullOrEmpty(Plan)&&RemoteId!=0&&ProjectorId!=0&&WallId!=0&&ShipId!=0&&Layer>=0&&Layer<46&&Skipped>=-1&&Skipped<Layer&&double.IsFinite(Feed)&&Feed>=.01&&Feed<=5&&Point(Origin)&&Unit(Axis)&&Frame(Forward,Up)&&Point(WallPosition)&&Frame(WallForward,WallUp)&&Engines!=null&&Engines.Count>0&&Engines.Distinct().Count()==Engines.Count&&Gyros!=null&&Gyros.Count>0&&Gyros.Distinct().Count()==Gyros.Count;}
}
public static class PrinterRules
{
	public const int BlueprintBlockCount=4084;
	/// <summary>
	/// The session must match exactly, and the timestamp may differ from now by under 10 seconds in
	/// either direction. A ProgrammableBlock backend also needs a ProgramId. Feed uses the same
	/// 0.01..5 range as the profile.
	/// </summary>
	public static bool CommandValid(PrinterCommand c,string session,DateTime now)=>c!=null&&Enum.IsDefined(c.Action)&&Enum.IsDefined(c.Backend)&&(c.Backend!=PrinterBackend.ProgrammableBlock||c.ProgramId!=0)&&c.Session==session&&Math.Abs((now-c.Utc).TotalSeconds)<10&&c.RemoteId!=0&&c.ProjectorId!=0&&c.WallId!=0&&double.IsFinite(c.Feed)&&c.Feed>=.01&&c.Feed<=5;
	/// <summary>
	/// Takes the lowest of three values: the requested speed, a braking curve
	/// sqrt(2·brake·(d−0.015)), and 1.5·d. For d=1, requested 5 and brake 2, the curve gives about
	/// 1.985 and the linear cap gives 1.5, so the result is 1.5. Within 0.015 the result is 0.
	/// Invalid or non-positive input gives 0.
	/// </summary>
	public static double ApproachSpeed(double distance,double requested,double brake)=>double.IsFinite(distance)&&double.IsFinite(requested)&&double.IsFinite(brake)&&distance>=0&&requested>0&&brake>0?Math.Min(requested,Math.Min(Math.Sqrt(2*brake*Math.Max(0,distance-.015)),distance*1.5)):0;
	/// <summary>
	/// A final pass requires every row, and a negative row layer is always required. Otherwise only
	/// rows strictly between skipped and layer count: with layer 5 and skipped 2, rows 3 and 4 are
	/// required.
	/// </summary>
	public static bool Required(int rowLayer,int layer,int skipped,bool final)=>final||rowLayer<0||(rowLayer<layer&&rowLayer>skipped);
	/// <summary>
	/// Every required row must read '1', and an empty sequence is ready.
	/// </summary>
	public static bool LayersReady(IEnumerable<(int Row,char Value)> rows,int layer,int skipped,bool final)=>rows.All(r=>!Required(r.Row,layer,skipped,final)||r.Value=='1');
	/// <summary>
	/// Along must lie from -0.1 to 20 and side must be at most 2.5.
	/// </summary>
	public static bool NearAlignment(double along,double side)=>double.IsFinite(along)&&double.IsFinite(side)&&along>=-.1&&along<=20&&side<=2.5;
	/// <summary>
	/// Sends when there is no finite previous value, when dropping to zero, when the change times
	/// the acceleration (floored at 0.01) reaches 0.002, or after 0.1 s. With acceleration 0.5, a
	/// change of 0.004 gives 0.002 and is sent.
	/// </summary>
	public static bool ShouldSendThrust(double previous,double value,double seconds,double acceleration)=>!double.IsFinite(previous)||(value==0&&previous!=0)||Math.Abs(value-previous)*Math.Max(.01,acceleration)>=.002||seconds>=.1;
	/// <summary>
	/// Sends on a change of at least 0.001, or as a keep-alive after one second.
	/// </summary>
	public static bool ShouldSend(double previous,double value,double secondsSinceSend)=>!double.IsFinite(previous)||Math.Abs(value-previous)>=.001||secondsSinceSend>=1;
}
public sealed class PrinterSupplyRequest
{
	public string Id=Guid.NewGuid().ToString("N");
	public string Session="";
	public DateTime Utc=DateTime.UtcNow;
	public long ProjectorId;
	public long WallId;
}

public sealed class PrinterComponentStock
{
	public string Id="";
	public string Name="";
	public double Needed;
	public double Available;
	public double Missing=>Math.Max(0,Needed-Available);
	/// <summary>
	/// Nothing needed counts as fully supplied (100). Surplus stock is capped at 100, and Missing
	/// never goes negative.
	/// </summary>
	public double Percent=>Needed<=0?100:Math.Clamp(Available/Needed*100,0,100);
}

public sealed class PrinterSupplyStatus
{
	public bool Supported;
	public bool Checking;
	public bool Complete;
	public long ProjectorId;
	public long WallId;
	public DateTime Utc;
	public string State="Ожидание проверки компонентов";
	public string Base="";
	public int Errors;
	public int Blocks;
	public int Inventories;
	public List<PrinterComponentStock> Components=[];
}
