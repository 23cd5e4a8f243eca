namespace WelveLia.Domain.Core.Identity.Enums
{
    /// <summary>
    /// No member is 0, so an unset default value matches no connector type.
    /// </summary>
    public enum UserConnectorType
    {
        /// <summary>
        /// Active Directory
        /// </summary>
        Ldap = 1,
        /// <summary>
        /// OpenID
        /// </summary>
        OpenId = 2,
    }
}
