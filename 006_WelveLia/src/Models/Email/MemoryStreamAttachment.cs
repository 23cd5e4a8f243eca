/*
 * Describes a file attachment whose content is held in a MemoryStream.
 */
using WelveLia.Domain.Core.Notifications.Email.Interfaces;

namespace WelveLia.Models.Email;

public record MemoryStreamAttachment(string Name, string ContentType, MemoryStream File) : IAttachment<MemoryStream>
{
	/// <summary>
	/// The public setters let callers rename an attachment or replace its stream after
	/// construction.
	/// </summary>
	public string Name { get; set; } = Name;

	public string ContentType { get; set; } = ContentType;

	public MemoryStream File { get; set; } = File;
}
