/*
 * Holds two plain data types: Parameters, whose Modules and Groups lists start empty so callers
 * can add to them at once, and SubscriptionModel, a set of string properties with no behavior.
 */
using System.Collections.Generic;

namespace Drarotro.AutoUpdate.Core.Licensing
{
    public class Parameters
    {
        public List<string> Modules { get; set; }
        public List<string> Groups { get; set; }

        public Parameters()
        {
            Modules = new List<string>();
            Groups = new List<string>();
        }
    }

    public class SubscriptionModel
    {
        public string Id { get; set; }
        public string Account { get; set; }
        public string Description { get; set; }
        public string Alias { get; set; }
        public string State { get; set; }
        public string ClientId { get; set; }
        public string ClientSecret { get; set; }
        public string Solution { get; set; }
    }
}
