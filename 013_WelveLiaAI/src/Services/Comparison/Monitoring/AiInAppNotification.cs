/*
 * Holds a notification's recipient, project, title, body and reference id.
 */
using System;

namespace WelveLia.AI.Services.Comparison.Monitoring;

public sealed record AiInAppNotification(
    Guid RecipientUserId,
    long ProjectId,
    string Title,
    string Body,
    Guid ReferenceId);
