// In-memory stand-in for the Mishima storage engine, which no registry serves: only what src/ calls.
namespace MishimaDb;

using System.Collections.Immutable;
using MishimaWire;
using Velreza.Result;
using Velreza.Result.Errors;

/// <summary>
///     One in-memory table per logical type name. Committed state is immutable, so a snapshot is the
///     state it began on and a commit swaps in a new one.
/// </summary>
public sealed class MishimaLiveDatabase
{
    private ImmutableDictionary<string, MishimaTable> _tables;

    public MishimaLiveDatabase(ImmutableArray<MishimaTypeDescriptor> types)
    {
        _tables = types.ToImmutableDictionary(
            t => t.LogicalName,
            t => new MishimaTable(
                t.Fields.First(f => f.Flags.HasFlag(MishimaFieldFlags.PrimaryKey)).Ordinal,
                ImmutableDictionary<MishimaCellValue, MishimaRowRecord>.Empty));
    }

    public Result<MishimaReadSnapshot> TryBeginReadSnapshot()
    {
        return Result.Success(new MishimaReadSnapshot(_tables));
    }

    public Result<MishimaWriteTransaction> TryBeginWriteTransaction()
    {
        return Result.Success(new MishimaWriteTransaction(this, _tables));
    }

    internal static IError UnknownType(string logicalTypeName)
    {
        return new SimpleError($"Unknown logical type '{logicalTypeName}'.", "MDB_UNKNOWN_TYPE", ErrorSeverity.Exception);
    }

    /// <summary>
    ///     Swaps in the written state only while the state it began on is still the committed one.
    /// </summary>
    internal Result Commit(ImmutableDictionary<string, MishimaTable> begunOn, ImmutableDictionary<string, MishimaTable> written)
    {
        if (!ReferenceEquals(Interlocked.CompareExchange(ref _tables, written, begunOn), begunOn))
            return Result.Error(new SimpleError("Another transaction committed first.", "MDB_CONFLICT", ErrorSeverity.Exception));

        return Result.Success();
    }
}

internal sealed record MishimaTable(ushort PrimaryKeyOrdinal, ImmutableDictionary<MishimaCellValue, MishimaRowRecord> Rows);
