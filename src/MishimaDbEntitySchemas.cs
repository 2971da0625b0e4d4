namespace Velreza.Repository.MishimaDb;

using System.Collections.Immutable;
using global::MishimaDb;
using MishimaWire;

/// <summary>
///     Row schema templates: <c>Id</c> (primary key) and <c>Payload</c> (UTF-8 JSON). Bind entity-specific logical type names at use sites.
/// </summary>
internal static class MishimaDbEntitySchemas
{
    /// <summary>
    /// Cell position of the primary key; the repository builds cells and filters by this ordinal,
    /// so it must match the order of DocumentRowFields.
    /// </summary>
    internal const ushort IdFieldOrdinal = 0;

    /// <summary>
    /// Cell position of the JSON payload; writes put it here and TryDeserializeRow reads it from here.
    /// </summary>
    internal const ushort PayloadFieldOrdinal = 1;

    private static readonly ImmutableArray<MishimaFieldDescriptor> DocumentRowFields =
        ImmutableArray.Create(
            new MishimaFieldDescriptor("Id", MishimaWireType.Utf8String, MishimaFieldFlags.PrimaryKey, IdFieldOrdinal),
            new MishimaFieldDescriptor("Payload", MishimaWireType.Utf8String, MishimaFieldFlags.None,
                PayloadFieldOrdinal));

    /// <summary>
    /// Every entity table shares the same two-column layout at schema version 1 with no secondary
    /// indexes; only the logical name differs.
    /// </summary>
    internal static MishimaTypeDescriptor CreateDocumentRowType(string logicalTypeName)
    {
        return new MishimaTypeDescriptor(
            logicalTypeName,
            1u,
            DocumentRowFields,
            ImmutableArray<MishimaIndexDescriptor>.Empty,
            false);
    }

    /// <summary>
    /// One row type per name, in the given order; an empty argument list yields an empty schema.
    /// </summary>
    internal static ImmutableArray<MishimaTypeDescriptor> CreateSchema(params string[] logicalTypeNames)
    {
        var builder = ImmutableArray.CreateBuilder<MishimaTypeDescriptor>(logicalTypeNames.Length);

        foreach (var logicalTypeName in logicalTypeNames) builder.Add(CreateDocumentRowType(logicalTypeName));

        return builder.ToImmutable();
    }
}
