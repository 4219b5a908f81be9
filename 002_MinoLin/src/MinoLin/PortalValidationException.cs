/*
 * An exception that can carry an integer error code and, when given one, builds its message from
 * it.
 */
using System;


namespace MinoLin
{
  public class PortalValidationException : Exception
  {
    public PortalValidationException()
    { }

    public PortalValidationException(int data) : base( FormatMessage( data ) )
    {
      this.Code = data;
    }

    public PortalValidationException(string message) : base(message)
    { }

    public PortalValidationException(int data, Exception inner) : base(FormatMessage(data), inner)
    { 
      this.Code = data;
    }

    public PortalValidationException(string message, Exception inner) : base(message, inner)
    { }

    /// <summary>
    /// Set only by the constructors taking an int; the others leave it at 0.
    /// </summary>
    public int Code { get; }

    /// <summary>
    /// For example, data 42 yields "Token Validation Error 42."
    /// </summary>
    private static string FormatMessage( int data ) =>
      $"Token Validation Error {data}.";
  }
}
