/*
 * Settings bound from the SecuritySettings configuration section, including the nested JWT
 * settings.
 */
using WelveLia.Infrastructure.Auth.Jwt;

namespace WelveLia.Infrastructure.Auth;

public class SecuritySettings
{
    public string Provider { get; set; }

    public bool RequireConfirmedAccount { get; set; }

    public JwtSettings JwtSettings { get; set; }
}
