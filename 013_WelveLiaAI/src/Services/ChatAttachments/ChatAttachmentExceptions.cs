/*
 * Exception types the attachment upload path throws to reject a file or an over-limit session.
 */
namespace WelveLia.AI.Services.ChatAttachments;

public sealed class InvalidContentTypeException(string message) : Exception(message);

public sealed class MaxPendingExceededException(string message) : Exception(message);
