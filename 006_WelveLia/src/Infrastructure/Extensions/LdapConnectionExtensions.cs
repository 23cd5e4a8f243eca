using System.DirectoryServices.Protocols;
using SearchOption = System.DirectoryServices.Protocols.SearchOption;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Logging;
using WelveLia.Infrastructure.Auth.Ldap;
using WelveLia.Shared.Operations;

namespace WelveLia.Infrastructure.Extensions;

/// <summary>
/// Provides extension methods for performing common LDAP operations on <see cref="LdapConnection"/> instances, such as sending requests and searching directory entries asynchronously.
/// </summary>
public static class LdapConnectionExtensions
{
    /// <summary>
    /// Sends a directory request asynchronously and returns the response from the LDAP server.
    /// </summary>
    /// <remarks>When the specified <paramref name="ldapConnection"/> is an instance of <c>LdapConnectionDecorator</c> and
    /// <paramref name="directoryRequest"/> is a <c>SearchRequest</c>, additional logging may be performed for diagnostic
    /// purposes.</remarks>
    /// <param name="ldapConnection">The LDAP connection to use when sending the request. Cannot be null.</param>
    /// <param name="directoryRequest">The directory request to send to the LDAP server. Cannot be null.</param>
    /// <param name="cancellationToken">A token that can be used to cancel the asynchronous operation.</param>
    /// <returns>A task that represents the asynchronous operation. The task result contains the response from the LDAP
    /// server.</returns>
    public static Task<DirectoryResponse> SendRequestAsync(this LdapConnection ldapConnection, DirectoryRequest directoryRequest, CancellationToken cancellationToken)
    {
        // Only search requests sent through the decorator get logged, because the decorator is the
        // only connection type that carries a logger.
        if (directoryRequest is SearchRequest searchRequest
            && ldapConnection is LdapConnectionDecorator ldapConnectionDecorator)
            ldapConnectionDecorator.Logger.LogLdapSearchRequest(searchRequest);

        // The callback-style Begin/End pair is wrapped in a task. WaitAsync only stops the wait on
        // cancellation; the request already sent is not aborted. NoPartialResultSupport means the
        // whole response arrives through EndSendRequest.
        return Task.Factory.FromAsync(ldapConnection.BeginSendRequest, ldapConnection.EndSendRequest, directoryRequest, PartialResultProcessing.NoPartialResultSupport, null)
            .WaitAsync(cancellationToken);
    }


    /// <summary>
    /// Asynchronously searches the LDAP directory using the specified connection, search options and cancellation token.
    /// </summary>
    /// <remarks>The search request includes the DomainScope search option control, so the search is not
    /// referred to other domains.</remarks>
    /// <param name="ldapConnection">The LDAP connection used to perform the directory search. Cannot be null.</param>
    /// <param name="searchOptions">The options specifying the search base, filter, and maximum number of entries to return.</param>
    /// <param name="cancelToken">A cancellation token that can be used to cancel the search operation before it completes.</param>
    /// <returns>A task that represents the asynchronous search operation. The result contains the <see
    /// cref="SearchResponse"/> with the matching directory entries.</returns>
    /// <exception cref="InvalidOperationException">Thrown if the LDAP request response is not a <see cref="SearchResponse"/>.</exception>
    public static async Task<SearchResponse> Search(this LdapConnection ldapConnection, SearchOptions searchOptions, CancellationToken cancelToken)
    {
        // An empty attribute list asks the server for all user attributes. DomainScope keeps the
        // search inside the bound domain.
        SearchRequest searchRequest = new(searchOptions.SearchBase, searchOptions.LdapFilter, SearchScope.Subtree, [])
        {
            Controls = { new SearchOptionsControl(SearchOption.DomainScope) },
        };
        // A null limit leaves SizeLimit at its default of 0, which sets no client-side limit.
        if (searchOptions.SearchLimit.HasValue) searchRequest.SizeLimit = searchOptions.SearchLimit.Value;

        // Callers can rely on getting a SearchResponse. Any other response type is turned into an
        // exception.
        if (await ldapConnection.SendRequestAsync(searchRequest, cancelToken) is not SearchResponse response)
            throw new InvalidOperationException();

        return response;
    }


    /// <summary>
    /// Logs the filter and search base of the specified LDAP search request.
    /// </summary>
    /// <remarks>The filter and search base are logged as information-level messages. This method can be used to
    /// trace LDAP queries for diagnostic or auditing purposes.</remarks>
    /// <param name="logger">The logger instance used to write the search request details. Cannot be null.</param>
    /// <param name="searchRequest">The LDAP search request whose filter and search base will be logged. Cannot be null.</param>
    public static void LogLdapSearchRequest(this ILogger logger, SearchRequest searchRequest)
    {
        logger.LogInformation("Filter: {Filter}", searchRequest.Filter);
        logger.LogInformation("SearchBase: {SearchBase}", searchRequest.DistinguishedName);;
    }

    /// <summary>
    /// Binds the specified LDAP connection using the given authentication type and credentials.
    /// </summary>
    /// <remarks>This method supports both simple and GSSAPI (Kerberos) binding. In case of failure, detailed error
    /// information is returned in the result and logged using the provided logger.</remarks>
    /// <param name="ldapConnection">The <see cref="LdapConnection"/> instance to bind.</param>
    /// <param name="authenticationType">The authentication type to use for the bind operation. Specify <c>Simple</c> for username/password
    /// authentication or <c>GSSAPI</c> for Kerberos authentication.</param>
    /// <param name="credentials">The credentials to use for authentication. Must not be <c>null</c>.</param>
    /// <param name="logger">The logger used to record errors that occur during the bind operation. Must not be <c>null</c>.</param>
    /// <returns>
    /// An <see cref="IOperationResult"/> indicating the result of the bind operation.
    /// <c>OperationResult.Success()</c> if the bind succeeds, or <c>OperationResult.Error(...)</c> if an error occurs.
    /// </returns>
    public static IOperationResult Bind(this LdapConnection ldapConnection, LdapAuthTypeEnum authenticationType, System.Net.NetworkCredential credentials, ILogger logger)
    {
        try
        {
            if (authenticationType == LdapAuthTypeEnum.Simple)
            {
                ldapConnection.Bind(credentials);
                return OperationResult.Success();
            }

            if (authenticationType == LdapAuthTypeEnum.GSSAPI)
            {
                // The credentials argument is not passed here, so the bind uses the credentials
                // the connection already holds. The argument is still used for logging.
                ldapConnection.Bind();
                return OperationResult.Success();
            }

            // This is reached only for unknown enum values. The general catch below turns it into
            // an Error result, so Bind does not throw for them.
            throw new ArgumentOutOfRangeException();
        }
        catch (LdapException exp)
        {
            // Only the user name is logged. The password is never written.
            logger.LogError(exp, "An error occurred when binding to a ldap catalog. Username: {EUser} Error code: {EErrorCode}. Error message: {EServerErrorMessage}", credentials.UserName, exp.ErrorCode, exp.Message);
            return OperationResult.Error(exp);
        }
        catch (Exception exp)
        {
            logger.LogError(exp, "An error occurred when binding to a ldap catalog. Username: {EUser} Error message: {EServerErrorMessage}", credentials.UserName, exp.Message);
            return OperationResult.Error(exp);
        }
    }


    /// <summary>
    /// Asynchronously enumerates the results of an LDAP search using paging, allowing large result sets to be
    /// retrieved incrementally.
    /// </summary>
    /// <remarks>Paging is essential for efficiently querying large LDAP directories, as it prevents server and
    /// client resource exhaustion. Use the <paramref name="pagingOptions"/> parameter to control the number of results
    /// per page and the maximum number of pages. The enumeration stops automatically when all results have been
    /// retrieved or the cancellation token is signaled.</remarks>
    /// <param name="ldapConnection">The LDAP connection used to perform the search. Cannot be null.</param>
    /// <param name="searchOptions">The options specifying the search base, filter, and optional result limit for the LDAP query.</param>
    /// <param name="pagingOptions">The options controlling how results are divided into pages, including page size and the maximum number of
    /// pages.</param>
    /// <param name="cancelToken">A cancellation token that can be used to cancel the asynchronous enumeration. If the token is cancelled, the
    /// enumeration stops as soon as possible.</param>
    /// <returns>An IAsyncEnumerable<SearchResponse> that asynchronously yields each page of search results as
    /// SearchResponse objects. The enumeration ends when all results have been retrieved or a limit is reached.</returns>
    public static async IAsyncEnumerable<SearchResponse> Search(this LdapConnection ldapConnection,
        SearchOptions searchOptions, PagingOptions pagingOptions,
        [EnumeratorCancellation] CancellationToken cancelToken)
    {
        SearchRequest request = new(searchOptions.SearchBase, searchOptions.LdapFilter, SearchScope.Subtree, [])
        {
            SizeLimit = pagingOptions.PageSize,
            Controls = { new SearchOptionsControl(SearchOption.DomainScope) },
        };
        // The same control instance stays in the request for every loop. Updating its Cookie below
        // is what moves the next send on to the following page.
        PageResultRequestControl pageResultRequestControl = new(pagingOptions.PageSize);
        request.Controls.Add(pageResultRequestControl);

        // This counts the pages already sent and starts at 1.
        var numbOfPage = 1;
        while (!cancelToken.IsCancellationRequested)
        {
            // Neither the cookie nor the page number advances here, so the same page is requested
            // again.
            if (await SendRequestAsync(ldapConnection, request, cancelToken) is not SearchResponse response)
                continue;

            // Each page is yielded before the stop checks, so the last page fetched is always
            // returned.
            yield return response;

            // A null PageCount never matches, so it sets no page cap.
            if (numbOfPage == pagingOptions.PageCount)
                break;

            // The limit is checked in whole pages. With PageSize 100 and SearchLimit 250, the loop
            // stops after page 3, so up to 300 entries can arrive. A null SearchLimit makes the
            // comparison false.
            var ldapCnt = numbOfPage * pagingOptions.PageSize;
            if (ldapCnt >= searchOptions.SearchLimit)
                break;

            var pageResControl = response.Controls.OfType<PageResultResponseControl>().SingleOrDefault();
            // An empty cookie means the server has no more pages.
            if (pageResControl?.Cookie.Length == 0) break;
            if (pageResControl != null)
                pageResultRequestControl.Cookie = pageResControl.Cookie;

            numbOfPage++;
        }
    }
}


/// <summary>
/// new() or Default runs the field initializers: 100 per page and no page cap.
/// default(PagingOptions) skips them and gives PageSize 0.
/// </summary>
public readonly struct PagingOptions
{
    private readonly int _pageSize = 100;
    private readonly int? _pageCount = null;

    public PagingOptions()
    {
    }

    public int PageSize
    {
        get => _pageSize;
        init => _pageSize = value;
    }

    public int? PageCount
    {
        get => _pageCount;
        init => _pageCount = value;
    }

    /// <summary>
    /// Provides default paging options for search operations.
    /// </summary>
    /// <remarks>The returned paging options specify the default values used when paginating search results.
    /// Each call returns a new instance, so changes to the returned options do not affect subsequent calls or other
    /// instances.</remarks>
    public static PagingOptions Default => new();
}

/// <summary>
/// SearchLimit defaults to 5000 only when the struct is built with new. Setting it to null removes
/// the limit. default(SearchOptions) leaves every field null.
/// </summary>
public readonly struct SearchOptions
{
    private readonly string _searchBase = null!;
    private readonly string _searchFilter = null!;
    private readonly int? _searchLimit = 5000;

    public SearchOptions()
    {
    }

    public required string SearchBase
    {
        get => _searchBase;
        init => _searchBase = value;
    }
    public required string LdapFilter
    {
        get => _searchFilter;
        init => _searchFilter = value;
    }
    public int? SearchLimit
    {
        get => _searchLimit;
        init => _searchLimit = value;
    }
}
