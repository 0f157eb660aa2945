/*
 * Decides whether a request path is blocked. The path is lowercased and its trailing slashes are
 * trimmed. Whitelisted paths and their sub-paths are then allowed, and any other path is tested
 * against anchored regexes built from the no_access_url configuration text. The compiled rule list
 * is shared static state that is rebuilt under a lock once the last build is older than five
 * seconds, so configuration edits take effect within that window without recompiling on every
 * request.
 */
using Us.Core.FrameWork.UsOBasic;
using Us.Standard.UsTools;
using System.Text.RegularExpressions;

namespace Us.Core.Common.Extensions
{
    internal static class KNoAccessRuleTools
    {
        /// <summary>白名单永远放行</summary>
        private static readonly string[] _whiteList = new[]
        {
            "/account/uslogin",
            "/default",
            "/usiopconfig/kiopconfig/configedit",
            "/usiopconfig/kiopconfig/configsave",
        };

        /// <summary>
        /// How long a built rule list is reused before the configuration is read again.
        /// </summary>
        private static readonly TimeSpan _ttl = TimeSpan.FromSeconds(5);
        private static readonly object _lock = new();
        /// <summary>
        /// Replaced as a whole list and never mutated, so a caller still looping over an older list
        /// is unaffected by a rebuild.
        /// </summary>
        private static List<Regex> _rules = new();
        private static DateTime _last_check = DateTime.MinValue;

        public static bool UsIsBlocked(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // For example "/Admin/Users/" becomes "/admin/users", and "/" becomes empty, which the
            // next line turns back into "/".
            string lower = path.ToLowerInvariant().TrimEnd('/');
            if (lower.Length == 0) lower = "/";

            foreach (var wl in _whiteList)
            {
                // The prefix check includes the slash, so "/default/x" is allowed but "/defaultx"
                // is not.
                if (lower == wl || lower.StartsWith(wl + "/"))
                    return false;
            }

            var rules = UsGetRules();
            foreach (var rule in rules)
            {
                if (rule.IsMatch(lower))
                    return true;
            }
            return false;
        }

        private static List<Regex> UsGetRules()
        {
            // Fast path without taking the lock while the cached list is still fresh.
            if (DateTime.Now - _last_check < _ttl)
                return _rules;

            lock (_lock)
            {
                // Checked again inside the lock so threads that waited on it reuse the list built
                // by the first thread.
                if (DateTime.Now - _last_check < _ttl)
                    return _rules;

                _rules = UsBuildRules();
                _last_check = DateTime.Now;
                return _rules;
            }
        }

        private static List<Regex> UsBuildRules()
        {
            var list = new List<Regex>();
            try
            {
                string raw = KBasicConfigTools.KIOP_K_Web_Config_Config().no_access_url;
                // Empty configuration yields no rules, so nothing is blocked.
                if (string.IsNullOrWhiteSpace(raw)) return list;

                // Splitting on both characters with empty entries removed handles CRLF, LF and
                // blank lines alike.
                var lines = raw.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].Trim().ToLowerInvariant();
                    if (line.Length == 0 || line.StartsWith("#")) continue;

                    // 绝对禁止匹配全部：单纯的 / 或 /* 会导致全站锁死
                    if (line == "/" || line == "/*")
                    {
                        UsKLogTools.E($"no_access_url 配置了全站禁止规则 [{line}]，已忽略", null);
                        continue;
                    }

                    // A rule written as "admin" is treated as "/admin".
                    if (!line.StartsWith("/")) line = "/" + line;

                    string pattern;
                    if (line.EndsWith("/*"))
                    {
                        // /admin/* 匹配 /admin 以及 /admin/xxx
                        string baseUrl = line.Substring(0, line.Length - 2);
                        pattern = "^" + Regex.Escape(baseUrl) + "(/.*)?$";
                    }
                    else if (line.Contains("*"))
                    {
                        // 其他简单的 *.css 类型匹配
                        pattern = "^" + Regex.Escape(line).Replace("\\*", ".*") + "$";
                    }
                    else
                    {
                        // 精确匹配（容忍尾部斜杠）
                        pattern = "^" + Regex.Escape(line.TrimEnd('/')) + "/?$";
                    }

                    try
                    {
                        list.Add(new Regex(pattern, RegexOptions.Compiled));
                    }
                    catch (Exception ex)
                    {
                        // Only the faulty rule is dropped, and the other rules still apply.
                        UsKLogTools.E($"no_access_url 规则非法：{lines[i]}", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any other failure returns the rules collected so far, possibly none, and that
                // list is cached for the next five seconds.
                UsKLogTools.E("", ex);
            }
            return list;
        }
    }
}
