// In-memory stand-in for the Mishima storage engine, which no registry serves: only what src/ calls.
namespace MishimaWire;

public enum MishimaWireType
{
    Utf8String
}

/// <summary>
///     One cell of a row, compared by value so that primary keys and row filters can match it.
/// </summary>
public sealed record MishimaCellValue
{
    private readonly string _utf8String;

    private MishimaCellValue(string utf8String)
    {
        _utf8String = utf8String;
    }

    public static MishimaCellValue Utf8String(string value)
    {
        return new MishimaCellValue(value);
    }

    public string GetUtf8String()
    {
        return _utf8String;
    }
}
