/*
 * Turns successive radar snapshots into two one-shot cues: an enemy grid in range losing power,
 * and an enemy player on the map dying. Each Update compares the new snapshot against per-id
 * states kept from the previous one. Those maps are rebuilt from only what is visible now.
 */
using System;
using System.Collections.Generic;
using System.Linq;
namespace TorpedoControl
{
    public sealed class CombatVoiceState
    {
        Dictionary<long,bool> powered=new()
        ;
        Dictionary<long,bool> dead=new()
        ;
        string session="";DateTime last;
        public (bool Power,bool Death)Update(Snapshot snapshot,double radius)
        {
            if(snapshot.Session.Length==0||!snapshot.HasRadarTelemetry){Reset();return default;}
            // A new session or a gap of more than 3 seconds discards history, so the first
            // snapshot after it never raises a cue.
            if(snapshot.Session!=session||(snapshot.Utc-last).TotalSeconds>3)Reset();
            // Snapshots that are not newer than the last accepted one are ignored.
            if(snapshot.Utc<=last)return default;
            session=snapshot.Session;last=snapshot.Utc;bool power=false,deathEvent=false;
            var nextPower=new Dictionary<long,bool>();var nextDead=new Dictionary<long,bool>();
            foreach(var grid in snapshot.Grids.Where(g=>g.IsEnemy&&g.HasPower!=null&&
                RadarVisibility.IsWithinRange(snapshot,g,radius)))
            {
                bool after=grid.HasPower==true;
                if(powered.TryGetValue(grid.Id,out bool before)&&before&&!after)power=true;
                nextPower[grid.Id]=after;
            }
            foreach(var player in(snapshot.Players??new()).Where(p=>p.IsEnemy&&
                RadarVisibility.IsPlayerOnMap(snapshot,p,radius)))
            {
                if(dead.TryGetValue(player.Id,out bool before)&&!before&&player.IsDead)deathEvent=true;
                nextDead[player.Id]=player.IsDead;
            }
            powered=nextPower;dead=nextDead;return(power,deathEvent);
        }
        public void Reset(){powered.Clear();dead.Clear();session="";last=DateTime.MinValue;}
    }
}
