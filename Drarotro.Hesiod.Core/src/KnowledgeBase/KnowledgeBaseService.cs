/*
 * Builds an authenticated knowledge-base address and opens it with Process.Start. Each
 * HandleHelpTopic overload fills any argument it lacks with an empty string and calls
 * HelpTopicUri. HelpTopicUri copies the values into a KnowledgeBaseRequest and gets the Uri from
 * KnowledgeBaseProxy.AuthenticateKnowledgeBaseRequest. OpenHelpTopicUri then launches that Uri.
 * Every method rethrows what it catches, so failures reach the caller.
 */
namespace Drarotro.Hesiod.Core.KnowledgeBase
{
    using System;
    using System.Diagnostics;
    using Drarotro.Athena.UI.KnowledgeBase;

    /// <summary>
    /// Service proxy to Knowledge Base.
    /// </summary>
    public sealed class KnowledgeBaseService
    {
        static Uri HelpTopicUri(int helpTopicId, int cultureId, string location, string product, string license,
            string signature)
        {
            try
            {
                var request = new KnowledgeBaseRequest {HelpTopicId = helpTopicId};
                // Queryed context should be the platform, not iHawk.
                if (cultureId == 32001)
                {
                    // Only culture ID 32001 is remapped, to 2070; every other ID is passed through
                    // unchanged.
                    request.CultureId = 2070;
                }
                else
                {
                    request.CultureId = cultureId;
                }
                request.Location = location;
                request.License = license;
                request.Signature = signature;
                // A null, empty or whitespace product keeps the value the request already holds,
                // so callers passing String.Empty never override it.
                request.Product = !String.IsNullOrWhiteSpace(product) ? product : request.Product;
                return KnowledgeBaseProxy.AuthenticateKnowledgeBaseRequest(request);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        static void OpenHelpTopicUri(Uri uri)
        {
            try
            {
                Process.Start(uri.ToString());
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Passes empty product, license and signature, so the request carries only topic, culture
        /// and location.
        /// </summary>
        public static void HandleHelpTopic(int helpTopicId, int cultureId, string location)
        {
            try
            {
                OpenHelpTopicUri(HelpTopicUri(helpTopicId, cultureId, location, String.Empty, String.Empty,
                    String.Empty));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Adds license and signature to the shorter overload; product still keeps the request's
        /// own value.
        /// </summary>
        public static void HandleHelpTopic(int helpTopicId, int cultureId, string location, string license,
            string signature)
        {
            try
            {
                OpenHelpTopicUri(HelpTopicUri(helpTopicId, cultureId, location, String.Empty, license,
                    signature));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// Product is applied here only when it is not blank; otherwise this behaves like the
        /// license-and-signature overload.
        /// </summary>
        public static void HandleHelpTopic(int helpTopicId, int cultureId, string location, string product,
            string license, string signature)
        {
            try
            {
                OpenHelpTopicUri(HelpTopicUri(helpTopicId, cultureId, location, product, license, signature));
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
    }
}
