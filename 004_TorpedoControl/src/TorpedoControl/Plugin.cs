/*
 * Runs torpedo flights inside the game from commands that a separate window writes as files under
 * Files.Folder, and writes the game's state back to that window. Each Update ticks the ship
 * autopilot and starts over whenever the session object changes. It then reads the command and
 * lease files every 100 ms, ticks the flights and HUDs, rescans the loaded grids every 2 seconds
 * and writes a snapshot every 250 ms. A lease counts only if it has the current session id and is
 * under 3 seconds old; without one, every flight stops. Any exception inside Update stops all
 * flights and is appended to plugin.log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Blocks;
using Sandbox.Game.EntityComponents;
using Sandbox.Game.World;
using Sandbox.ModAPI;
using SpaceEngineers.Game.Entities.Blocks;
using VRage.Game;
using VRage.Game.ModAPI;
using VRage.Plugins;
using VRageMath;

namespace TorpedoControl {
    public sealed class Plugin : IPlugin {
        /// <summary>
        /// session is regenerated for each world, so leases and commands from an earlier world
        /// never match; seen holds the last command id read, so each command is handled once.
        /// </summary>
        string session=Guid.NewGuid().ToString("N"),seen="",commandId="",state="Ожидание мира";
        MySession world;bool accepted;
        List<GridInfo> inventory=new List<GridInfo>();List<PlayerInfo> players=new List<PlayerInfo>();List<LaunchCandidate> candidates=new List<LaunchCandidate>();
        readonly List<Flight> flights=new List<Flight>();
        readonly LorriTor.Plugin shipAutopilot=new LorriTor.Plugin();
        readonly CameraFeed cameraFeed=new CameraFeed();
        DateTime pollAt,publishAt,discoverAt;
        TargetHud targetHud;
        RadarGridHud radarGridHud;
        FleetHud fleetHud;
        BlueprintExporter blueprintExporter;
        /// <summary>
        /// Builds a new set on every access, so a caller that adds to the result does not change
        /// the flights themselves.
        /// </summary>
        HashSet<long> ActiveRemotes=>flights.Where(f=>f.Active).Select(f=>f.RemoteId).ToHashSet();
        long Player=>MySession.Static?.LocalPlayerId??0;
        static bool Live(MyCubeGrid g)=>g!=null&&!g.Closed&&!g.MarkedForClose&&!g.IsPreview&&g.Physics!=null;
        static MyCubeGrid[] Loaded()=>MyEntities.GetEntities().OfType<MyCubeGrid>().Where(Live).ToArray();
        /// <summary>
        /// The difference is absolute, so a timestamp that lies ahead of now also passes; a lease
        /// stamped 2 s in the future still meets the 3 s window.
        /// </summary>
        static bool Fresh(DateTime time,double seconds)=>Math.Abs((DateTime.UtcNow-time).TotalSeconds)<seconds;
        public void Init(object gameInstance){
            Directory.CreateDirectory(Files.Folder);
            shipAutopilot.Init(gameInstance);
        }
        public void Update(){
            shipAutopilot.Update();
            try{
                // A session change includes the world unloading to null. The new session id cuts
                // off the old lease and commands, HUDs are rebuilt only when a world exists, and
                // the MinValue timers make poll, discover and publish all run in this same frame.
                if(world!=MySession.Static){StopAll("Мир изменился; требуется новый запуск");world=MySession.Static;session=Guid.NewGuid().ToString("N");targetHud=world==null?null:new TargetHud();radarGridHud=world==null?null:new RadarGridHud();fleetHud=world==null?null:new FleetHud();blueprintExporter=world==null?null:new BlueprintExporter();inventory.Clear();players.Clear();candidates.Clear();pollAt=publishAt=discoverAt=DateTime.MinValue;}
                var now=DateTime.UtcNow;
                // Poll runs before the lease is read. A lease that cannot be read is handled as no
                // lease.
                if(now>=pollAt){pollAt=now.AddMilliseconds(100);Poll();Lease lease=null;try{lease=Files.Read<Lease>("lease");}catch{}
                    bool freshLease=lease!=null&&lease.Session==session&&Fresh(lease.Utc,3);
                    // A locked target needs a fresh lease, a nonzero TargetId and a live loaded
                    // grid with that id.
                    var locked=freshLease&&lease.TargetId!=0?Loaded().FirstOrDefault(g=>g.EntityId==lease.TargetId):null;
                    var radarIds=freshLease?lease.RadarContacts?.ToHashSet():null;
                    // The radar list comes from inventory, so it can be up to 2 s old and holds
                    // only lease contacts that pass HasEquipment.
                    var radarGrids=freshLease?inventory.Where(g=>(radarIds?.Contains(g.Id)??false)&&RadarHudRules.HasEquipment(g)).ToArray():Array.Empty<GridInfo>();
                    // The lock is dropped if the target's inventory entry fails HasEquipment or
                    // the lease lists contacts without it; when RadarContacts is null, only the
                    // equipment test applies.
                    if(locked!=null&&(!inventory.Any(g=>g.Id==locked.EntityId&&RadarHudRules.HasEquipment(g))||(radarIds!=null&&!radarIds.Contains(locked.EntityId))))locked=null;
                    // HUD selections expire at the same 3 s mark that ends the lease's freshness;
                    // with no lease they get MinValue.
                    var valid=freshLease?lease.Utc.AddSeconds(3):DateTime.MinValue;
                    try{radarGridHud?.Select(radarGrids,locked?.EntityId??0,valid);}catch{}
                    targetHud?.Select(locked,valid);
                    if(flights.Count>0&&!freshLease)StopAll("Окно не отвечает; управление всеми торпедами остановлено");}
                foreach(var f in flights)f.Tick();
                try{blueprintExporter?.Tick(session);}catch{}
                try{radarGridHud?.Draw();}catch{}
                targetHud?.Draw();
                try{if(fleetHud?.Due==true)fleetHud.Update(shipAutopilot.HudMembers);fleetHud?.Draw();}catch{}
                // If several flights finish in one frame, the last one's state is kept; clearing
                // discoverAt forces a rescan so the freed torpedoes show up again.
                foreach(var completed in flights.Where(f=>!f.Active)){state=completed.State;discoverAt=DateTime.MinValue;}
                flights.RemoveAll(f=>!f.Active);
                // The camera feed gets only the flights still active after removal.
                cameraFeed.Tick(session,flights);
                if(now>=discoverAt){discoverAt=now.AddSeconds(2);Discover();}
                // With no local character, the identity matrix and zero position are sent and
                // HasRadarTelemetry is false.
                if(now>=publishAt){publishAt=now.AddMilliseconds(250);var me=world?.LocalCharacter;var q=me?.WorldMatrix??MatrixD.Identity;var pos=me?.PositionComp.GetPosition()??Vector3D.Zero;var first=flights.FirstOrDefault();
                    // Distance and Speed describe only the first flight; the Flights list keeps
                    // only flights with a nonzero CameraGridId.
                    Files.Write("snapshot",new Snapshot{Session=session,World=world?.Name??"",State=state+(first!=null?$"\nВ полёте: {flights.Count}. {first.State}":""),Active=flights.Count>0,ActiveCount=flights.Count,ActiveRemoteIds=ActiveRemotes.ToList(),Flights=flights.Where(f=>f.CameraGridId!=0).Select(f=>f.Presentation).ToList(),CommandId=commandId,CommandAccepted=accepted,Distance=first?.Distance??0,Speed=first?.Speed??0,Grids=inventory,Players=players,SupportsAutomaticLaunch=true,Candidates=candidates,
                        HasRadarTelemetry=me!=null,PlayerX=pos.X,PlayerY=pos.Y,PlayerZ=pos.Z,RightX=q.Right.X,RightY=q.Right.Y,RightZ=q.Right.Z,ForwardX=q.Forward.X,ForwardY=q.Forward.Y,ForwardZ=q.Forward.Z});}
            }catch(Exception ex){StopAll("Ошибка: "+ex.Message);try{File.AppendAllText(Path.Combine(Files.Folder,"plugin.log"),$"{DateTime.UtcNow:O} {ex}{Environment.NewLine}");}catch{}}
        }
        (string text,bool enemy)Relation(MyCubeGrid grid){if(grid.BigOwners.Contains(Player))return("Свой",false);if(grid.BigOwners.Count==0)return("Без владельца",false);
            // Works out each big owner's relation to the local player, after owned and ownerless
            // grids have been handled above.
            var relations=grid.BigOwners.Select(owner=>MyIDModule.GetRelationPlayerBlock(owner,Player,MyOwnershipShareModeEnum.None,MyRelationsBetweenPlayerAndBlock.Enemies,MyRelationsBetweenFactions.Enemies,MyRelationsBetweenPlayerAndBlock.FactionShare,MyRelationsBetweenPlayerAndBlock.NoOwnership)).ToArray();
            // Priority is allied over hostile over neutral: one owned or faction-shared owner
            // makes the grid allied even if another owner is an enemy.
            if(relations.Any(r=>r==MyRelationsBetweenPlayerAndBlock.Owner||r==MyRelationsBetweenPlayerAndBlock.FactionShare))return("Союзный",false);if(relations.Any(r=>r==MyRelationsBetweenPlayerAndBlock.Enemies))return("Враждебный",true);return("Нейтральный",false);}        void Discover(){
            // The lists are replaced, not cleared; with no local character they stay empty in the
            // snapshot.
            inventory=new();players=new();candidates=new();if(world?.LocalCharacter==null)return;var me=world.LocalCharacter.PositionComp.GetPosition();
            // Lists other online players that have a character, measured from the local character.
            if(MyAPIGateway.Players!=null){var online=new List<IMyPlayer>();MyAPIGateway.Players.GetPlayers(online);foreach(var p in online)if(p.IdentityId!=Player&&p.Character!=null){var pp=p.GetPosition();players.Add(new PlayerInfo{Id=p.IdentityId,Name=p.DisplayName??"Игрок",IsEnemy=MyIDModule.GetRelationPlayerPlayer(Player,p.IdentityId,MyRelationsBetweenFactions.Enemies,VRage.Game.Entity.MyRelationsBetweenPlayers.Enemies,true,false)==VRage.Game.Entity.MyRelationsBetweenPlayers.Enemies,IsDead=p.Character.IsDead,X=pp.X,Y=pp.Y,Z=pp.Z,Distance=Vector3D.Distance(me,pp)});}}
            // linkedGrids caches each mechanical group, so its blocks and power are computed once
            // and every member grid maps to the same tuple.
            var linkedGrids=new Dictionary<long,(MyCubeBlock[] blocks,bool power)>();foreach(var grid in Loaded()){var blocks=grid.GetFatBlocks().ToArray();var p=grid.PositionComp.GetPosition();var relation=Relation(grid);
                // The grid is added in case GetConnectedGrids leaves it out of its own group.
                if(!linkedGrids.TryGetValue(grid.EntityId,out var linked)){var group=new List<MyCubeGrid>();grid.GetConnectedGrids(VRage.Game.ModAPI.GridLinkTypeEnum.Mechanical,group);if(!group.Contains(grid))group.Add(grid);
                    // The group has power if any live member's electricity state is anything other
                    // than NoPower.
                    var valid=group.Where(Live).ToArray();var groupBlocks=valid.SelectMany(g=>g.GetFatBlocks()).ToArray();linked=(groupBlocks,valid.Any(g=>g.GridSystems.ResourceDistributor.ResourceStateByType(MyResourceDistributorComponent.ElectricityId,true,g)!=VRage.MyResourceStateEnum.NoPower));foreach(var item in valid)linkedGrids[item.EntityId]=linked;}
                var providers=TargetPower.Sources(grid);
                // Warhead count, remotes and merge blocks come from this grid only, while pilot,
                // cockpit, weapons and power come from the whole mechanical group. Listed remotes
                // and merges must be working and pass ControlAccess for the player.
                inventory.Add(new GridInfo{Id=grid.EntityId,Name=grid.DisplayName,Static=grid.IsStatic,X=p.X,Y=p.Y,Z=p.Z,Ownership=relation.text,IsEnemy=relation.enemy,BlockCount=grid.BlocksCount,WarheadCount=blocks.Count(Warheads.IsWarhead),HasPilot=linked.blocks.OfType<MyCockpit>().Any(c=>c.Pilot!=null&&!c.Pilot.IsDead),
                    HasCockpit=linked.blocks.OfType<MyCockpit>().Any(c=>c.IsFunctional),
                    HasWeapons=linked.blocks.Any(b=>b.IsFunctional&&(b is IMyUserControllableGun||Warheads.IsWarhead(b)||SubsystemRules.IsWeaponDefinition(b.BlockDefinition.Id.TypeId.ToString(),b.BlockDefinition.Id.SubtypeId.ToString()))),
                    HasPower=linked.power,CanControlPower=TargetPower.CanControl(providers,Player),PowerSources=providers.Length,
                    EnabledPowerSources=providers.Count(p=>p.Enabled),Distance=Vector3D.Distance(me,p),
                    Remotes=blocks.OfType<IMyRemoteControl>().Where(r=>r.IsWorking&&ControlAccess.Allowed(r,Player)).Select(r=>new BlockInfo{Id=r.EntityId,Name=r.CustomName}).ToList(),
                    Merges=blocks.OfType<MyShipMergeBlock>().Where(m=>m.IsWorking&&m.Enabled&&ControlAccess.Allowed(m,Player)).Select(m=>new BlockInfo{Id=m.EntityId,Name=m.CustomName}).ToList()});
                // Only grids with their own warheads are scanned for launch candidates.
                if(blocks.Any(Warheads.IsWarhead))candidates.AddRange(CandidateScanner.Scan(grid,Player,ActiveRemotes));}
            // Nearest grids come first.
            inventory=inventory.OrderBy(g=>g.Distance).ToList();
        }
        /// <summary>
        /// On a read error seen is not updated, so the same file is tried again on the next poll.
        /// </summary>
        void Poll(){Command c;try{c=Files.Read<Command>("command");}catch{return;}
            // The id is marked seen before the session and 5 s freshness checks, so a stale or
            // foreign command is dropped for good, and commandId and accepted stay as they were.
            if(string.IsNullOrWhiteSpace(c.Id)||c.Id==seen)return;seen=c.Id;if(c.Session!=session||!Fresh(c.Utc,5))return;commandId=c.Id;accepted=false;
            if(c.Stop){StopAll("Остановлены все торпеды");accepted=true;return;}
            // A power command must stand alone. The target may be null if the grid is not loaded,
            // and the result sets both accepted and state.
            if(c.Power!=TargetPowerAction.None){if(!TargetPowerRules.IsIsolated(c)){state="Команда питания не может совмещаться с пуском";return;}var target=Loaded().FirstOrDefault(g=>g.EntityId==c.TargetId);var result=TargetPower.Set(target,Player,c.Power);accepted=result.Item1;state=result.Item2;discoverAt=DateTime.MinValue;return;}
            // A salvo scans every loaded grid except the target itself and keeps ready candidates
            // that have warheads and no active flight. It takes the first candidate per remote id,
            // and adding to the local active set keeps later scans in the loop consistent.
            if(c.LaunchAll){int launched=0;var active=ActiveRemotes;foreach(var candidate in Loaded().Where(grid=>!(grid.EntityId==c.TargetId)).SelectMany(grid=>CandidateScanner.Scan(grid,Player,active)).Where(t=>t.Ready&&t.Warheads>0&&!active.Contains(t.RemoteId)).GroupBy(t=>t.RemoteId).Select(g=>g.First()).ToArray()){
                    // Each launch is marked Automatic and takes its remote, merge and detached
                    // flag from the candidate, with target and flight settings copied from the
                    // salvo command.
                    var one=new Command{Session=c.Session,Automatic=true,Detached=candidate.Detached,RemoteId=candidate.RemoteId,MergeId=candidate.MergeId,TargetId=c.TargetId,Speed=c.Speed,AimMode=c.AimMode,FlightMode=c.FlightMode,DepartureDirection=c.DepartureDirection,CenterDepartureOnCarrier=c.CenterDepartureOnCarrier};
                    // A failed start records its state and the loop goes on with the rest.
                    var flight=new Flight();try{flight.Start(one);flights.Add(flight);active.Add(candidate.RemoteId);launched++;}catch(Exception ex){flight.Stop("Не запущено: "+ex.Message);state=flight.State;}}
                // With no launches, the state is the last failure text, or an earlier non-empty
                // state, and the no-ready-missiles text appears only when state is empty.
                accepted=launched>0;state=accepted?$"Залп: запущено {launched} ракет":string.IsNullOrEmpty(state)?"Нет готовых ракет для залпа":state;discoverAt=DateTime.MinValue;return;}
            // A manual launch waits until no flight is active, but automatic launches can be added
            // alongside.
            if(!c.Automatic&&flights.Count>0){state="Уже идёт полёт; ручной запуск доступен после остановки";return;}
            if(ActiveRemotes.Contains(c.RemoteId)){state="Эта торпеда уже находится под управлением";return;}
            // An automatic launch rescans the owning grid and is skipped if the torpedo's merge
            // block or detached flag no longer match what the window saw.
            if(c.Automatic){var owner=Loaded().FirstOrDefault(g=>g.GetFatBlocks().OfType<IMyRemoteControl>().Any(r=>r.EntityId==c.RemoteId));var current=owner==null?null:CandidateScanner.Scan(owner,Player,ActiveRemotes).FirstOrDefault(t=>t.RemoteId==c.RemoteId);
                if(current==null||current.MergeId!=c.MergeId||current.Detached!=c.Detached){state="Автозапуск пропущен: торпеда недоступна или конструкция изменилась";return;}
                if(!current.Ready){state="Не запущено: "+current.Reason;return;}}
            // accepted is set only after Start succeeds.
            var flightOne=new Flight();try{flightOne.Start(c);flights.Add(flightOne);accepted=true;state=flightOne.State;discoverAt=DateTime.MinValue;}catch(Exception ex){flightOne.Stop("Не запущено: "+ex.Message);state=flightOne.State;}
        }
        /// <summary>
        /// Clearing discoverAt makes the next frame rescan the grids.
        /// </summary>
        void StopAll(string reason){foreach(var f in flights)f.Stop(reason);flights.Clear();state=reason;discoverAt=DateTime.MinValue;}
        /// <summary>
        /// The final snapshot carries only State, so the window sees the shutdown reason with an
        /// empty session and grid list.
        /// </summary>
        public void Dispose(){shipAutopilot.Dispose();cameraFeed.Dispose();StopAll("Плагин отключён");targetHud=null;try{Files.Write("snapshot",new Snapshot{State=state});}catch{}}
    }
}
