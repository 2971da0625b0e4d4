/*
 * Demonstrates the repository API against an in-memory database. It stores the command-line names,
 * or two defaults when none are given, and reads each one back. Then it retries one add, renames
 * the first entity, removes the last, and adds two more inside a unit of work that are read back
 * after CommitAsync. Every outcome goes through Describe, which prints "ok" or the read value, or
 * otherwise the error's code and message. All repositories share one database and its "people"
 * table.
 */
namespace Velreza.Repository.MishimaDb.Example;

using global::MishimaDb;
using Velreza.Domain;
using Velreza.Result;

internal sealed record Person(Guid Id, string Name) : IEntity<Guid>;

internal static class Program
{
    private static async Task Main(string[] args)
    {
        var names = args.Length > 0 ? args : ["Ada", "Grace"];
        var database = new MishimaLiveDatabase(MishimaDbEntitySchemas.CreateSchema("people"));
        var people = new MishimaDbRepository<Person, Guid>(database, "people");

        var added = names.Select(name => new Person(Guid.NewGuid(), name)).ToList();
        foreach (var person in added)
            Console.WriteLine($"Add {person.Name}: {Describe(people.Add(person))}; read back: {Describe(people.GetById(person.Id))}");

        // Adds an id that is already stored, so this prints a failure rather than "ok"; the tests
        // expect code DUPLICATE here.
        Console.WriteLine($"Add {added[0].Name} again: {Describe(people.Add(added[0]))}");

        // A with-copy keeps the same Id, so Update targets the row added above.
        var renamed = added[0] with { Name = $"{added[0].Name} (renamed)" };
        Console.WriteLine($"Update: {Describe(people.Update(renamed))}; read back: {Describe(people.GetById(renamed.Id))}");

        // This takes the last added entity; with a single name argument it is the renamed first
        // one, which then disappears.
        var removed = added[^1];
        Console.WriteLine($"Remove {removed.Name}: {Describe(people.Remove(removed))}; GetById: {Describe(people.GetById(removed.Id))}");

        using var unitOfWork = new MishimaDbUnitOfWork(database);
        Console.WriteLine($"Unit of work Begin: {Describe(unitOfWork.Begin())}");
        // WriteTransaction is read after Begin, so this repository writes through the transaction
        // Begin opened, while the plain people repository keeps reading committed rows.
        var inUnit = new MishimaDbRepository<Person, Guid>(database, "people", unitOfWork.WriteTransaction);
        Person[] more = [new(Guid.NewGuid(), "Linus"), new(Guid.NewGuid(), "Barbara")];
        foreach (var person in more)
            Console.WriteLine($"Add {person.Name} in the unit of work: {Describe(inUnit.Add(person))}");

        Console.WriteLine($"CommitAsync: {Describe(await unitOfWork.CommitAsync())}");
        // These reads use the repository without the transaction, so they only find rows that the
        // commit made visible.
        foreach (var person in more)
            Console.WriteLine($"Read back {person.Name}: {Describe(people.GetById(person.Id))}");

        Console.WriteLine($"Capabilities: {unitOfWork.Capabilities}");
    }

    private static string Describe(Result result)
    {
        return result.IsError(out var error) ? $"{error.Code}: {error.Message}" : "ok";
    }

    /// <summary>
    /// GetById calls pick this overload because Result&lt;T&gt; is more specific than Result, so
    /// the read value is printed on success.
    /// </summary>
    private static string Describe<T>(Result<T> result)
    {
        return result.IsSuccess(out var value, out var error) ? $"{value}" : $"{error.Code}: {error.Message}";
    }
}
