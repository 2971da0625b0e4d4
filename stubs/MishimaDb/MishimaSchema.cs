// In-memory stand-in for the Mishima storage engine, which no registry serves: only what src/ calls.
namespace MishimaDb;

using System.Collections.Immutable;
using MishimaWire;

[Flags]
public enum MishimaFieldFlags
{
    None = 0,
    PrimaryKey = 1
}

/// <summary>
///     A column of a row type; <paramref name="Ordinal" /> is its cell's position in a row.
/// </summary>
public sealed record MishimaFieldDescriptor(string Name, MishimaWireType WireType, MishimaFieldFlags Flags, ushort Ordinal);

/// <summary>
///     Named by the schema only; this stand-in keeps no indexes.
/// </summary>
public sealed record MishimaIndexDescriptor;

/// <summary>
///     A row type, one table per <paramref name="LogicalName" />; this stand-in reads only its name and fields.
/// </summary>
public sealed record MishimaTypeDescriptor(
    string LogicalName,
    uint SchemaVersion,
    ImmutableArray<MishimaFieldDescriptor> Fields,
    ImmutableArray<MishimaIndexDescriptor> Indexes,
    bool IsSystemType);
