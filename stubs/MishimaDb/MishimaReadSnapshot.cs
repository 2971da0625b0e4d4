// In-memory stand-in for the Mishima storage engine, which no registry serves: only what src/ calls.
namespace MishimaDb;

using System.Collections.Immutable;
using MishimaWire;
using Velreza.Result;

/// <summary>
///     The rows committed when the snapshot began, and no later ones.
/// </summary>
public sealed class MishimaReadSnapshot : IDisposable
{
    private readonly ImmutableDictionary<string, MishimaTable> _tables;

    internal MishimaReadSnapshot(ImmutableDictionary<string, MishimaTable> tables)
    {
        _tables = tables;
    }

    public Result<ImmutableArray<MishimaRowBatch>> TryEnumerateRowBatches(
        string logicalTypeName,
        MishimaRowStreamOptions options,
        MishimaRowFilterSpec filter)
    {
        if (!_tables.TryGetValue(logicalTypeName, out var table))
            return Result.Error<ImmutableArray<MishimaRowBatch>>(MishimaLiveDatabase.UnknownType(logicalTypeName));

        return Result.Success(table.Rows.Values
            .Where(r => r.Cells[filter.FieldOrdinal] == filter.Value)
            .Chunk(options.BatchSize)
            .Select(rows => new MishimaRowBatch(rows.ToImmutableArray()))
            .ToImmutableArray());
    }

    /// <summary>
    ///     Nothing to release: the snapshot holds only immutable state.
    /// </summary>
    public void Dispose()
    {
    }
}

/// <summary>
///     <paramref name="BatchSize" /> is the number of rows in a batch; this stand-in reads no other option.
/// </summary>
public sealed record MishimaRowStreamOptions(int BatchSize, int BufferSize, int Offset, string? Cursor);

/// <summary>
///     Keeps the rows whose cell at <paramref name="FieldOrdinal" /> equals <paramref name="Value" />.
/// </summary>
public sealed record MishimaRowFilterSpec(ushort FieldOrdinal, MishimaCellValue Value);

public sealed record MishimaRowBatch(ImmutableArray<MishimaRowRecord> Rows);

public sealed record MishimaRowRecord(ImmutableArray<MishimaCellValue> Cells);
