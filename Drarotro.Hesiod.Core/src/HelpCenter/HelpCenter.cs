/*
 * Opens a help-center page for a topic. The culture ID is mapped to a language code. The topic,
 * product, language and an optional search text become a query string on a fixed base address. The
 * resulting URI is passed to Process.Start, so the shell opens it.
 */
using Drarotro.Hesiod.Core.Logging;
using Drarotro.Hesiod.Core.Logging.Constants;
using Drarotro.Hesiod.Core.Utils;
using System;
using System.Collections.Specialized;
using System.Linq;
using System.Web;

namespace Drarotro.Hesiod.Core.HelpCenter
{
    public sealed class HelpCenter
    {
        /// <summary>
        /// Any failure while building the URI or starting the process is rethrown to the caller.
        /// </summary>
        public static void HandleHelpTopic(int helpTopicId, string strSearch, int cultureId)
        {
            try
            {
                System.Diagnostics.Process.Start(GetHelpCenterURL(helpTopicId, strSearch, LocalizacaoToString(cultureId)).ToString());
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        private static Uri GetHelpCenterURL(int intTopicoAjuda, string strSearch = null
                                           ,string lang = "PT")
        {
            string helpCenterBaseUrl = "https://helpcenter.example/";
            var query = new NameValueCollection
            {
                { "helptopicid", intTopicoAjuda.ToString() },
                { "prod", "v10" },
                { "lang", lang }
            };

            if (strSearch != null)
                query.Add(new NameValueCollection { { "search_text", strSearch ?? "" } });

            return BuildUri(helpCenterBaseUrl, query);
        }

        /// <summary>
        /// Several IDs map to each code. 2070, 32001 and every unlisted ID fall through to PT.
        /// </summary>
        private static string LocalizacaoToString(int cultureId)
        {
            switch (cultureId)
            {
                case 1033:
                case 2057:
                    return "EN"; //INGLES
                case 1034:
                case 3082:
                    return "ES"; //ESPANHOL
                case 1036:
                    return "FR"; //FRANCES
                case 1089:
                    return "SW"; //SUECO
                case 2070:
                case 32001:
                default:
                    return "PT"; //PORTUGUES
            }
        }

        /// <summary>
        /// Only keys with a non-empty value are copied, so an empty search text adds no parameter.
        /// Example: topic 12, no search and culture 1036 give
        /// helptopicid=12&amp;prod=v10&amp;lang=FR, URL-encoded by the collection's ToString.
        /// </summary>
        private static Uri BuildUri(string root, NameValueCollection query)
        {
            var queryString = HttpUtility.ParseQueryString(string.Empty);

            var keysWithParams = query.Cast<string>().Where(q => !string.IsNullOrEmpty(query[q]));

            keysWithParams.ToList().ForEach(key =>
            {
                queryString[key] = query[key];
            });

            return new UriBuilder(root) { Query = queryString.ToString() }.Uri;
        }

    }
}
