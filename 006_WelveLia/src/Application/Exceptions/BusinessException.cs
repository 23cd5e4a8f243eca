/*
 * Abstract base for business-rule exceptions; subclasses pick a protected constructor to pass a
 * message, an inner cause, or neither.
 */
using System;

namespace WelveLia.Application.Exceptions
{
   public abstract class BusinessException : Exception
   {
      protected BusinessException() { }

      protected BusinessException(string message) : base(message) { }

      protected BusinessException(string message, Exception inner) : base(message, inner) { }
   }
}
