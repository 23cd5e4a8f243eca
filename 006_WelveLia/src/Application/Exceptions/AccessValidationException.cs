/*
 * Exception for access-validation failures; a given message is also kept in CustomMessage, which
 * stays empty when the parameterless constructor is used.
 */
using System;

namespace WelveLia.Application.Exceptions
{
   public class AccessValidationException : Exception
   {
      public string CustomMessage { get; private init; } = string.Empty;

      public AccessValidationException(string message) : base(message)
      {
         this.CustomMessage = message;
      }

      public AccessValidationException() : base()
      {
      }
   }
}
