/*
 * Immutable record of one threat: grid id, time to closest approach, distance and timestamp.
 */
using System;
namespace TorpedoControl
{
    public sealed record IncomingThreat(long GridId,double TimeToClosest,double Distance,DateTime Utc);
}
