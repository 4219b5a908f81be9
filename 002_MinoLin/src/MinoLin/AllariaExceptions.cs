namespace MinoLin;

/// <summary>
/// Base of every error MinoLin raises while talking to the portal or the database.
/// </summary>
public class AllariaException : Exception
{
    public AllariaException() { }
    public AllariaException(string message) : base(message) { }
    public AllariaException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>The portal could not be reached.</summary>
public class AllariaConnectionException : AllariaException
{
    public AllariaConnectionException(string message) : base(message) { }
    public AllariaConnectionException(string message, Exception inner) : base(message, inner) { }
}

/// <summary>A statement that writes failed, or its request could not be sent.</summary>
public class AllariaWriteException : AllariaException
{
    public AllariaWriteException(string message) : base(message) { }
}

/// <summary>A statement that reads failed.</summary>
public class AllariaReadException : AllariaException
{
    public AllariaReadException(string message) : base(message) { }
}

/// <summary>The row asked for by its key was not found.</summary>
public class AllariaReadIndexNotFoundException : AllariaReadException
{
    public AllariaReadIndexNotFoundException(string message) : base(message) { }
}

/// <summary>Beginning, committing or rolling back a transaction failed.</summary>
public class AllariaTransactionException : AllariaException
{
    public AllariaTransactionException(string message) : base(message) { }
}

/// <summary>No portal interface is set.</summary>
public class AllariaPortalException : AllariaException
{
    public AllariaPortalException(string message) : base(message) { }
}
