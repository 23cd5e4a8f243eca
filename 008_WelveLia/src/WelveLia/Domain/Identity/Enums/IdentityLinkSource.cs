namespace WelveLia.Domain.Identity.Enums;

/// <summary>Where a user–employee link comes from; stored as int (0 for links predating the column).</summary>
public enum IdentityLinkSource
{
    Evvivio = 0
}
