namespace MinoLin;

/// <summary>
/// Guards a value that is written into SQL text.
/// </summary>
public static class AntiSqlInjection
{
    /// <summary>
    /// Gives the value back; a value that would end the statement or open a comment throws.
    /// </summary>
    public static string ValidateSqlValue(string value)
    {
        if (value.Contains(';') || value.Contains("--") || value.Contains("/*"))
            throw new ArgumentException($"The value '{value}' is not allowed in a SQL statement.", nameof(value));
        return value;
    }
}
