/*
 * Wraps System.DirectoryServices to list users and groups, check credentials, read the domain's
 * minimum password length and import a group's members. The constructor picks one
 * PrincipalContext, a domain context when a domain server answers and the local machine store
 * otherwise, and every method then queries through that shared context. On non-Windows platforms
 * the constructor returns at once, so the context stays null.
 */
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices;
using System.Runtime.InteropServices;
using WelveLia.Infrastructure.Auth.Ldap;
using WelveLia.SerializationTypes;

namespace WelveLia.Infrastructure.Auth.AD
{
		/// <summary>
		/// prototype of provider for simple LDAP and Active Directory that works in second order
		/// </summary>
                public class ActiveDirectoryProvider
                {
                        /// <summary>
                        /// Context for connection
                        /// </summary>
                        private readonly PrincipalContext principalContext;

                        public ActiveDirectoryProvider()
                        {
                                // The directory APIs used here are Windows-only, so on other
                                // platforms no context is created.
                                if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                                {
                                        return;
                                }

                                ContextType contextType = ContextType.Domain; //AD tryes to connect
                                var isOK = false;
                                try
                                {
                                        principalContext = new PrincipalContext(contextType);

                                        // Reading ConnectedServer makes the context contact a
                                        // domain server, so an unreachable domain throws here and
                                        // sends control to the machine fallback instead of failing
                                        // later in a query.
                                        var servername = principalContext.ConnectedServer; // test whether the connection is established
                                        isOK = true;
                                }
                                catch
                                {
                                        contextType = ContextType.Machine; //falls back to the local machine
                                }

                                // The fallback also covers a domain context that was created but
                                // could not reach a server: it is replaced by a machine context.
                                if (!isOK)
                                {
                                        principalContext = new PrincipalContext(contextType);
                                }
                        }


                        /// <summary>
                        /// get users from active directory/LDAP
                        /// </summary>
                        public Dictionary<string, string> GetActiveDirectoryUsers([Optional] string filterString)
                        {
                                // The SamAccountName filter becomes a contains-match: "ann"
                                // becomes "*ann*", and an empty or missing filter becomes "*",
                                // which matches every user.
                                if (string.IsNullOrEmpty(filterString))
                                {
                                        filterString = "*";
                                }
                                else
                                {
                                        filterString = "*" + filterString + "*";
                                }

                                var qbeUser = new UserPrincipal(principalContext) { SamAccountName = filterString };
                                using (var searcher = new PrincipalSearcher(qbeUser))
                                {
                                        var searchResult = searcher.FindAll();
                                        // Keys are SID strings. Values join the answering server
                                        // and the account name, for example "SERVER01\jdoe".
                                        var dictionary = searchResult.ToDictionary(principal => principal.Sid.Value,
                                                        principal => principal.Context.ConnectedServer + "\\"
                                                                     + principal.SamAccountName);
                                        return dictionary;
                                }
                        }


                        /// <summary>
                        /// the function to authenticate user
                        /// </summary>
                        public LdapAuth Authenticate(string userName, string password)
                        {
				LdapAuth ldapAuth = new LdapAuth();
				try
				{
									// An empty password is rejected before ValidateCredentials is
									// called, so the directory is not contacted for it.
									var valid = !string.IsNullOrEmpty(password) && principalContext.ValidateCredentials(userName, password);
									if (!valid)
									{
											return ldapAuth;
									}
									// The credential check alone gives no SID, so the principal is
									// looked up again to fill ProviderKey.
									var user = UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, userName);
									if (user != null)
									{
											ldapAuth.Authenticated = true;
											ldapAuth.ProviderKey = user.Sid.ToString();
											return ldapAuth;
									}

				}
				catch (Exception )
				{
									//Exception while checking credential or Finding Principal
				}


				// Any exception from the credential check or the lookup is swallowed, and the
				// LdapAuth comes back unchanged from its defaults, as it does when the user is not
				// found.
				return ldapAuth;
                        }

                        /// <summary>
                        /// get Active Directory or Lightwaight Directory Groups
                        /// </summary>
                        /// <returns></returns>
                        public List<string> GetActiveDirectoryGroups()
                        {
				GroupPrincipal groupPrincipal = new GroupPrincipal(principalContext);
				var searcher = new PrincipalSearcher(groupPrincipal);
				// Groups without a name are returned as empty strings rather than dropped, so the
				// list has one entry per group found.
				return searcher.FindAll().Select(s => s.Name ?? "").ToList();
                        }


                        /// <summary>
                        /// get Domain password policy
                        /// </summary>
                        /// <returns>min lenght count</returns>
                        public string GetActiveDirectoryDomainPasswordPolicy()
                        {
                                // A machine-store context has no domain policy to read, so null is
                                // returned in place of a number.
                                if (principalContext.ContextType == ContextType.Machine)
                                {
                                        return null;
                                }

                                using (var domain = System.DirectoryServices.ActiveDirectory.Domain.GetCurrentDomain())
                                {
                                        using (DirectoryEntry root = domain.GetDirectoryEntry())
                                        {
                                                // A Base-scope search with a match-all filter
                                                // returns only the domain root object, which carries
                                                // minPwdLength.
                                                var ds = new DirectorySearcher(root)
                                                {
                                                        Filter = "(objectClass=*)",
                                                        SearchScope = System.DirectoryServices.SearchScope.Base
                                                };
                                                var result = ds.FindOne();
                                                var count = 0;
                                                if (result.Properties.Contains("minPwdLength"))
                                                {
                                                        count = (int)result.Properties["minPwdLength"][0];
                                                }

                                                // When the attribute is absent the result is "0". A
                                                // domain whose minPwdLength is 8 gives "8".
                                                return count.ToString();
                                        }
                                }
                        }

		/// <summary>
		/// the function of retrieving information about users and groups of users from AD by name
		/// </summary>
		/// <param name="groupName">group name</param>
		/// <returns></returns>
		public ActiveDirectoryImportData GetActiveDirectoryUsersByGroup(string groupName)
		{
			ActiveDirectoryImportData result = new ActiveDirectoryImportData();
			
			using (var group = GroupPrincipal.FindByIdentity(principalContext, groupName))
			{
				if (group == null)
				{
					// An unknown group name is an error for the caller, not an empty import.
					throw new Exception($"Group '{groupName}' is not found");
				}

				result.ActiveDirectoryImportedGroups.Add(new ActiveDirectoryGroupData()
				{
					Name = group.Name,
					Sid = group.Sid.ToString()
				});

				// Passing true makes the search recursive, so users in nested groups are included.
				// Members that are not users, such as nested groups or computers, are skipped by
				// the OfType filter.
				var groupMembers = group.GetMembers(true); //AD-user get users recursive
				foreach (UserPrincipal groupMember in groupMembers.OfType<UserPrincipal>())
				{
					// ParentGroupName and GroupHierarchy are both the requested group's name, even
					// for a user found through a nested group.
					result.ActiveDirectoryImportedUsers.Add(new ActiveDirectoryUserData()
					{
						Name = groupMember.Name,
						Email = groupMember.EmailAddress,
						Sid = groupMember.Sid.ToString(),
						ParentGroupName = group.Name,
						GroupHierarchy = group.Name,
					});
				}

				return result;
			}
		}
        }
}
