/*
 * Three-valued volume relation; Unknown is the enum's default value.
 */
namespace SyneVia.Core.Installation;

public enum VolumeRelation
{
    Unknown,
    Same,
    Different,
}
