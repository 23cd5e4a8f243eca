/*
 * Turns operation outcomes into MVC action results. On success, a generic overload serializes the
 * operation's result, a projection's output or a SuccessResponse payload with status 200. Every
 * failure path goes through the non-generic CreateResponse, or its custom-message variant, which
 * maps StatusOperation to an ErrorResponse with status 404, 403 or 400. Overloads that take a func
 * call it only after a successful operation and turn any exception it throws into a 400.
 * MakeErrorResponse takes an ActionContext and returns an IActionResult, so it fits an
 * invalid-model-state response factory.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using WelveLia.Domain.Common.Interfaces;
using WelveLia.SerializationTypes.Responses;
using WelveLia.Shared.Operations;

namespace WelveLia.Helpers;

public static class ResponseHelper
{
    /// <summary>
    /// The status code defaults to 400, and the payload is serialized as JSON with that status.
    /// </summary>
    public  static IActionResult ErrorResponse(string message, int statusCode = StatusCodes.Status400BadRequest)
    {
        ErrorResponse payload = new(message);

        return new JsonResult(payload)
        {
            StatusCode = statusCode
        };
    }

    /// <summary>
    /// When the caller has no entity id, id is left at 0, the default for int.
    /// </summary>
    public static IActionResult SuccessResponse(string message, int id = default)
    {
        SuccessResponse payload = new(message, id);
        
        return new JsonResult(payload)
        {
            StatusCode = StatusCodes.Status200OK
        };
    }

    /// <summary>
    /// On success the operation's result is ignored and only the message is returned. Failures fall
    /// through to the status mapping.
    /// </summary>
    public static IActionResult CreateResponse(IOperationResult operation, string message)
    {
        if (operation.Status == StatusOperation.Success)
        {
            return SuccessResponse(message);
        }

        return CreateResponse(operation);
    }
    /// <summary>
    /// On success the bare Result is serialized without a SuccessResponse wrapper. On failure, the
    /// cast selects the non-generic mapping; without the cast the call would resolve back to this
    /// same generic overload.
    /// </summary>
    public static IActionResult CreateResponse<T>(IOperationResult<T> operation)
    {
        if (operation.Status == StatusOperation.Success)
        {
            return new JsonResult(operation.Result)
            {
                StatusCode = StatusCodes.Status200OK,
            };
        }

        return CreateResponse((IOperationResult)operation);
    }

    /// <summary>
    /// The IEntity&lt;int&gt; constraint lets a success report the entity's Id next to the message.
    /// </summary>
    public static IActionResult CreateResponse<T>(IOperationResult<T> operation, string message)
        where T : IEntity<int>
    {
        if (operation.Status == StatusOperation.Success)
        {
            return SuccessResponse(message, operation.Result.Id);
        }

        return CreateResponse((IOperationResult)operation);
    }

    /// <summary>
    /// The func runs only after success, and its output, not operation.Result, becomes the body. If
    /// it throws, the exception message is returned with status 400.
    /// </summary>
    public static IActionResult CreateResponse<TIn, TOut>(
    IOperationResult<TIn> operation,
    Func<TOut> func)
    {
        if (operation.Status != StatusOperation.Success)
            return CreateResponse((IOperationResult)operation);

        try
        {
            TOut? result = func();
            return new JsonResult(result)
            {
                StatusCode = StatusCodes.Status200OK
            };
        }
        catch (Exception ex)
        {
            return ErrorResponse(ex.Message);
        }
    }

    /// <summary>
    /// Awaits func. An exception thrown synchronously by func and one raised by the awaited task
    /// both reach the catch and become a 400.
    /// </summary>
    public static async Task<IActionResult> CreateResponseAsync<TIn, TOut>(
    IOperationResult<TIn> operation,
    Func<Task<TOut>> func)
    {
        if (operation.Status != StatusOperation.Success)
            return CreateResponse((IOperationResult)operation);

        try
        {
            TOut? result = await func();
            return new JsonResult(result)
            {
                StatusCode = StatusCodes.Status200OK
            };
        }
        catch (Exception ex)
        {
            return ErrorResponse(ex.Message);
        }
    }

    /// <summary>
    /// On failure this uses the custom-message mapping instead of the plain one.
    /// </summary>
    public static IActionResult CreateResponse<TIn,TOut>(IOperationResult<TIn> operation,Func<TOut> func, CustomMessagesWithStatusOperation messages)
    {
        if (operation.Status == StatusOperation.Success)
        {
            try 
            {
                return new JsonResult(func())
                {
                    StatusCode = StatusCodes.Status200OK,
                };
            }
            catch (Exception ex)
            {
                return ErrorResponse(ex.Message);
            }
        }

        return CreateResponse(operation, messages);
    }

    /// <summary>
    /// Every status except NotFound and AccessDenied becomes a 400. The message is
    /// operation.Exception?.Message, so it is null when no exception is attached.
    /// </summary>
    public static IActionResult CreateResponse(IOperationResult operation)
    {
        return operation.Status switch 
        {
            StatusOperation.NotFound => ErrorResponse(operation.Exception?.Message, StatusCodes.Status404NotFound),
            StatusOperation.AccessDenied => ErrorResponse(operation.Exception?.Message, StatusCodes.Status403Forbidden),
            _ => ErrorResponse(operation.Exception?.Message),
        };
    }

    /// <summary>
    /// A custom message replaces the exception's message only when it is not empty. For example,
    /// NotFoundMessage "Task missing" gives a 404 with that text, and an empty one gives the
    /// exception's message. Aborted maps to 403.
    /// </summary>
    public static IActionResult CreateResponse(IOperationResult operation, CustomMessagesWithStatusOperation messages)
    {
        return operation.Status switch 
        {
            StatusOperation.NotFound => ErrorResponse(messages.NotFoundMessage == string.Empty ? operation.Exception?.Message : messages.NotFoundMessage, StatusCodes.Status404NotFound),
            StatusOperation.AccessDenied => ErrorResponse(messages.AccessDeniedMessage == string.Empty ? operation.Exception?.Message : messages.AccessDeniedMessage, StatusCodes.Status403Forbidden),
            StatusOperation.Exception  => ErrorResponse(messages.ExceptionMessage == string.Empty ? operation.Exception?.Message : messages.ExceptionMessage, StatusCodes.Status400BadRequest),
            StatusOperation.Aborted => ErrorResponse(messages.AbortedMessage == string.Empty ? operation.Exception?.Message : messages.AbortedMessage, StatusCodes.Status403Forbidden),
            _ => ErrorResponse(operation.Exception?.Message),
        };
    }

    /// <summary>
    /// The property initializers run only through a constructor call. So new() yields empty
    /// strings, while default(...) leaves every property null.
    /// </summary>
    public readonly record struct CustomMessagesWithStatusOperation()
    {
        public string SuccessMessage { get; init; } = string.Empty;
        public string AccessDeniedMessage { get; init; } = string.Empty;
        public string NotFoundMessage { get; init; } = string.Empty;
        public string AbortedMessage { get; init; } = string.Empty;
        public string ExceptionMessage { get; init; } = string.Empty;
    }

    /// <summary>
    /// Each ModelState entry that has errors overwrites input. The message therefore comes from the
    /// first error of the last such entry, and with no errors at all the generic text remains. The
    /// result is a 400 with the problem+json content type.
    /// </summary>
    public static IActionResult MakeErrorResponse(ActionContext context)
    {
        var input = new ErrorResponse("The input was not valid");
        foreach (var value in context.ModelState)
        {
            if (value.Value.Errors.Count > 0)
            {
                input = new ErrorResponse(GetErrorMessage(value.Value.Errors[0]));
            }
        }
        var response = new BadRequestObjectResult(input);
        response.ContentTypes.Add("application/problem+json");
        return response;
    }

    /// <summary>
    /// A null or empty ErrorMessage, such as on an error that carries only an exception, falls back
    /// to the generic text.
    /// </summary>
    private static string GetErrorMessage(ModelError error)
    {
        return string.IsNullOrEmpty(error.ErrorMessage) ?
            "The input was not valid"
            : error.ErrorMessage;
    }
}
