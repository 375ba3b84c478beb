/*
 * Byte codes for bucket requests and results, split into water, lava and watering-can groups that
 * each have their own probe.
 */
namespace Alritix;

public enum BucketAction : byte
{
    Probe = 0,
    Fill = 1,
    Pour = 2,
    Rejected = 3,
    ProbeLava = 4,
    FillLava = 5,
    PourLava = 6,
    ProbeWateringCan = 7,
    FillWateringCan = 8,
    Sprinkle = 9,
    WateringRejected = 10
}
