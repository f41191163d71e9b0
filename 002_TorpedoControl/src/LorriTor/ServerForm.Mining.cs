/*
 * Defines whether mining targets a whole asteroid or only its veins.
 */
namespace LorriTor;

public enum MiningTargetMode
{ WholeAsteroid, Veins }
