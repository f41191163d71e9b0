/*
 * Holds one tracked flight's identity, launch order and distances; Progress turns the initial and
 * current distance into a 0-to-1 fraction through FlightProgress.
 */
using System;
namespace TorpedoControl
{
    public sealed class FlightInfo
    {
        public string FlightId{get;set;}="";
        public long RemoteId{get;set;}
        public string Name{get;set;}="";
        public long GridId{get;set;}
        public long LaunchOrder{get;set;}
        public double InitialDistance{get;set;}
        public double Distance{get;set;}
        public double Progress=>FlightProgress.Fraction(InitialDistance,Distance);
    }
}
