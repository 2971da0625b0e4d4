/*
 * Tests a repository over an in-memory database with two tables, "notes" and "archive". They cover
 * the add-and-read round trip, updates and removal, and pending writes staying hidden until commit
 * and dropped on dispose. They also cover the duplicate and not-found errors and rows whose
 * payload cannot be read back. Read and Failure unwrap a Result and fail the test when it went the
 * other way. Notes builds a repository that is optionally bound to a unit of work's write
 * transaction.
 */
namespace Velreza.Repository.MishimaDb.Tests;

using System.Collections.Immutable;
using global::MishimaDb;
using MishimaWire;
using Velreza.Domain;
using Velreza.Result;
using Velreza.Result.Errors;
using Xunit;

public sealed record Note(Guid Id, string Title) : IEntity<Guid>;

public sealed class MishimaDbRepositoryTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so every test starts on empty tables.
    /// </summary>
    private readonly MishimaLiveDatabase _database = new(MishimaDbEntitySchemas.CreateSchema("notes", "archive"));

    /// <summary>
    /// With tx null the repository writes outside any unit of work; the theories pass a unit's
    /// WriteTransaction even when Begin was never called.
    /// </summary>
    private MishimaDbRepository<Note, Guid> Notes(MishimaWriteTransaction? tx = null)
    {
        return new MishimaDbRepository<Note, Guid>(_database, "notes", tx);
    }

    private static Note Read(Result<Note> result)
    {
        // Passing the error's message makes a failed read explain itself in the assertion output.
        Assert.True(result.IsSuccess(out var note, out var error), error?.Message);
        return note;
    }

    private static IError Failure(Result result)
    {
        Assert.True(result.IsError(out var error));
        return error;
    }

    [Fact]
    public void AddThenGetByIdReturnsEachEntityAsStored()
    {
        var first = new Note(Guid.NewGuid(), "first");
        var second = new Note(Guid.NewGuid(), "second");

        Assert.True(Notes().Add(first).IsSuccess());
        Assert.True(Notes().Add(second).IsSuccess());

        Assert.Equal(first, Read(Notes().GetById(first.Id)));
        Assert.Equal(second, Read(Notes().GetById(second.Id)));
    }

    [Fact]
    public void UpdateReplacesTheStoredValues()
    {
        var note = new Note(Guid.NewGuid(), "draft");
        Notes().Add(note);

        Assert.True(Notes().Update(note with { Title = "final" }).IsSuccess());

        Assert.Equal("final", Read(Notes().GetById(note.Id)).Title);
    }

    [Fact]
    public void RemoveDeletesOnlyThatEntity()
    {
        var removed = new Note(Guid.NewGuid(), "removed");
        var kept = new Note(Guid.NewGuid(), "kept");
        Notes().Add(removed);
        Notes().Add(kept);

        Assert.True(Notes().Remove(removed).IsSuccess());

        // After removal, a lookup reports NOT_FOUND rather than returning a default entity.
        Assert.Equal("NOT_FOUND", Failure(Notes().GetById(removed.Id)).Code);
        Assert.Equal(kept, Read(Notes().GetById(kept.Id)));
    }

    [Fact]
    public async Task UnitOfWorkMakesPendingWritesVisibleOnlyOnCommit()
    {
        var note = new Note(Guid.NewGuid(), "note");
        var archived = new Note(Guid.NewGuid(), "archived");
        var archive = new MishimaDbRepository<Note, Guid>(_database, "archive");

        using (var unitOfWork = new MishimaDbUnitOfWork(_database))
        {
            Assert.True(unitOfWork.Begin().IsSuccess());
            Assert.True(Notes(unitOfWork.WriteTransaction).Add(note).IsSuccess());
            // A second repository on the "archive" table shares the same transaction, so writes to
            // both tables commit together.
            Assert.True(new MishimaDbRepository<Note, Guid>(_database, "archive", unitOfWork.WriteTransaction).Add(archived).IsSuccess());
            // A second Begin while the first is still open is expected to fail with TXN_ACTIVE.
            Assert.Equal("TXN_ACTIVE", Failure(unitOfWork.Begin()).Code);

            // Repositories without the transaction must not see the pending rows before commit.
            Assert.False(Notes().GetById(note.Id).IsSuccess());
            Assert.False(archive.GetById(archived.Id).IsSuccess());

            Assert.True((await unitOfWork.CommitAsync()).IsSuccess());
        }

        Assert.Equal(note, Read(Notes().GetById(note.Id)));
        Assert.Equal(archived, Read(archive.GetById(archived.Id)));

        var discarded = new Note(Guid.NewGuid(), "discarded");
        // This unit is disposed without CommitAsync, so its pending add must be dropped and the
        // lookup below returns NOT_FOUND.
        using (var unitOfWork = new MishimaDbUnitOfWork(_database))
        {
            unitOfWork.Begin();
            Notes(unitOfWork.WriteTransaction).Add(discarded);
        }

        Assert.Equal("NOT_FOUND", Failure(Notes().GetById(discarded.Id)).Code);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task AddOfAnExistingIdFailsWithDuplicateNamingTheId(bool inUnitOfWork)
    {
        var note = new Note(Guid.NewGuid(), "note");
        Notes().Add(note);
        using var unitOfWork = new MishimaDbUnitOfWork(_database);
        // When inUnitOfWork is false, Begin is never called, and CommitAsync is still expected to
        // succeed below.
        if (inUnitOfWork) unitOfWork.Begin();

        var error = Failure(Notes(unitOfWork.WriteTransaction).Add(note with { Title = "again" }));

        Assert.Equal("DUPLICATE", error.Code);
        // The message must contain the id in Guid's default hyphenated text form.
        Assert.Contains(note.Id.ToString(), error.Message);
        Assert.True((await unitOfWork.CommitAsync()).IsSuccess());
        // The rejected add leaves the stored note untouched, with its original title.
        Assert.Equal(note, Read(Notes().GetById(note.Id)));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void UpdateAndRemoveOfAMissingIdFailWithNotFound(bool inUnitOfWork)
    {
        var missing = new Note(Guid.NewGuid(), "missing");
        using var unitOfWork = new MishimaDbUnitOfWork(_database);
        if (inUnitOfWork) unitOfWork.Begin();
        // An id that was never added must give NOT_FOUND for both Update and Remove, with or
        // without a transaction.
        var notes = Notes(unitOfWork.WriteTransaction);

        Assert.Equal("NOT_FOUND", Failure(notes.Update(missing)).Code);
        Assert.Equal("NOT_FOUND", Failure(notes.Remove(missing)).Code);
    }

    [Fact]
    public void GetByIdOfAnUnreadablePayloadFails()
    {
        Guid invalid = Guid.NewGuid(), empty = Guid.NewGuid();
        // Rows go straight through a database transaction, bypassing the repository, so that
        // payloads the repository would never write can be stored.
        Assert.True(_database.TryBeginWriteTransaction().IsSuccess(out var tx, out _));
        using (tx)
        {
            tx.TryInsertRow("notes", Row(invalid, "{not json"));
            tx.TryInsertRow("notes", Row(empty, "null"));
            Assert.True(tx.Commit().IsSuccess());
        }

        // A payload that fails to parse is expected to surface as an ExceptionError, whereas
        // "null" parses to no entity and gives CORRUPT.
        Assert.IsType<ExceptionError>(Failure(Notes().GetById(invalid)));
        Assert.Equal("CORRUPT", Failure(Notes().GetById(empty)).Code);
    }

    /// <summary>
    /// Builds a two-cell row with the id text first and the payload text second.
    /// </summary>
    private static ImmutableArray<MishimaCellValue> Row(Guid id, string payload)
    {
        return ImmutableArray.Create(MishimaCellValue.Utf8String(id.ToString()), MishimaCellValue.Utf8String(payload));
    }
}
