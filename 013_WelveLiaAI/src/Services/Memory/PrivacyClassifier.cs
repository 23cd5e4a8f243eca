using System.Text.RegularExpressions;
using WelveLia.AI.Models.Memory;

namespace WelveLia.AI.Services.Memory;

/// <summary>
/// Marks memory text as sensitive when it carries personal or secret data: e-mail addresses,
/// phone or card numbers, IBANs, or a password/token next to its value.
/// </summary>
public sealed partial class PrivacyClassifier : IPrivacyClassifier
{
    private static readonly (Regex Pattern, string Reason)[] Rules =
    [
        (EmailRegex(), "email"),
        (CardRegex(), "card-number"),
        (IbanRegex(), "iban"),
        (PhoneRegex(), "phone"),
        (SecretRegex(), "secret"),
    ];

    public MemoryClassification ClassifyDeterministic(string text)
    {
        foreach (var (pattern, reason) in Rules)
            if (pattern.IsMatch(text))
                return new MemoryClassification(true, reason);
        return new MemoryClassification(false);
    }

    public Task<MemoryClassification> ClassifyAsync(string text, CancellationToken cancellationToken = default) =>
        Task.FromResult(ClassifyDeterministic(text));

    [GeneratedRegex(@"[\w.+-]+@[\w-]+\.[\w.-]+")] private static partial Regex EmailRegex();
    [GeneratedRegex(@"\b(?:\d[ -]?){13,19}\b")] private static partial Regex CardRegex();
    [GeneratedRegex(@"\b[A-Z]{2}\d{2}[A-Z0-9]{11,30}\b")] private static partial Regex IbanRegex();
    [GeneratedRegex(@"\+?\d[\d\s()-]{9,}\d")] private static partial Regex PhoneRegex();
    [GeneratedRegex(@"(?i)\b(password|passwd|пароль|token|токен|api[-_ ]?key|secret)\b\s*[:=]?\s*\S+")] private static partial Regex SecretRegex();
}
