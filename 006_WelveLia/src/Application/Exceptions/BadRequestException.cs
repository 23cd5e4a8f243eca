/*
 * Exception carrying a message that describes a rejected request.
 */
using System;

namespace WelveLia.Application.Exceptions
{
   public class BadRequestException : Exception
   {
      public BadRequestException(string message) : base(message) { }

   }
}
