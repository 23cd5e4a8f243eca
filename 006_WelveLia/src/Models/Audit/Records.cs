/*
 * Records naming an audited operation's object and its subject, each with an optional address.
 */
using System;

namespace WelveLia.Models.Audit;

public record OperationObject(string Object, string? Name = null, string? Address = null);

public record OperationSubject(string? Subject = null, string? Address = null);
