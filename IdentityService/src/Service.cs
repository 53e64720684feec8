/*
 * Works out the user's email and display name by trying policy-configured sources in order and
 * caching successful managed results. GetIdentity reads the source list and the cache switch from
 * policy, queries each source, validates the email and stops at the first success. When a
 * cacheable source fails, the identity last cached from that same source is used instead. If every
 * source fails, it falls back to the interactively stored identity and marks the result as
 * unmanaged. The cache lives in AppSettingsWrapper and is shared with SAML.SyncToAppSettings.
 */
using System;
using System.Linq;
using System.Net.Mail;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace IdentityService
{
    public class Service
    {
        public struct Identity
        {
            public string FullName;
            public string Email;
            /// <summary>
            /// False only when no managed source, live or cached, produced an email. The
            /// interactive values used in that case may still be empty.
            /// </summary>
            public bool IsManaged;
        }

        public static Identity GetIdentity()
        {
            string name = "";
            string email = "";
            bool isManaged = true;

            // A missing policy value gives null and the default sources. A present but empty or
            // "NONE" value gives an empty array, so the loop is skipped and only the interactive
            // fallback remains.
            IdentitySource[] sources = IdentitySource.Parse(GetIdentitySources());
            if (sources == null)
            {
                sources = IdentitySource.DefaultSources;
                Console.WriteLine("Using default identity sources: {0}",
                    IdentitySource.ToString(sources));
            }
            else
            {
                string sourceString = IdentitySource.ToString(sources);
                if (sourceString == "")
                {
                    sourceString = "NONE";
                }
                Console.WriteLine("Got identity sources from registry: {0}",
                    sourceString);
            }

            bool useIdentityCache = IsIdentityCacheEnabled();
            if (!useIdentityCache)
            {
                Console.WriteLine("Identity cache disabled");
                // With caching off, the stored managed and interactive values are wiped at the
                // start rather than just ignored.
                ClearIdentityCache();
            }

            // Reused once it has been obtained, so later AD sources in the list skip the WMI and
            // directory lookup.
            UserPrincipal adUser = null;

            foreach (var source in sources)
            {
                // REGISTRY never reads or writes the cache, even when caching is enabled.
                bool useAndUpdateCache = useIdentityCache && source.UseIdentityCache;
                try
                {
                    switch (source.Name)
                    {
                        case "REGISTRY":
                            {
                                email = RegistryWrapper.ReadStringPolicy(RegistryWrapper.PolicyValueName.UserEmail, "");
                                name = RegistryWrapper.ReadStringPolicy(RegistryWrapper.PolicyValueName.UserName, "");
                                break;
                            }
                        case "AD_EMAIL":
                            {
                                adUser = adUser ?? ActiveDirectory.GetUserPrincipal();
                                email = ActiveDirectory.GetEmail(adUser);
                                name = ActiveDirectory.GetName(adUser);
                                break;
                            }
                        case "AD_UPN":
                            {
                                adUser = adUser ?? ActiveDirectory.GetUserPrincipal();
                                email = ActiveDirectory.GetUPN(adUser);
                                name = ActiveDirectory.GetName(adUser);
                                break;
                            }
                        case "AD_ATTR":
                        case "AD_ATTRIBUTE":
                            {
                                if (String.IsNullOrEmpty(source.Value))
                                {
                                    throw new Exception("Malformed identity source, expected syntax: AD_ATTRIBUTE=attributeName");
                                }
                                adUser = adUser ?? ActiveDirectory.GetUserPrincipal();
                                email = ActiveDirectory.GetCustomAttribute(adUser, source.Value);
                                name = ActiveDirectory.GetName(adUser);
                                break;
                            }
                        case "SECURE32_UPN":
                        case "SECUR32_UPN":
                            {
                                email = Secur32.GetUPN();
                                name = Secur32.GetName();
                                break;
                            }
                        default:
                            {
                                throw new Exception("Unknown identity source");
                            }
                    }

                    // Every source's result must be a non-empty, valid address; otherwise the
                    // catch below counts it as a failure and the loop moves on.
                    if (string.IsNullOrEmpty(email))
                    {
                        throw new Exception("Empty response");
                    }

                    if (!IsValidEmail(email))
                    {
                        throw new Exception("Invalid email: " + email);
                    }

                    Console.WriteLine("Got identity from {0}", source);

                    if (useAndUpdateCache)
                    {
                        // Email and name are written unsaved and SetManagedSource saves, so the
                        // three cached values are stored together under this source's string.
                        AppSettingsWrapper.ResetIdentitySourceSettings(source.ToString());
                        AppSettingsWrapper.SetManagedUserEmail(email, false);
                        AppSettingsWrapper.SetManagedUserName(name, false);
                        AppSettingsWrapper.SetManagedSource(source.ToString());

                        Console.WriteLine("Wrote identity to cache");
                    }

                    // A live success leaves the loop here, before the cache check below.
                    break;
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Failed to get identity from {0}: {1}", source, ex.Message);
                    email = "";
                    name = "";
                }

                // Reached only after the source failed. If the cache was last filled by this same
                // source, for example "AD_UPN", its cached identity stands in. An invalid cached
                // email wipes the whole cache, and the next source is tried.
                if (useAndUpdateCache && AppSettingsWrapper.GetManagedSource() == source.ToString())
                {
                    var cachedEmail = AppSettingsWrapper.GetManagedUserEmail();
                    if (!string.IsNullOrEmpty(cachedEmail))
                    {
                        if (!IsValidEmail(cachedEmail))
                        {
                            Console.WriteLine("Identity cache (original source: {0}) contains invalid email {1}", source, cachedEmail);
                            ClearIdentityCache();
                            continue;
                        }

                        email = cachedEmail;
                        name = AppSettingsWrapper.GetManagedUserName();
                        Console.WriteLine("Got identity from cache (original source: {0})", source);
                        break;
                    }
                }
            }

            try
            {
                // Interactive values are read only when caching is enabled; otherwise the result
                // is unmanaged with empty fields.
                if (String.IsNullOrEmpty(email))
                {
                    Console.WriteLine("No managed identity, falling back to interactive login.");
                    if (useIdentityCache)
                    {
                        email = AppSettingsWrapper.GetInteractiveUserEmail();
                        name = AppSettingsWrapper.GetInteractiveUserName();
                    }
                    isManaged = false;
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to get identity from SSO: " + ex.Message);
            }

            Console.WriteLine("Initial email is: {0}", email);

            // GetName can return null, so nulls are turned into empty strings here.
            return new Identity
            {
                FullName = name ?? "",
                Email = email ?? "",
                IsManaged = isManaged
            };
        }

        private static void ClearIdentityCache()
        {
            AppSettingsWrapper.ResetIdentity();
            Console.WriteLine("Cleared identity cache");
        }

        private static bool IsValidEmail(string email)
        {
            if (email.EndsWith("."))
            {
                return false;
            }
            try
            {
                var mail = new MailAddress(email);
                return mail.Address == email;
            }
            catch
            {
                return false;
            }
        }

        private static String GetIdentitySources()
        {
            return RegistryWrapper.ReadStringPolicy(RegistryWrapper.PolicyValueName.IdentitySources, null);
        }

        internal static bool IsIdentityCacheEnabled()
        {
            // The cache is on unless the DisableIdentityCache policy is true; a missing policy
            // value counts as false.
            return !RegistryWrapper.ReadBoolPolicy(RegistryWrapper.PolicyValueName.DisableIdentityCache, false);
        }
    }
}
