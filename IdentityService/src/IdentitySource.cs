/*
 * Represents one entry of the identity-source policy string, a name with an optional value, and
 * holds the fallback lists used when no policy is set. Parse turns a comma-separated string into
 * entries. Service walks those entries in order, using UseIdentityCache to decide whether results
 * are cached and ToString to tag the cache with the source.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace IdentityService
{
    internal class IdentitySource
    {
        public static readonly IdentitySource[] DefaultSources = new[] {
            new IdentitySource { Name = "REGISTRY" },
            new IdentitySource { Name = "AD_EMAIL" },
            new IdentitySource { Name = "AD_UPN" },
            new IdentitySource { Name = "SECUR32_UPN" }
        };
        public static readonly IdentitySource[] InteractiveSources = new[] {
            new IdentitySource { Name = "OAUTH_GOOGLE" },
            new IdentitySource { Name = "SAML" },
        };

        /// <summary>
        /// Names of sources whose results are never written to or read from the identity cache;
        /// REGISTRY is the only entry.
        /// </summary>
        private static HashSet<string> NonCacheableSourceNames = new HashSet<string> { "REGISTRY" };

        public string Name { get; private set; }

        public string Value { get; private set; }

        public bool UseIdentityCache => !NonCacheableSourceNames.Contains(Name);

        IdentitySource() { }

        /// <summary>
        /// Splits one entry at '=', trimming and uppercasing the name but keeping the value's case.
        /// For example, " ad_attr = mail " gives Name "AD_ATTR" and Value "mail". Text after a
        /// second '=' is dropped, and an entry without '=' has a null Value.
        /// </summary>
        IdentitySource(string rawSourceStr)
        {
            var trimmedStr = rawSourceStr.Trim();
            var name = trimmedStr;
            string value = null;
            var split = trimmedStr.Split('=');
            if (split.Length > 1)
            {
                name = split[0];
                value = split[1];
            }
            Name = name.Trim().ToUpper();
            Value = value?.Trim();
        }

        /// <summary>
        /// A null string returns null, which Service treats as a request to use DefaultSources. An
        /// empty string, or one whose entries are all "NONE" or blank, returns an empty array, so
        /// no managed source is tried.
        /// </summary>
        public static IdentitySource[] Parse(string sourcesStr)
        {
            if (sourcesStr == null)
            {
                return null;
            }

            return sourcesStr
                .Trim()
                .Split(',')
                .Select(rawSource => new IdentitySource(rawSource))
                .Where(source => source.Name != "" && source.Name != "NONE")
                .ToArray();
        }

        public override String ToString()
        {
            return String.IsNullOrEmpty(Value) ? Name : Name + "=" + Value;
        }

        public static string ToString(IdentitySource[] sources)
        {
            return string.Join<IdentitySource>(",", sources);
        }
    }
}
