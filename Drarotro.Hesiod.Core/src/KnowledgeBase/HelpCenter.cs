/*
 * Opens a help-center page for a topic and optional search text. HandleHelpTopic turns a numeric
 * culture ID into a two-letter language code. GetHelpCenterURL gathers the topic, search, a fixed
 * product value and the language into a query collection. BuildUri encodes that collection onto
 * the base address, and Process.Start opens the result.
 */
using System;

namespace Drarotro.Hesiod.Core.KnowledgeBase
{
    using System.Collections.Specialized;
    using System.Linq;
    using System.Web;

    public sealed class HelpCenter
    {
        public static void HandleHelpTopic(int helpTopicId, string strSearch, int cultureId)
        {
            try
            {
                System.Diagnostics.Process.Start(GetHelpCenterURL(helpTopicId, strSearch, LocalizacaoToString(cultureId)).ToString());
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// A null search becomes an empty string, which BuildUri then drops from the query.
        /// </summary>
        static Uri GetHelpCenterURL(int intTopicoAjuda, string strSearch=null, string lang="PT")
        {
            var baseUrl = "https://helpcenter.example/";

            var queryString = new NameValueCollection
            {
                {"helptopicid", intTopicoAjuda.ToString()},
                {"search_text", strSearch??""},
                {"prod", "v10"},
                {"lang", lang}
            };
            return BuildUri(baseUrl, queryString);
        }

        static string LocalizacaoToString(int cultureId)
        {
            // 2070, 32001 and any unlisted ID fall to PT, so 1031 gives PT while 2057 gives EN.
            switch (cultureId)
            {
                case 1033:
                case 2057:
                    return "EN";
                case 3082:
                case 1034:
                    return "ES";
                case 1036:
                    return "FR";
				case 1089:
                    return "SW";
                case 2070:
                case 32001:
                default:
                    return "PT";
            }
        }

        static Uri BuildUri(string root, NameValueCollection query)
        {
            //HttpUtility.ParseQueryString makes an empty HttpValueCollection which handles query encoding
            var parsed = HttpUtility.ParseQueryString(String.Empty);
            // Pairs with a null or empty value are skipped, so an empty search leaves only
            // helptopicid, prod and lang.
            foreach(var key in query.Cast<string>().Where(q => !String.IsNullOrEmpty(query[q])))
            {
                parsed[key] = query[key];
            }
            // The collection's ToString yields URL-encoded key=value pairs joined by &, which
            // UriBuilder appends as the query.
            return new UriBuilder(root) { Query = parsed.ToString() }.Uri;
        }
    }
}
