// In-memory stand-in for the Mishima storage engine, which no registry serves: only what src/ calls.
namespace MishimaDb;

using System.Collections.Immutable;
using MishimaWire;
using Velreza.Result;
using Velreza.Result.Errors;

/// <summary>
///     Writes stay pending until <see cref="Commit" /> makes them all visible at once; disposing
///     without a commit drops them.
/// </summary>
public sealed class MishimaWriteTransaction : IDisposable
{
    private readonly ImmutableDictionary<string, MishimaTable> _begunOn;
    private readonly MishimaLiveDatabase _database;
    private ImmutableDictionary<string, MishimaTable> _pending;

    internal MishimaWriteTransaction(MishimaLiveDatabase database, ImmutableDictionary<string, MishimaTable> tables)
    {
        _database = database;
        _begunOn = tables;
        _pending = tables;
    }

    public Result TryInsertRow(string logicalTypeName, ImmutableArray<MishimaCellValue> cells)
    {
        if (!_pending.TryGetValue(logicalTypeName, out var table))
            return Result.Error(MishimaLiveDatabase.UnknownType(logicalTypeName));

        var primaryKey = cells[table.PrimaryKeyOrdinal];
        if (table.Rows.ContainsKey(primaryKey))
            return Result.Error(new SimpleError("Primary key already exists.", "DUPLICATE", ErrorSeverity.Exception));

        _pending = _pending.SetItem(logicalTypeName, table with { Rows = table.Rows.Add(primaryKey, new MishimaRowRecord(cells)) });
        return Result.Success();
    }

    public Result TryDeleteRow(string logicalTypeName, MishimaCellValue primaryKey)
    {
        if (!_pending.TryGetValue(logicalTypeName, out var table))
            return Result.Error(MishimaLiveDatabase.UnknownType(logicalTypeName));

        if (!table.Rows.ContainsKey(primaryKey))
            return Result.Error(new SimpleError("No row holds that primary key.", "MDB_DELETE", ErrorSeverity.Exception));

        _pending = _pending.SetItem(logicalTypeName, table with { Rows = table.Rows.Remove(primaryKey) });
        return Result.Success();
    }

    public Result Commit()
    {
        return _database.Commit(_begunOn, _pending);
    }

    /// <summary>
    ///     Nothing to release: pending writes live only in this object.
    /// </summary>
    public void Dispose()
    {
    }
}
