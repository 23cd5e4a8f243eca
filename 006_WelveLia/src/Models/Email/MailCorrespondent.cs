/*
 * Holds an email correspondent's display name and address as a record implementing ICorrespondent.
 */
using WelveLia.Domain.Core.Notifications.Email.Interfaces;

namespace WelveLia.Models.Email;

public record MailCorrespondent(string Name, string Address) : ICorrespondent;
