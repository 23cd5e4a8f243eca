using WelveLia.Domain.Core.Notifications.Email.Interfaces;
using WelveLia.Domain.Gpt.Enums;

namespace WelveLia.SerializationTypes;

/// <summary>The directory login settings, read from the AdLogin group.</summary>
public class LdapSettings
{
    public bool Enabled { get; set; }
    public int LdapSearchSizeLimit { get; set; }
    public bool LazyImportExcludeGroups { get; set; }
    public bool LdapMatchingRuleInChain { get; set; }
    public bool IsNotConcurrent { get; set; }
}

/// <summary>The allocation settings, read from the Allocation group.</summary>
public class AllocationSettings
{
    public bool Enabled { get; set; }
    /// <summary>The option values of the Fields setting, comma-separated.</summary>
    public string AllocationFields { get; set; }
}

/// <summary>The AI chat settings: whether it is on, the model in use and each model's binding.</summary>
public class ChatAiSettings
{
    public bool Enabled { get; set; }
    public AiModelType ActiveModelType { get; set; }
    public List<ChatAiSetting> Settings { get; set; } = [];
}

public class ChatAiSetting
{
    public AiModelType Type { get; set; }
    public bool Enabled { get; set; }
    /// <summary>Encrypted; the caller decrypts it.</summary>
    public string BindingSecret { get; set; }
    public string Version { get; set; }
}

/// <summary>The mail client settings, read from the MailSettings group.</summary>
public class MailSettings(string smptServer, int smptPort, ICorrespondent from, string smptLogin, string smptPassword,
    bool smptUseSsl, bool smptUseTls, bool smptUseAnonymousAuth) : IMailSettings
{
    public string Server { get; } = smptServer;
    public int Port { get; } = smptPort;
    public ICorrespondent? From { get; } = from;
    public string? Login { get; } = smptLogin;
    public string? Password { get; } = smptPassword;
    public bool UseSsl { get; } = smptUseSsl;
    public bool UseTls { get; } = smptUseTls;
    public bool UseAnonymousAuth { get; } = smptUseAnonymousAuth;
}
