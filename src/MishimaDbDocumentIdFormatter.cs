namespace Velreza.Repository.MishimaDb;

using System.Globalization;

/// <summary>
///     The id's text in the invariant culture: both the stored primary key and the lookup key.
/// </summary>
internal static class MishimaDbDocumentIdFormatter
{
    internal static string Format<TId>(TId id)
    {
        return string.Create(CultureInfo.InvariantCulture, $"{id}");
    }
}
