/*
 * Builds MIME mail messages and sends them over SMTP with MailKit, and can also test an SMTP
 * connection. TrySendMailAsync reads the stored mail settings, connects through ISmtpConnector,
 * builds the message with CreateMimeMessage and sends it. CheckConnectAndAuthorizationSmtp only
 * runs the connector with the options it is given. Each call creates and disposes its own
 * SmtpClient, so no connection is shared between calls. Both public methods catch every exception
 * and turn it into a result value instead of throwing.
 */
using System.Text;
using MailKit.Net.Smtp;
using MimeKit;
using MimeKit.Text;
using WelveLia.Domain.Core.Notifications.Email.Interfaces;
using WelveLia.Infrastructure.Notification.Options;
using WelveLia.Models.Email;
using WelveLia.Services.Interfaces;
using WelveLia.Services.Interfaces.Core.Notification;
namespace WelveLia.Infrastructure.Notification;

public class MailService : IMailService
{
	private readonly ILogger<MailService> _logger;
	private readonly ISettingsService _settingsService;
	private readonly ISmtpConnector _smtpConnector;

	public MailService(ILogger<MailService> logger, ISettingsService settingsService, ISmtpConnector smtpConnector)
	{
		_logger = logger;
		_settingsService = settingsService;
		_smtpConnector = smtpConnector;
	}

	/// <summary>
	/// A null error message in the result means Connect returned without throwing; otherwise the
	/// caught exception's message is returned.
	/// </summary>
	public async Task<SmtpTestResult> CheckConnectAndAuthorizationSmtp(SmtpConnectionOptions options,
		CancellationToken cancellationToken)
	{
		try
		{
			using var smtp = new SmtpClient();

			await _smtpConnector.Connect(smtp, options, cancellationToken);

			return new SmtpTestResult(null);
		}
		catch (Exception e)
		{
			return new SmtpTestResult(e.Message);
		}
	}


	public async Task<bool> TrySendMailAsync(IMailMessage<MemoryStream> request,
		CancellationToken cancellationToken = default)
	{
		try
		{
			var mailSettings = await _settingsService.GetMailSettingsObjectAsync(cancellationToken);

			// With no settings, no SmtpClient is created and the caller only gets false.
			if (mailSettings is null)
			{
				_logger.LogError("Settings for smtp are missing or inactive in the system, sending mail messages is not possible.");
				return false;
			}
			
			using var smtp = new SmtpClient();

			await _smtpConnector.Connect(smtp, new SmtpConnectionOptions
				{
					Server = mailSettings.Server,
					Port = mailSettings.Port,
					UseSsl = mailSettings.UseSsl,
					UseTls = mailSettings.UseTls,
					UseAnonymousAuth = mailSettings.UseAnonymousAuth,
					Credentials = new SmtpCredentials
					{
						Login = mailSettings.Login,
						Password = mailSettings.Password
					},
				}, cancellationToken);

			// The message is built only after the connection is open, so an ArgumentException or
			// NotImplementedException from CreateMimeMessage lands in the catch below, is logged
			// and is reported as false.
			await smtp.SendAsync(CreateMimeMessage(request, mailSettings), cancellationToken);

			return true;
		}
		catch (Exception e)
		{
			_logger.LogError(e, e.Message);
			return false;
		}
	}

	private MimeMessage CreateMimeMessage(IMailMessage<MemoryStream> request, IMailSettings mailSettings)
	{
		var msg = new MimeMessage();

		// A sender on the request overrides the From address in the mail settings.
		if (request.Sender is null)
		{
			msg.From.Add(new MailboxAddress(Encoding.UTF8, mailSettings.From.Name, mailSettings.From.Address));
		}
		else
		{
			msg.From.Add(new MailboxAddress(Encoding.UTF8, request.Sender.Name, request.Sender.Address));
		}

		if (request.Recipients is { Count: 0 })
		{
			throw new ArgumentException("Recipients");
		}

		msg.To.AddRange(request.Recipients.Select(x => new MailboxAddress(Encoding.UTF8, x.Name, x.Address)));

		// Copy recipients are optional; a null or empty list adds no Cc addresses.
		if (request.CopyRecipients is { Count: > 0 })
		{
			msg.Cc.AddRange(request.CopyRecipients.Select(x => new MailboxAddress(x.Name, x.Address)));
		}

		msg.Subject = request.Subject;

		var bodyBuilder = new Multipart("mixed");

		// The text case is tested first, so a request implementing both message interfaces gets a
		// plain-text part only. An empty text or HTML body adds no part, which leaves attachments
		// as the only content.
		switch (request)
		{
			case IMailTextMessage<MemoryStream>:
			{
				var messageData = (IMailTextMessage<MemoryStream>)request;
				if (!string.IsNullOrEmpty(messageData.TextMessage))
				{
					bodyBuilder.Add(new TextPart(TextFormat.Plain) { Text = messageData.TextMessage });
				}

				break;
			}
			case IMailHtmlMessage<MemoryStream>:
			{
				var messageData = (IMailHtmlMessage<MemoryStream>)request;
				if (!string.IsNullOrEmpty(messageData.HtmlBody))
				{
					bodyBuilder.Add(new TextPart(TextFormat.Html) { Text = messageData.HtmlBody });
				}
        
				break;
			}
			default:
				throw new NotImplementedException("Unknown type of mail message");
		}


		if (request.Attachments is { Count: > 0 })
		{
			foreach (var attachment in request.Attachments)
			{
				// Each attachment becomes its own part of the multipart/mixed body, encoded as
				// Base64 under its Name, with the stream from File as content.
				bodyBuilder.Add(new MimePart(attachment.ContentType)
				{
					Content = new MimeContent(attachment.File),
					ContentDisposition = new ContentDisposition(ContentDisposition.Attachment),
					ContentTransferEncoding = ContentEncoding.Base64,
					FileName = attachment.Name,
				});
			}
		}

		msg.Body = bodyBuilder;

		return msg;
	}
}
