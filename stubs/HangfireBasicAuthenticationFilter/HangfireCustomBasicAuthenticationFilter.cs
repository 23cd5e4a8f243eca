// Stand-in for HangfireBasicAuthenticationFilter's HangfireCustomBasicAuthenticationFilter: lets the
// dashboard through only with HTTP Basic credentials equal to User and Pass; otherwise answers 401 with a
// Basic challenge.
using System.Net.Http.Headers;
using System.Text;
using Hangfire.Dashboard;

namespace HangfireBasicAuthenticationFilter;

public class HangfireCustomBasicAuthenticationFilter : IDashboardAuthorizationFilter
{
    public string User { get; set; }
    public string Pass { get; set; }

    public bool Authorize(DashboardContext context)
    {
        var http = context.GetHttpContext();
        if (AuthenticationHeaderValue.TryParse(http.Request.Headers.Authorization, out var header)
            && "Basic".Equals(header.Scheme, StringComparison.OrdinalIgnoreCase) && header.Parameter != null)
        {
            try
            {
                var pair = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter)).Split(':', 2);
                if (pair.Length == 2 && !string.IsNullOrEmpty(User) && pair[0] == User && pair[1] == Pass)
                    return true;
            }
            catch (FormatException) { }
        }

        http.Response.StatusCode = 401;
        http.Response.Headers.WWWAuthenticate = "Basic realm=\"Hangfire Dashboard\"";
        return false;
    }
}
