/*
 * Request for creating or editing a chat message tied to a process version, with optional start
 * and end coordinates, reply flag and edit date, plus its FluentValidation validator. Only Text is
 * checked; every other field is accepted as sent.
 */
using System;
using System.Collections.Generic;
using FluentValidation;

namespace WelveLia.InputModels
{
    public class ChatMessageRequest
    {
        public Guid Id { get; set; }
        public string Text { get; set; }
        public Guid ProcessId { get; set; }
        public int ProcessVersion { get; set; }
        public List<Guid> Ids { get; set; }
        public double? StartX { get; set; }
        public double? StartY { get; set; }
        public double? EndX { get; set; }
        public double? EndY { get; set; }
        public bool IsReply { get; set; }
        public Guid ParentId { get; set; }
        public DateTime? EditDate { get; set; }
    }

    public sealed class ChatMessageRequestValidator : AbstractValidator<ChatMessageRequest>
    {
        public ChatMessageRequestValidator()
        {
            // FluentValidation's NotEmpty rejects null, empty and whitespace-only text, so a
            // message must contain visible characters.
            RuleFor(x => x.Text).NotEmpty();
        }
    }
}
