namespace WelveLia.Infrastructure.Auth.Ldap;

/// <summary>
/// Values are explicit and non-sequential; reordering members leaves them unchanged.
/// </summary>
public enum LdapAuthTypeEnum
{
    Simple = 10,    
    GSSAPI = 90,
}

/// <summary>
/// Values follow the LDAP result codes, so each must keep its number; gaps are codes with no member
/// here. Success is 0, so a default value reads as success.
/// </summary>
public enum LdapErrorCodes
{
    /// <summary>
    /// Операция прошла успешно.
    /// </summary>
    Success = 0,

    /// <summary>
    /// Ошибка выполнения операции.
    /// </summary>
    OperationsError = 1,

    /// <summary>
    /// Было запрошено соединение с более строгим типом аутентификации.
    /// </summary>
    StrongAuthenticationRequired = 7,

    /// <summary>
    /// Невозможно обработать запрос, но система может попробовать еще раз по другой ссылке.
    /// </summary>
    Referral = 10,

    /// <summary>
    /// Указанное расширение протокола не распознается, но критично для выполнения операции.
    /// </summary>
    UnavailableCriticalExtension = 12,

    /// <summary>
    /// Для операции требуется защищённое соединение. 
    /// </summary>
    ConfidentialityRequired = 13,

    /// <summary>
    /// SASL-привязка ещё выполняется.
    /// </summary>
    SaslBindInProgress = 14,

    /// <summary>
    /// Указанный атрибут отсутствует у объекта.
    /// </summary>
    NoSuchAttribute = 16,

    /// <summary>
    /// Неопределённый тип атрибута. 
    /// </summary>
    UndefinedAttributeType = 17,

    /// <summary>
    /// Объект не существует.
    /// </summary>
    NoSuchObject = 32,

    /// <summary>
    /// Имеется ошибка в указанном отличительном имени.
    /// </summary>
    InvalidDnSyntax = 34,

    /// <summary>
    /// Неподходящий тип аутентификации.
    /// </summary>
    InappropriateAuthentication = 48,

    /// <summary>
    /// Указаны неверные настройки соединения или прав доступа. 
    /// </summary>
    InvalidCredentials = 49,

    /// <summary>
    /// Сервер недоступен. 
    /// </summary>
    ServerIsUnavailable = 51,

    /// <summary>
    /// Локальная ошибка, при которой нельзя проверить закодированные данные.
    /// </summary>
    LocalError = 52,

    /// <summary>
    /// Сервер отказывается выполнять операцию.
    /// </summary>
    ServerIsUnwillingToPerform = 53,

    /// <summary>
    /// Удаленный сервер LDAP не поддерживает шифрование, которое требуется для запрошенной операции. 
    /// </summary>
    EncryptionRequired = 54,

    /// <summary>
    /// Нарушены правила именования объекта. 
    /// </summary>
    NamingViolation = 64,

    /// <summary>
    /// Нарушены правила класса объекта.
    /// </summary>
    ObjectClassViolation = 65,

    /// <summary>
    /// Объект уже существует.
    /// </summary>
    EntryAlreadyExists = 68,

    /// <summary>
    /// Атрибут или значение уже существует.
    /// </summary>
    AttributeOrValueExists = 69,

    /// <summary>
    /// Codes absent from this enum have no named member, so casting one yields an unnamed value
    /// rather than Other.
    /// </summary>
    Other = 80
}
